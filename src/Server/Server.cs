/*
 * Runs a multiplayer game room on Unity's low-level NetworkTransport. Start opens a UDP host and a
 * WebSocket host that share three channels, and Update empties the event queue every frame. Each
 * data event goes by its first byte to ExecuteRequest, which reads fields from the static receive
 * buffer, changes the static Players and Clans dictionaries and the World collections, and usually
 * broadcasts the result to every player. A new connection starts as a listener that only receives
 * online counts, becomes a Player on Join, and on disconnect is kept for 60 seconds so Reconnect
 * can reattach it. Outgoing messages are built in the shared sendBuffer, or rewritten in place in
 * buffer, so each message must be sent before the next one is assembled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Room.Utils;
using Room.World_;
using UnityEngine;
using UnityEngine.Networking;

namespace Room
{
public class Server : MonoBehaviour
{
    /// <summary>
    /// Set in Start. Static code uses it to start and stop coroutines on this component.
    /// </summary>
    public static Server Instance { get; private set; }
    /// <summary>
    /// Host ids returned by NetworkTransport.AddHost and AddWebsocketHost. Every player and
    /// listener is stored as a pair of host id and connection id.
    /// </summary>
    public static int Host { get; private set; }
    public static int WebHost { get; private set; }
    /// <summary>
    /// Channel ids stay -1 until Start adds the channels. Most messages use ReliableChannel. The
    /// Initialize and Reconnect snapshots use ReliableFragmentedChannel, and per-frame movement
    /// replies use UnReliableFragmentedChannel.
    /// </summary>
    public static int ReliableChannel { get; private set; } = -1;
    public static int ReliableFragmentedChannel { get; private set; } = -1;
    public static int UnReliableFragmentedChannel { get; private set; } = -1;
    /// <summary>
    /// Update does nothing until Start has finished configuring the transport and the world.
    /// </summary>
    public static bool IsInitilized { get; private set; } = false;

    /// <summary>
    /// Join refuses new players once Players.Count reaches this value. It is also the second number
    /// in every UpdateOnlinePlayers message.
    /// </summary>
    static int MaxPlayerCount = 100;
    /// <summary>
    /// Connections that have connected but not joined. Join and Reconnect remove them, and they
    /// receive only the online-player counts.
    /// </summary>
    public static List<Listener> Listeners = new List<Listener>();

    /// <summary>
    /// Keyed by the server-side player ID, not the account ID. Join checks both to find a stale
    /// entry.
    /// </summary>
    public static Dictionary<int, Player> Players = new Dictionary<int, Player>();
    /// <summary>
    /// Holds a pending 60-second removal for each disconnected player ID. Reconnect succeeds only
    /// while an entry exists here. Entries are removed whenever the coroutine finishes or is
    /// stopped.
    /// </summary>
    public static Dictionary<int, Coroutine> DisconnectCrorutines = new Dictionary<int, Coroutine>();
    public static Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();
    /// <summary>
    /// Join and Reconnect snapshots send the seconds elapsed since this moment, wrapped with modulo
    /// 720.
    /// </summary>
    public static DateTime StartTime;
    /// <summary>
    /// Holds the last received message. Many handlers overwrite byte 0 with the outgoing type and
    /// rebroadcast a prefix of the same bytes. Internal helpers also write requests here before
    /// calling ExecuteRequest, which overwrites any message still being read.
    /// </summary>
    private static byte[] buffer = new byte[65535];
    /// <summary>
    /// Scratch space for messages built from scratch. At 65535 bytes, a full Join or Reconnect
    /// snapshot must fit inside it, or CopyBuffer throws.
    /// </summary>
    private static byte[] sendBuffer = new byte[65535];
    /// <summary>
    /// Byte count of the last received message. Join, ChatMessage and CreateClan check their length
    /// fields against it.
    /// </summary>
    private static int recSize;

    void Start()
    {
        Instance = this;
        // Makes number formatting on this thread independent of the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        NetworkTransport.Init(new GlobalConfig());
        var config = new ConnectionConfig();
        // The fragmented channels split each message into pieces of at most 900 bytes.
        config.FragmentSize = 900;
        // Channel ids follow the order the channels are added. The stored ids are the only place
        // the order matters.
        ReliableChannel = config.AddChannel(QosType.Reliable);
        ReliableFragmentedChannel = config.AddChannel(QosType.ReliableFragmented);
        UnReliableFragmentedChannel = config.AddChannel(QosType.UnreliableFragmented);
        config.WebSocketReceiveBufferMaxSize = 45000;
        config.UdpSocketReceiveBufferMaxSize = 45000;

        // SSL settings are applied only when all three files exist in the working directory.
        // Otherwise the hosts start with none of the three paths set.
        if (File.Exists("certificate.crt") && File.Exists("ca_bundle.crt") && File.Exists("private.key"))
        {
            config.SSLCertFilePath = "certificate.crt";
            config.SSLCAFilePath = "ca_bundle.crt";
            config.SSLPrivateKeyFilePath = "private.key";
        }

        // One topology with a limit of 1000 connections is used for both hosts.
        var topology = new HostTopology(config, 1000);
        Host = NetworkTransport.AddHost(topology, 8567, "0.0.0.0");
        WebHost = NetworkTransport.AddWebsocketHost(topology, 8568, "0.0.0.0");
        StartTime = DateTime.Now;

        // The world is initialised before the flag is set, so Update cannot dispatch requests that
        // touch the World collections too early.
        World_.World.Init();
        IsInitilized = true;
    }

    void Update()
    {
        if (!IsInitilized) return;
        NetworkEventType type;
        // Calls Receive repeatedly until it reports Nothing, so every event queued since the last
        // frame is handled in this frame. The disconnect return below is the exception.
        do
        {
            // Receive overwrites buffer and recSize on every pass, so a handler must finish with
            // the message before the loop continues.
            type = NetworkTransport.Receive(out var host, out var connection, out var channel, buffer, buffer.Length, out recSize, out var error);
            switch (type)
            {
                case NetworkEventType.DataEvent:
                    // A message whose first byte is 117 is dropped without being dispatched.
                    if (buffer[0] != 117)
                    {
                        // Movement messages arrive every frame, so they are left out of the log.
                        if (buffer[0] != (byte)ReceiveMessageType.MovePlayer && buffer[0] != (byte)ReceiveMessageType.NoMovePlayer)
                            Debug.Log($"Data: {(ReceiveMessageType)buffer[0]}");

                        ExecuteRequest((ReceiveMessageType)buffer[0], host, connection);
                    }

                    break;
                case NetworkEventType.ConnectEvent:
                    Debug.Log("Listener Connected");
                    // A fresh connection is treated as a listener. It gets a 9-byte count message:
                    // the type byte, Players.Count and MaxPlayerCount. For example, with 12
                    // players the message is the type, then 12, then 100, each number as a 4-byte
                    // int.
                    Listeners.Add(new Listener(host, connection));
                    var index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.UpdateOnlinePlayers;
                    index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index, 0);
                    index = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index, 0);
                    Send(sendBuffer, 9, host, connection, ReliableChannel);
                    break;
                case NetworkEventType.DisconnectEvent:
                    // Listeners are checked first. On a match, `return` leaves Update entirely, so
                    // any events still queued wait for the next frame.
                    for (int i = 0; i < Listeners.Count; i++)
                    {
                        if (Listeners[i].Host == host && Listeners[i].Connection == connection)
                        {
                            Debug.Log("Listener Disconnected");
                            Listeners.RemoveAt(i);
                            return;
                        }
                    }

                    // A matching player is not removed yet. It is flagged and given a delayed
                    // removal, and the stored coroutine lets Join or Reconnect cancel it. The
                    // break stops after the first match, and the dictionary is not modified during
                    // the loop.
                    foreach (var player in Players.Values)
                    {
                        if (player.Host == host && player.Connection == connection)
                        {
                            Debug.Log("Player Disconnected");
                            player.disconnected = true;
                            DisconnectCrorutines[player.ID] = StartCoroutine(DissconnectCoroutine(player));
                            break;
                        }
                    }

                    break;
            }
        } while (type != NetworkEventType.Nothing);
    }

    /// <summary>
    /// Runs 60 seconds after a player's connection drops, unless Reconnect or Join stops it first.
    /// It removes the player, destroys its character, dissolves or leaves the clan, tells the
    /// remaining players, and updates the listeners' counts.
    /// </summary>
    private IEnumerator DissconnectCoroutine(Player player)
    {
        yield return new WaitForSeconds(60);

        // The coroutine entry is removed first, so Reconnect for this ID is refused from now on.
        DisconnectCrorutines.Remove(player.ID);
        Players.Remove(player.ID);
        Destroy(player.Character.gameObject);
        if (player.Clan != null)
        {
            if (player.Clan.Owner == player)
            {
                // Writes the clan ID into bytes 1–4 of the receive buffer, because the DestroyClan
                // handler reads it from there. The player's own host and connection are passed so
                // the handler's owner check matches.
                CopyBuffer(BitConverter.GetBytes(player.Clan.ID), buffer, 1, 0);
                ExecuteRequest(ReceiveMessageType.DestroyClan, player.Host, player.Connection);
            }
            else
                player.Clan.Members.Remove(player);
        }

        // The 5-byte PlayerDisconnect message is the type byte followed by the player ID. It is
        // sent after the removal, so the departed player is not among the recipients.
        sendBuffer[0] = (byte)SendMessageType.PlayerDisconnect;
        CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, 1, 0);

        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, 5);
        }

        // Listeners get the new online count, in the same 9-byte layout used on connect.
        var index = 0;
        sendBuffer[index++] = (byte)SendMessageType.UpdateOnlinePlayers;
        index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index, 0);
        for (int i = 0; i < Listeners.Count; i++)
        {
            Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
        }
    }

    /// <summary>
    /// Copies fromBuffer[fromStart..fromEnd) into toBuffer starting at index, and returns the index
    /// just past the last byte written, so calls can be chained. A fromEnd of -1 means the whole
    /// source array. Example: copying a 4-byte int at index 5 returns 9. There is no bounds check
    /// of its own, so writing past toBuffer throws IndexOutOfRangeException.
    /// </summary>
    public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
    {
        if (fromEnd == -1)
            fromEnd = fromBuffer.Length;
        for (int i = fromStart; i < fromEnd; i++)
        {
            toBuffer[i + index - fromStart] = fromBuffer[i];
        }

        return index + fromEnd - fromStart;
    }

    /// <summary>
    /// Handles one request whose bytes are already in buffer. host and connection identify the
    /// sender. Internal callers pass 0, 0, which matters only for DestroyClan's owner check.
    /// Unknown types fall to the default case and are ignored.
    /// </summary>
    public static void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
    {
        switch (msgType)
        {
            case ReceiveMessageType.MovePlayer:
            {
                // Request layout: player ID at 1, then floats for x at 5, y at 9, rotation at 13,
                // velocity x at 17 and velocity y at 21. The client's values are applied directly
                // to the character.
                var playerId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(playerId, out var playerInfo))
                {
                    playerInfo.Character.Transform.position = new Vector2(BitConverter.ToSingle(buffer, 5),
                        BitConverter.ToSingle(buffer, 9));
                    playerInfo.Character.Rigidbody.velocity = new Vector2(BitConverter.ToSingle(buffer, 17),
                        BitConverter.ToSingle(buffer, 21));
                    playerInfo.Character.Transform.eulerAngles = new Vector3(0, 0, BitConverter.ToSingle(buffer, 13));
                    playerInfo.HasConnection = true;
                    // Counts moves and adds the millisecond component of the time since the
                    // previous move. The timestamp is updated after the add.
                    playerInfo.MovesCount++;
                    playerInfo.AllPing += (DateTime.Now - Players[playerId].lastMoveTime).Milliseconds;
                    playerInfo.lastMoveTime = DateTime.Now;

                    var playerPosX = playerInfo.Character.Transform.position.x;
                    var playerPosY = playerInfo.Character.Transform.position.y;

                    var bufferInd = 0;
                    sendBuffer[bufferInd++] = (byte)SendMessageType.PlayersMove;
                    // The reply is: type; player count at 1; 24-byte entries (ID, x, y, rotation,
                    // velocity x, velocity y); mob count; 24-byte mob entries. Index 1–4 is
                    // skipped and filled in once the count is known.
                    var count = 0;
                    bufferInd = 5;
                    foreach (var otherPlayer in Players.Values)
                    {
                        if (otherPlayer == playerInfo)
                            continue;
                        var deltaPosX = otherPlayer.Character.Transform.position.x - playerPosX;
                        var deltaPosY = otherPlayer.Character.Transform.position.y - playerPosY;
                        // Compares squared distance with 30 squared to avoid a square root. An
                        // offset of (18, 24) gives 324 + 576 = 900, which is not below 900, so
                        // that player is left out.
                        if (deltaPosX * deltaPosX + deltaPosY * deltaPosY < 30*30)
                        {
                            count++;
                            bufferInd = CopyBuffer(BitConverter.GetBytes(otherPlayer.ID), sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Transform.position.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Transform.position.y),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Transform.eulerAngles.z),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Rigidbody.velocity.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Rigidbody.velocity.y),
                                sendBuffer, bufferInd, 0);
                        }
                    }

                    // Writes the final player count into the 4 bytes reserved at index 1.
                    CopyBuffer(BitConverter.GetBytes(count), sendBuffer, 1, 0);

                    // The mob count's position depends on how many players were written. For
                    // example, 2 players place it at 5 + 48 = 53, and a mob then follows at 57.
                    int mobCountIndex = bufferInd;
                    int mobCount = 0;
                    bufferInd += 4;
                    foreach (var mob in World_.World.Mobs.Values)
                    {
                        var deltaPosX = mob.Transform.position.x - playerPosX;
                        var deltaPosY = mob.Transform.position.y - playerPosY;
                        if (deltaPosX * deltaPosX + deltaPosY * deltaPosY < 30 * 30)
                        {
                            mobCount++;
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y),
                                sendBuffer, bufferInd, 0);
                        }
                    }


                    CopyBuffer(BitConverter.GetBytes(mobCount), sendBuffer, mobCountIndex, 0);
                    // Nothing is sent when nothing is in range. Example: 2 players and 1 mob give
                    // 1 + 4 + 48 + 4 + 24 = 81 bytes. Movement goes on the unreliable channel
                    // because the next update replaces it.
                    if (count + mobCount > 0)
                        playerInfo.Send(UnReliableFragmentedChannel, sendBuffer, bufferInd);
                }

                break;
            }
            // A stationary client sends only its player ID at 1. It receives the same
            // nearby-players and mobs reply as MovePlayer, built from its current server position.
            case ReceiveMessageType.NoMovePlayer:
                var idlePlayerId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(idlePlayerId, out var idlePlayer))
                {
                    var playerPosX = idlePlayer.Character.Transform.position.x;
                    var playerPosY = idlePlayer.Character.Transform.position.y;


                    var bufferInd = 0;
                    sendBuffer[bufferInd++] = (byte)SendMessageType.PlayersMove;
                    var count = 0;
                    bufferInd = 5;
                    foreach (var otherPlayer in Players.Values)
                    {
                        if (otherPlayer == idlePlayer)
                            continue;
                        var deltaPosX = otherPlayer.Character.Transform.position.x - playerPosX;
                        var deltaPosY = otherPlayer.Character.Transform.position.y - playerPosY;
                        if (deltaPosX * deltaPosX + deltaPosY * deltaPosY < 30*30)
                        {
                            count++;
                            bufferInd = CopyBuffer(BitConverter.GetBytes(otherPlayer.ID), sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Transform.position.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Transform.position.y),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Transform.eulerAngles.z),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Rigidbody.velocity.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(
                                BitConverter.GetBytes(otherPlayer.Character.Rigidbody.velocity.y),
                                sendBuffer, bufferInd, 0);
                        }
                    }

                    // Fills the player-count slot at index 1, exactly as in the moving case.
                    CopyBuffer(BitConverter.GetBytes(count), sendBuffer, 1, 0);

                    int mobCountIndex = bufferInd;
                    int mobCount = 0;
                    bufferInd += 4;
                    foreach (var mob in World_.World.Mobs.Values)
                    {
                        var deltaPosX = mob.Transform.position.x - playerPosX;
                        var deltaPosY = mob.Transform.position.y - playerPosY;
                        if (deltaPosX * deltaPosX + deltaPosY * deltaPosY < 30 * 30)
                        {
                            mobCount++;
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x),
                                sendBuffer, bufferInd, 0);
                            bufferInd = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y),
                                sendBuffer, bufferInd, 0);
                        }
                    }


                    CopyBuffer(BitConverter.GetBytes(mobCount), sendBuffer, mobCountIndex, 0);

                    // As with MovePlayer, an empty neighbourhood produces no message.
                    if (count + mobCount > 0)
                        idlePlayer.Send(UnReliableFragmentedChannel, sendBuffer, bufferInd);
                }

                break;
            case ReceiveMessageType.Join:
                // Joining turns a listener into a player, so its listener entry is removed first.
                for (int i = 0; i < Listeners.Count; i++)
                {
                    if (Listeners[i].Host == host && Listeners[i].Connection == connection)
                    {
                        Listeners.RemoveAt(i);
                        break;
                    }
                }

                // Join layout: 8-byte account ID at 1, nickname length at 9, UTF-8 nickname at 13,
                // skin int right after the nickname.
                var id = BitConverter.ToInt64(buffer, 1);
                Action removeOldPlayer = null;
                // A player with the same account ID or the same connection is replaced. The
                // removal is captured in a closure and run after the loop, because Players cannot
                // change while it is being enumerated. With several matches, only the last one's
                // closure is kept.
                foreach (var player in Players.Values)
                {
                    if (player.AccountID == id ||
                        (player.Host == host && player.Connection == connection))
                    {
                        // Does the same cleanup as the disconnect coroutine. It also stops that
                        // coroutine if the old player was already in its grace period, so the
                        // player is not removed twice.
                        removeOldPlayer = () =>
                        {
                            if (DisconnectCrorutines.TryGetValue(player.ID, out var _coroutine))
                            {
                                Instance.StopCoroutine(_coroutine);
                                DisconnectCrorutines.Remove(player.ID);
                            }

                            Players.Remove(player.ID);
                            Destroy(player.Character.gameObject);
                            if (player.Clan != null)
                            {
                                if (player.Clan.Owner == player)
                                {
                                    CopyBuffer(BitConverter.GetBytes(player.Clan.ID), buffer, 1, 0);
                                    ExecuteRequest(ReceiveMessageType.DestroyClan, player.Host, player.Connection);
                                }
                                else
                                    player.Clan.Members.Remove(player);
                            }

                            sendBuffer[0] = (byte)SendMessageType.PlayerDisconnect;
                            CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, 1, 0);

                            foreach (var playerInfo in Players.Values)
                            {
                                playerInfo.Send(ReliableChannel, sendBuffer, 5);
                            }

                            var index1 = 0;
                            sendBuffer[index1++] = (byte)SendMessageType.UpdateOnlinePlayers;
                            index1 = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index1, 0);
                            index1 = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index1, 0);
                            for (int i = 0; i < Listeners.Count; i++)
                            {
                                Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
                            }
                        };
                    }
                }

                // Runs before the capacity check, so an old session is replaced even when the join
                // itself is then refused.
                removeOldPlayer?.Invoke();

                if (Players.Count < MaxPlayerCount)
                {
                    var nickLength = BitConverter.ToInt32(buffer, 9);
                    // 17 covers the 13-byte header plus the 4-byte skin field after the nickname.
                    // Example: recSize 30 allows nicknames up to 13 bytes. A bad length ends the
                    // join with no reply to the client.
                    if (nickLength < 0 || nickLength > recSize - 17) break;
                    var nick = Encoding.UTF8.GetString(buffer, 13, nickLength);
                    var skin = BitConverter.ToInt32(buffer, 13 + nickLength);
                    Debug.Log(nick + " joined room");
                    var player = new Player(connection, host, id, nick, skin);
                    // Predicts the snapshot length. The snapshot is sent with totalInitSize rather
                    // than the final index, so any field added to the writing code below must be
                    // added here as well. Each building adds 4 bytes for the count plus 24 bytes.
                    // Each clan adds 16 fixed bytes, its name bytes, and 4 bytes per member.
                    int nicknamesSize = 0;
                    int buildingsSize = 0;
                    foreach (var _player in Players.Values)
                    {
                        nicknamesSize += Encoding.UTF8.GetBytes(_player.Nickname).Length;
                        buildingsSize += 4 + 24 * _player.Buildings.Count;
                    }
                    int clansSize = 4;

                    foreach (var _clan in Clans.Values)
                    {
                        clansSize += Encoding.UTF8.GetBytes(_clan.Name).Length +
                                     _clan.Members.Count * 4 + 16;
                    }
                    int totalInitSize = 29 + Players.Count * (40 + CharacterAbilities.DataSize) + nicknamesSize +
                                        World_.World.BufferSize + buildingsSize + clansSize;
                    var index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.Initialize;

                    index = CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, index, 0);
                    // Players.Count does not yet include the joiner, because it is added only
                    // after the snapshot is sent.
                    index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index, 0);
                    var _playerName = Encoding.UTF8.GetBytes(nick);
                    // The NewPlayer message is 29 bytes plus the name: type 1, ID 4, account ID 8,
                    // name length 4, skin 4, x 4, y 4. Example: a 5-byte name makes it 34 bytes.
                    var newPlayerMessage = new byte[_playerName.Length + 29];
                    int newPlayerIndex = 0;
                    newPlayerMessage[newPlayerIndex++] = (byte)SendMessageType.NewPlayer;
                    newPlayerIndex = CopyBuffer(BitConverter.GetBytes(player.ID), newPlayerMessage, newPlayerIndex, 0);
                    newPlayerIndex = CopyBuffer(BitConverter.GetBytes(player.AccountID), newPlayerMessage, newPlayerIndex, 0);
                    newPlayerIndex = CopyBuffer(BitConverter.GetBytes(_playerName.Length), newPlayerMessage, newPlayerIndex, 0);
                    newPlayerIndex = CopyBuffer(_playerName, newPlayerMessage, newPlayerIndex, 0);
                    newPlayerIndex = CopyBuffer(BitConverter.GetBytes(skin), newPlayerMessage, newPlayerIndex, 0);
                    newPlayerIndex = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), newPlayerMessage, newPlayerIndex, 0);
                    newPlayerIndex = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), newPlayerMessage, newPlayerIndex, 0);
                    // In one pass, each existing player is written into the joiner's snapshot and
                    // is sent the NewPlayer message about the joiner. Existing players and the
                    // joiner thus learn of each other.
                    foreach (var playerInfo in Players.Values)
                    {
                        byte[] nickname = Encoding.UTF8.GetBytes(playerInfo.Nickname);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.ID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.AccountID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(nickname.Length), sendBuffer, index, 0);
                        index = CopyBuffer(nickname, sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.Health), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.SkinID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.Rating), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.Transform.position.x), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.Transform.position.y), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.ToolID), sendBuffer, index, 0);
                        index = CopyBuffer(playerInfo.Character.Abilities.Serialize(), sendBuffer, index, 0);

                        index = CopyBuffer(BitConverter.GetBytes(playerInfo.Buildings.Count), sendBuffer, index, 0);
                        foreach (var building in playerInfo.Buildings.Values)
                        {
                            index = CopyBuffer(BitConverter.GetBytes(building.ID), sendBuffer, index, 0);
                            index = CopyBuffer(BitConverter.GetBytes(building.ResourceID), sendBuffer, index, 0);
                            index = CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, index, 0);
                            index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.x), sendBuffer, index, 0);
                            index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.y), sendBuffer, index, 0);
                            index = CopyBuffer(BitConverter.GetBytes(building.Transform.eulerAngles.z), sendBuffer, index, 0);
                        }
                        playerInfo.Send(ReliableChannel, newPlayerMessage, newPlayerMessage.Length);
                    }

                    // The joiner's own spawn position follows the list of other players.
                    index = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), sendBuffer, index, 0);
                    index = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), sendBuffer, index, 0);

                    // Environment, mobs and statues are each written as a count followed by their
                    // entries, matching the per-object fields of the Spawn messages below.
                    index = CopyBuffer(BitConverter.GetBytes(World_.World.Environment.Count), sendBuffer, index, 0);
                    foreach (var environment in World_.World.Environment.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, index, 0);
                    }

                    index = CopyBuffer(BitConverter.GetBytes(World_.World.Mobs.Count), sendBuffer, index, 0);
                    foreach (var mob in World_.World.Mobs.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, index, 0);
                    }

                    index = CopyBuffer(BitConverter.GetBytes(World_.World.Statues.Count), sendBuffer, index, 0);
                    foreach (var statue in World_.World.Statues.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index, 0);
                    }

                    // Elapsed seconds since StartTime, wrapped to the range 0–719.
                    index = CopyBuffer(BitConverter.GetBytes((int)(DateTime.Now - StartTime).TotalSeconds % 720), sendBuffer, index, 0);
                    index = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, index, 0);
                    foreach (var clan in Clans.Values)
                    {
                        byte[] clanNameB = Encoding.UTF8.GetBytes(clan.Name);
                        index = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(clanNameB.Length), sendBuffer, index, 0);
                        index = CopyBuffer(clanNameB, sendBuffer, index, 0);
                        // A clan with no owner is sent with -1 as the owner ID.
                        index = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, index, 0);
                        index = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, index, 0);
                        for (int i = 0; i < clan.Members.Count; i++)
                        {
                            index = CopyBuffer(BitConverter.GetBytes(clan.Members[i].ID), sendBuffer, index, 0);
                        }
                    }

                    // Sent before the joiner is added, so none of the broadcasts above included
                    // it.
                    player.Send(ReliableFragmentedChannel, sendBuffer, totalInitSize);
                    Players.Add(player.ID, player);
                    var index2 = 0;
                    sendBuffer[index2++] = (byte)SendMessageType.UpdateOnlinePlayers;
                    index2 = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index2, 0);
                    index2 = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index2, 0);
                    // Listeners are told the new player count, which now includes the joiner.
                    for (int i = 0; i < Listeners.Count; i++)
                    {
                        Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
                    }
                }
                else
                {
                    // A full room gets a 2-byte reply: the Disconnect type and the TooMuchPlayers
                    // reason.
                    var index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.Disconnect;
                    sendBuffer[index++] = (byte)DisconnectReason.TooMuchPlayers;
                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                }

                break;
            case ReceiveMessageType.Reconnect:
                // Reconnect carries the old player ID at 1. It works only while that player's
                // removal coroutine is pending, which means within 60 seconds of the drop.
                var oldid = BitConverter.ToInt32(buffer, 1);

                if (DisconnectCrorutines.TryGetValue(oldid, out var oldCoroutine))
                {
                    DisconnectCrorutines.Remove(oldid);
                    Instance.StopCoroutine(oldCoroutine);
                    // A pending coroutine entry implies the player is still in Players, because
                    // the coroutine removes both together.
                    var player = Players[oldid];
                    player.ChangeConnection(host, connection);
                    // The new connection arrived as a listener and now belongs to a player, so it
                    // leaves the listener list.
                    Listeners.RemoveAll(l => l.Host == host && l.Connection == connection);
                    SendReconnect(player);
                }
                else
                {
                    // After the grace period, the client is told to disconnect with the Reconnect
                    // reason.
                    var index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.Disconnect;
                    sendBuffer[index++] = (byte)DisconnectReason.Reconnect;
                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                }

                break;
            case ReceiveMessageType.PlayerAnimation:
                // Forwards the first 6 received bytes to every player, including the sender, with
                // only the type byte changed.
                buffer[0] = (byte)SendMessageType.PlayerAnimation;

                foreach (var playerInfo in Players.Values)
                {
                    playerInfo.Send(ReliableChannel, buffer, 6);
                }

                break;
            case ReceiveMessageType.MobAnimation:
                // 9 bytes: type, mob ID and animation id. This is the same layout SendMobAnimation
                // writes.
                buffer[0] = (byte)SendMessageType.MobAnimation;
                foreach (var playerInfo in Players.Values)
                {
                    playerInfo.Send(ReliableChannel, buffer, 9);
                }

                break;
            case ReceiveMessageType.PlayerTool:
                buffer[0] = (byte)SendMessageType.PlayerUse;
                // Layout: player ID at 1, tool ID at 5. The server records the tool and forwards
                // the 9 bytes.
                var userId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(userId, out var user))
                {
                    var toolID = BitConverter.ToInt32(buffer, 5);
                    user.Character.ToolID = toolID;
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 9);
                    }
                }

                break;
            case ReceiveMessageType.CreateBullet:
                // The 21-byte bullet message is forwarded unchanged apart from its type byte.
                buffer[0] = (byte)SendMessageType.CreateBullet;
                foreach (var playerInfo in Players.Values)
                {
                    playerInfo.Send(ReliableChannel, buffer, 21);
                }

                break;
            case ReceiveMessageType.EnvironmentDamage:
            {
                // Layout: environment ID at 1, damage at 5, and data up to byte 21 that is
                // forwarded untouched. The new health replaces the damage at 5 before
                // broadcasting.
                var environmentId = BitConverter.ToInt32(buffer, 1);
                if (World_.World.Environment.TryGetValue(environmentId, out var environment))
                {
                    var damage = BitConverter.ToInt32(buffer, 5);
                    environment.Health -= damage;
                    CopyBuffer(BitConverter.GetBytes(environment.Health), buffer, 5, 0);
                    int bufferSize = 21;
                    if (environment.Health <= 0)
                    {
                        Debug.Log($"Environment Destroy {{ID:{environmentId}}}");
                        // A destroyed object appends its loot: a count at 21, then 5-byte entries
                        // of a type byte and a count int. Example: 2 loot entries give 21 + 4 + 10
                        // = 35 bytes.
                        bufferSize = 21 + (environment.Loot.Length * 5) + 4;
                        CopyBuffer(BitConverter.GetBytes(environment.Loot.Length), buffer, 21);
                        int _index = 25;
                        for (int i = 0; i < environment.Loot.Length; i++)
                        {
                            buffer[_index++] = (byte)environment.Loot[i].Type;
                            _index = CopyBuffer(BitConverter.GetBytes(environment.Loot[i].Count), buffer, _index, 0);
                        }

                        // The destroyed object is taken out of the dictionary, and a new instance
                        // of the same resource is spawned. The spawn uses sendBuffer, so the
                        // damage reply pending in buffer is not disturbed.
                        World_.World.Environment.Remove(environmentId);
                        SpawnEnvironment(NetworkResources.Environment[environment.ResourceID]);

                        Destroy(environment.gameObject);
                    }

                    buffer[0] = (byte)SendMessageType.DamageEnvironment;
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, bufferSize);
                    }
                }

                break;
            }
            case ReceiveMessageType.MobDamage:
            {
                // Layout: mob ID at 1, damage at 5, knockback origin x at 9 and y at 13, force at
                // 17, attacking player ID at 21. A negative or unknown attacker gives a null
                // IHealth.
                var mobId = BitConverter.ToInt32(buffer, 1);
                if (World_.World.Mobs.TryGetValue(mobId, out var mob))
                {
                    var damage = BitConverter.ToInt32(buffer, 5);
                    mob.Health -= damage;
                    CopyBuffer(BitConverter.GetBytes(mob.Health), buffer, 5, 0);
                    var playerIndex = BitConverter.ToInt32(buffer, 21);
                    IHealth player = playerIndex >= 0 && Players.TryGetValue(playerIndex, out var attacker) ? attacker.Character : null;
                    int bufferSize = 25;
                    int index1 = 0;
                    if (mob.Health <= 0)
                    {
                        Debug.Log($"Mob Destroy {{ID:{mobId}}}");
                        // On death, the loot follows the 25-byte message: a count at 25, then 5
                        // bytes per entry.
                        bufferSize = 25 + (mob.Loot.Length * 5) + 4;
                        CopyBuffer(BitConverter.GetBytes(mob.Loot.Length), buffer, 25);
                        index1 = 29;
                        for (int i = 0; i < mob.Loot.Length; i++)
                        {
                            buffer[index1++] = (byte)mob.Loot[i].Type;
                            index1 = CopyBuffer(BitConverter.GetBytes(mob.Loot[i].Count), buffer, index1, 0);
                        }

                        World_.World.Mobs.Remove(mobId);

                        // Unity's Destroy takes effect at the end of the frame, so OnDead below
                        // can still use the mob object.
                        Destroy(mob.gameObject);

                        buffer[0] = (byte)SendMessageType.DamageMob;
                        foreach (var playerInfo in Players.Values)
                        {
                            playerInfo.Send(ReliableChannel, buffer, bufferSize);
                        }

                        mob.OnDead(player);
                        // A killed mob gets no knockback or OnHit. The return ends the request
                        // just as break would.
                        return;
                    }

                    buffer[0] = (byte)SendMessageType.DamageMob;
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, bufferSize);
                    }

                    // A surviving mob is pushed away from the given point with the given force,
                    // then told which character hit it.
                    Vector2 pos = default;
                    pos.x = BitConverter.ToSingle(buffer, 9);
                    pos.y = BitConverter.ToSingle(buffer, 13);
                    var knockBackForce = BitConverter.ToSingle(buffer, 17);
                    mob.AddKnockback(pos, knockBackForce);
                    mob.OnHit(player);
                }

                break;
            }
            case ReceiveMessageType.PlayerDamage:
            {
                buffer[0] = (byte)SendMessageType.DamagePlayer;
                var victimId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(victimId, out var victim))
                {
                    // Damage to a player who is already at zero or below is ignored and not
                    // broadcast.
                    if (victim.Character.Health > 0)
                    {
                        var damage = BitConverter.ToInt32(buffer, 5);
                        victim.Character.Health -= damage;
                        if (victim.Character.Health <= 0)
                        {
                            // A killed player's object is deactivated until PlayerRespawn, and
                            // their rating resets to 0. A valid killer ID at 21 gains one rating
                            // point. SendPlayerDamage passes -1, so no one is credited.
                            victim.Character.gameObject.SetActive(false);
                            victim.Rating = 0;
                            var killerId = BitConverter.ToInt32(buffer, 21);
                            if (killerId >= 0 && Players.TryGetValue(killerId, out var killer))
                            {
                                killer.Rating++;
                            }
                        }

                        CopyBuffer(BitConverter.GetBytes(victim.Character.Health), buffer, 5, 0);
                        foreach (var playerInfo in Players.Values)
                        {
                            playerInfo.Send(ReliableChannel, buffer, 25);
                        }
                    }
                }

                break;
            }
            case ReceiveMessageType.ChatMessage:
            {
                buffer[0] = (byte)SendMessageType.ChatMessage;
                // Layout: 4 bytes at 1 forwarded as-is, text length at 5, text at 9. If a huge
                // length makes length + 9 wrap negative, count falls below 9 and the message is
                // dropped. A length larger than what arrived is also dropped.
                var count  = BitConverter.ToInt32(buffer, 5) + 9;
                if (count < 9 || count > recSize) break;
                foreach (var playerInfo in Players.Values)
                {
                    playerInfo.Send(ReliableChannel, buffer, count);
                }

                break;
            }
            case ReceiveMessageType.BuildingDamage:
                // Layout: owner player ID at 1, building ID at 5, damage at 9. The new health is
                // written back at 9, and 25 bytes are broadcast.
                var ownerId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(ownerId, out var owner))
                {
                    var buildingId = BitConverter.ToInt32(buffer, 5);
                    var damage = BitConverter.ToInt32(buffer, 9);
                    if (owner.Buildings.TryGetValue(buildingId, out var building))
                    {
                        building.Health -= damage;
                        CopyBuffer(BitConverter.GetBytes(building.Health), buffer, 9, 0);
                        int bufferSize = 25;
                        if (building.Health <= 0)
                        {
                            // A destroyed building appends its loot at 25, giving 29 + 5 per
                            // entry. Example: 3 entries give 44 bytes.
                            bufferSize = 29 + 5 * building.Loot.Length;
                            int _index = 25;
                            _index = CopyBuffer(BitConverter.GetBytes(building.Loot.Length), buffer, _index, 0);
                            for (int i = 0; i < building.Loot.Length; i++)
                            {
                                buffer[_index++] = (byte)building.Loot[i].Type;
                                _index = CopyBuffer(BitConverter.GetBytes(building.Loot[i].Count), buffer, _index, 0);
                            }

                            owner.Buildings.Remove(buildingId);
                            // Lowers the owner's count for this building type, so CreateBuilding
                            // allows another one of that type.
                            owner.BuildingsCounts[building.BuildingID]--;
                            Destroy(building.gameObject);
                        }

                        buffer[0] = (byte)SendMessageType.BuildingDamage;
                        foreach (var playerInfo in Players.Values)
                        {
                            playerInfo.Send(ReliableChannel, buffer, bufferSize);
                        }
                    }
                }

                break;
            case ReceiveMessageType.PlayerHeal:
                buffer[0] = (byte)SendMessageType.PlayerHeal;
                // Layout: player ID at 1, heal amount at 5. The resulting health replaces the
                // amount, and 9 bytes are broadcast.
                var healedId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(healedId, out var healed))
                {
                    var healAmount = BitConverter.ToInt32(buffer, 5);
                    healed.Character.Health += healAmount;
                    CopyBuffer(BitConverter.GetBytes(Players[healedId].Character.Health), buffer, 5, 0);
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 9);
                    }
                }

                break;
            case ReceiveMessageType.CreateBuilding:
                buffer[0] = (byte)SendMessageType.CreateBuilding;
                var builderId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(builderId, out var builder))
                {
                    // Layout: builder ID at 1, prefab index at 5, x at 9, y at 13, rotation at 17.
                    // The server writes the new building's ID at 21, making 25 bytes.
                    var buildingID = BitConverter.ToInt32(buffer, 5);
                    if (buildingID < NetworkResources.Buildings.Length)
                    {
                        // Stops, with no reply, when the builder already has as many buildings of
                        // this type as allowed. For example, a count of 3 with a maximum of 3 is
                        // refused.
                        if (builder.BuildingsCounts[
                                NetworkResources.Buildings[buildingID].BuildingID] >=
                            builder.BuildingsMaxCounts[
                                NetworkResources.Buildings[buildingID].BuildingID])
                            return;
                        Vector2 pos = default;
                        pos.x = BitConverter.ToSingle(buffer, 9);
                        pos.y = BitConverter.ToSingle(buffer, 13);
                        var rot = BitConverter.ToSingle(buffer, 17);
                        var building = Instantiate(NetworkResources.Buildings[buildingID]);
                        // The count is raised before Init, using the instance's BuildingID, which
                        // is the same prefab entry checked above.
                        builder.BuildingsCounts[building.BuildingID]++;
                        building.Init(pos, rot);
                        CopyBuffer(BitConverter.GetBytes(building.ID), buffer, 21, 0);
                        Players[builderId].Buildings.Add(building.ID, building);
                        foreach (var playerInfo in Players.Values)
                        {
                            playerInfo.Send(ReliableChannel, buffer, 25);
                        }
                    }
                }

                break;
            case ReceiveMessageType.PlayerRespawn:
                var respawnedId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(respawnedId, out var respawned))
                {
                    // Respawn reactivates the character and reinitialises it with the health for
                    // the player's skin. The new position is written at 5 and 9, and 13 bytes are
                    // broadcast.
                    respawned.Character.gameObject.SetActive(true);
                    respawned.Character.Init(respawnedId, NetworkResources.SkinHealths[respawned.SkinID]);
                    buffer[0] = (byte)SendMessageType.PlayerRespawn;
                    CopyBuffer(BitConverter.GetBytes(Players[respawnedId].Character.Transform.position.x), buffer, 5, 0);
                    CopyBuffer(BitConverter.GetBytes(Players[respawnedId].Character.Transform.position.y), buffer, 9, 0);
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 13);
                    }
                }

                break;
            case ReceiveMessageType.AcceptClan:
                // Layout: player ID at 1, clan ID at 5. A player who is already a member is
                // ignored, so repeated accepts do not add duplicates.
                var acceptedId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(acceptedId, out var accepted))
                {
                    var clanId = BitConverter.ToInt32(buffer, 5);
                    if (Clans.TryGetValue(clanId, out var clan))
                    {
                        if (!clan.Members.Contains(accepted))
                        {
                            clan.Members.Add(accepted);
                            accepted.Clan = clan;
                            Debug.Log($"Accept Clan {{Player:{accepted.Nickname}}} {{Clan {clan.Name}}}");
                            buffer[0] = (byte)SendMessageType.AcceptClan;
                            foreach (var playerInfo in Players.Values)
                            {
                                playerInfo.Send(ReliableChannel, buffer, 9);
                            }
                        }
                    }
                }

                break;
            case ReceiveMessageType.JoinClan:
                // A join request goes only to the clan owner, as 5 bytes: the type and the
                // applicant ID. Membership changes only when an AcceptClan follows.
                var applicantId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(applicantId, out var applicant))
                {
                    var clanId = BitConverter.ToInt32(buffer, 5);
                    if (Clans.TryGetValue(clanId, out var clan))
                    {
                        Debug.Log($"Join Clan {{Player:{applicant.Nickname}}} {{Clan {Clans[clanId].Name}}}");
                        buffer[0] = (byte)SendMessageType.JoinClan;
                        clan.Owner.Send(ReliableChannel, buffer, 5);
                    }
                }

                break;
            case ReceiveMessageType.LeaveClan:
                var leaverId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(leaverId, out var leaver))
                {
                    // Clears the player's clan on both sides, even when the player had none, and
                    // always broadcasts the 5-byte message.
                    leaver.Clan?.Members.Remove(leaver);
                    leaver.Clan = null;
                    buffer[0] = (byte)SendMessageType.LeaveClan;
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 5);
                    }
                }

                break;
            case ReceiveMessageType.CreateClan:
                var founderId = BitConverter.ToInt32(buffer, 1);
                // Layout: founder ID at 1, name length at 5, UTF-8 name at 9. The length must fit
                // within the received bytes.
                var length = BitConverter.ToInt32(buffer, 5);
                if (length < 0 || length > recSize - 9) break;
                var clanName = Encoding.UTF8.GetString(buffer, 9, length);
                if (Players.TryGetValue(founderId, out var founder))
                {
                    var clan = new Clan(clanName, founder);
                    Clans.Add(clan.ID, clan);
                    Debug.Log($"Creating Clan {{Name:{clanName}}} {{Owner {Players[founderId].Nickname}}}");
                    buffer[0] = (byte)SendMessageType.CreateClan;
                    // The new clan ID is appended after the name. Example: a 6-byte name puts the
                    // ID at 15, and 19 bytes are sent.
                    CopyBuffer(BitConverter.GetBytes(clan.ID), buffer, 9 + length, 0);
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 13 + length);
                    }
                }

                break;
            case ReceiveMessageType.DestroyClan:
                var destroyedClanId = BitConverter.ToInt32(buffer, 1);
                // Only the clan owner's own connection can destroy it. Internal callers pass the
                // owner's host and connection so this check passes.
                if (Clans.TryGetValue(destroyedClanId, out var destroyedClan) && destroyedClan.Owner.Host == host && destroyedClan.Owner.Connection == connection)
                {
                    Debug.Log("Destroy Clan: " + destroyedClan.Name);
                    buffer[0] = (byte)SendMessageType.DestroyClan;
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 5);
                    }

                    // Every member's clan reference is cleared before the clan leaves the
                    // dictionary, so no player keeps pointing at a deleted clan.
                    destroyedClan.Owner.Clan = null;
                    for (int i = 0; i < destroyedClan.Members.Count; i++)
                    {
                        destroyedClan.Members[i].Clan = null;
                    }

                    Clans.Remove(destroyedClanId);
                }

                break;
            case ReceiveMessageType.ChangeAbilitys:
                buffer[0] = (byte)SendMessageType.ChangeAbilitys;
                var learnerId = BitConverter.ToInt32(buffer, 1);
                if (Players.TryGetValue(learnerId, out var learner))
                {
                    // The ability data at offset 5 replaces the player's abilities, and the same
                    // bytes are forwarded with a fixed size of 5 + CharacterAbilities.DataSize.
                    learner.Character.Abilities = CharacterAbilities.Deserialize(buffer, 5);
                    foreach (var playerInfo in Players.Values)
                    {
                        playerInfo.Send(ReliableChannel, buffer, 5 + CharacterAbilities.DataSize);
                    }
                }
                break;
            case ReceiveMessageType.GetPing:
                // A 1-byte reply goes only to the sender, which lets the client time the round
                // trip.
                sendBuffer[0] = (byte)SendMessageType.GetPing;
                Send(sendBuffer, 1, host, connection, ReliableChannel);
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Sends the first count bytes of buffer to one connection. WrongConnection is ignored
    /// silently. Any other non-Ok result is logged as an error and the message is not retried.
    /// </summary>
    public static void Send(byte[] buffer, int count, int host, int connection, int channel)
    {
        NetworkTransport.Send(host, connection, channel, buffer, count, out byte error);
        switch ((NetworkError)error)
        {
            case NetworkError.Ok:
                break;
            case NetworkError.WrongConnection:
                break;
            default:
                Debug.LogError(error);
                break;
        }
    }


    /// <summary>
    /// Builds a MobAnimation request in the receive buffer and runs the normal handler, so the
    /// broadcast code is shared. Whatever message buffer held before is overwritten.
    /// </summary>
    public static void SendMobAnimation(int id, int animation)
    {
        int index = 0;
        buffer[index++] = (byte)SendMessageType.MobAnimation;
        index = CopyBuffer(BitConverter.GetBytes(id), buffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(animation), buffer, index, 0);
        ExecuteRequest(ReceiveMessageType.MobAnimation, 0, 0);
    }

    /// <summary>
    /// Builds a 25-byte PlayerDamage request in the receive buffer: ID, damage, knockback x and y,
    /// force, and -1 as the killer. It then runs the normal damage handler.
    /// </summary>
    public static void SendPlayerDamage(int id, int damage, Vector2 pos, float knockBackForce)
    {
        int index = 0;
        buffer[index++] = (byte)SendMessageType.DamagePlayer;
        index = CopyBuffer(BitConverter.GetBytes(id), buffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(damage), buffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(pos.x), buffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(pos.y), buffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(knockBackForce), buffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(-1), buffer, index, 0);
        ExecuteRequest(ReceiveMessageType.PlayerDamage, 0, 0);
    }

    /// <summary>
    /// Layout: type, mob ID, function ID, payload length, then the first bufLength bytes of buf.
    /// With a null buf, the length is still written but no bytes follow it.
    /// </summary>
    public static void SendMobRPC(int id, int funcID, byte[] buf = null, int bufLength = 0)
    {
        int index = 0;
        sendBuffer[index++] = (byte)SendMessageType.MobRPC;
        index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(funcID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(bufLength), sendBuffer, index, 0);
        if (buf != null)
        {
            index = CopyBuffer(buf, sendBuffer, index, 0, bufLength);
        }

        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, index);
        }
    }

    /// <summary>
    /// Announces one mob to every player using the same per-mob fields as the join snapshot. The
    /// length comes from the final index.
    /// </summary>
    public static void SendSpawnMob(World_.Mobs_.Mob mob)
    {
        int index = 0;
        sendBuffer[index++] = (byte)SendMessageType.SpawnMob;
        index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, index, 0);
        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, index);
        }
    }

    /// <summary>
    /// After the prefab's RespawnTime, creates an instance. The Init callback registers it in
    /// World.Mobs and announces it to all players.
    /// </summary>
    public static void SpawnMob(World_.Mobs_.Mob mobPref)
    {
        CoroutineManager.InvokeMethod(() =>
        {
            Instantiate(mobPref).Init(mob => {
                World_.World.Mobs.Add(mob.ID, mob);
                SendSpawnMob(mob);
            });
        }, mobPref.RespawnTime);
    }

    /// <summary>
    /// Announces one environment object, with the fields in the same order as the snapshot's
    /// environment entries.
    /// </summary>
    public static void SendSpawnEnvironment(World_.Environment_.Environment environment)
    {
        int index = 0;
        sendBuffer[index++] = (byte)SendMessageType.SpawnEnvironment;
        index = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, index, 0);
        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, index);
        }
    }
    
    /// <summary>
    /// Delays and registers a statue the same way SpawnMob does, using the statue's own
    /// RespawnTime.
    /// </summary>
    public static void SpawnStatue(Statue statuePref)
    {
        CoroutineManager.InvokeMethod(() =>
        {
            Instantiate(statuePref).Init(statue =>
            {
                World_.World.Statues.Add(statue.ID, statue);
                SendSpawnStatue(statue);
            });
        }, statuePref.RespawnTime);
    }

    /// <summary>
    /// Statue entries carry only ID, resource ID and position, without scale, rotation or health.
    /// </summary>
    public static void SendSpawnStatue(Statue statue)
    {
        int index = 0;
        sendBuffer[index++] = (byte)SendMessageType.SpawnStatue;
        index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index, 0);
        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, index);
        }
    }

    /// <summary>
    /// Broadcasts the statue ID and the ID of the player it now targets.
    /// </summary>
    public static void SendStatueChangeTarget(int statueId, int playerId)
    {
        int index = 0;
        sendBuffer[index++] = (byte)SendMessageType.StatueChangeTarget;
        index = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, index, 0);
        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, index);
        }
    }

    public static void SendDestroyStatue(int statueId)
    {
        int index = 0;
        sendBuffer[index++] = (byte)SendMessageType.DestroyStatue;
        index = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, index, 0);
        foreach (var playerInfo in Players.Values)
        {
            playerInfo.Send(ReliableChannel, sendBuffer, index);
        }
    }
    
    /// <summary>
    /// Unlike SpawnMob and SpawnStatue, there is no delay. The instance is created immediately, and
    /// its Init callback registers and announces it.
    /// </summary>
    public static void SpawnEnvironment(World_.Environment_.Environment environment)
    {
        Instantiate(environment).Init(env => {
            World_.World.Environment.Add(env.ID, env);
            SendSpawnEnvironment(env);
        });
    }

    /// <summary>
    /// Resends the whole room state to a reattached player, who is still in Players and so appears
    /// in their own list. It differs from the Join snapshot by leaving out the player's own ID and
    /// spawn position and each player's account ID. That is why the size formula uses 17 and 32
    /// where Join uses 29 and 40.
    /// </summary>
    public static void SendReconnect(Player player)
    {
        int nicknamesSize = 0;
        int buildingsSize = 0;
        int clansSize = 4;
        foreach (var _player in Players.Values)
        {
            nicknamesSize += Encoding.UTF8.GetBytes(_player.Nickname).Length;
            buildingsSize += 4 + 24 * _player.Buildings.Count;
        }
        
        foreach (var _clan in Clans.Values)
        {
            clansSize += Encoding.UTF8.GetBytes(_clan.Name).Length +
                         _clan.Members.Count * 4 + 16;
        }

        // As in Join, the message is sent with this predicted length rather than the final index,
        // so the two must stay in step.
        int totalInitSize = 17 + Players.Count * (32 + CharacterAbilities.DataSize) + nicknamesSize +
                            World_.World.BufferSize + buildingsSize + clansSize;
        var index = 0;
        sendBuffer[index++] = (byte)SendMessageType.Reconnect;

        index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index, 0);
        foreach (var playerInfo in Players.Values)
        {
            byte[] nickname = Encoding.UTF8.GetBytes(playerInfo.Nickname);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.ID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(nickname.Length), sendBuffer, index, 0);
            index = CopyBuffer(nickname, sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.Health), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.SkinID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.Rating), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.Transform.position.x), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.Transform.position.y), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(playerInfo.Character.ToolID), sendBuffer, index, 0);
            index = CopyBuffer(playerInfo.Character.Abilities.Serialize(), sendBuffer, index, 0);

            index = CopyBuffer(BitConverter.GetBytes(playerInfo.Buildings.Count), sendBuffer, index, 0);
            foreach (var building in playerInfo.Buildings.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(building.ID), sendBuffer, index, 0);
                index = CopyBuffer(BitConverter.GetBytes(building.ResourceID), sendBuffer, index, 0);
                index = CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, index, 0);
                index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.x), sendBuffer, index, 0);
                index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.y), sendBuffer, index, 0);
                index = CopyBuffer(BitConverter.GetBytes(building.Transform.eulerAngles.z), sendBuffer, index, 0);
            }
        }

        index = CopyBuffer(BitConverter.GetBytes(World_.World.Environment.Count), sendBuffer, index, 0);
        foreach (var environment in World_.World.Environment.Values)
        {
            index = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, index, 0);
        }

        index = CopyBuffer(BitConverter.GetBytes(World_.World.Mobs.Count), sendBuffer, index, 0);
        foreach (var mob in World_.World.Mobs.Values)
        {
            index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, index, 0);
        }
        
        index = CopyBuffer(BitConverter.GetBytes(World_.World.Statues.Count), sendBuffer, index, 0);
        foreach (var statue in World_.World.Statues.Values)
        {
            index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index, 0);
        }

        index = CopyBuffer(BitConverter.GetBytes((int)(DateTime.Now - StartTime).TotalSeconds % 720), sendBuffer, index, 0);
        index = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, index, 0);
        foreach (var clan in Clans.Values)
        {
            byte[] clanNameB = Encoding.UTF8.GetBytes(clan.Name);
            index = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(clanNameB.Length), sendBuffer, index, 0);
            index = CopyBuffer(clanNameB, sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, index, 0);
            index = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, index, 0);
            for (int i = 0; i < clan.Members.Count; i++)
            {
                index = CopyBuffer(BitConverter.GetBytes(clan.Members[i].ID), sendBuffer, index, 0);
            }
        }

        // Sent only to the reconnecting player, on the fragmented reliable channel because the
        // snapshot can exceed one 900-byte fragment.
        player.Send(ReliableFragmentedChannel, sendBuffer, totalInitSize);
    }
}
}
