/*
 * Drives the single Server that Client starts for the run: tests open Client sockets, join some,
 * send datagrams built by Client.Message and wait in Get, which runs frames, for the answer with
 * the expected type and byte-1 ID. State carries over between tests, such as Players.Count and
 * players kept after leaving, so tests run one at a time and those that drop many players pass 61
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Room.World_;
using Xunit;

namespace Room.Tests
{
public class ServerTests
{
    [Fact]
    public void ConnectGetsOnlineCount()
    {
        using var client = new Client();
        var online = client.Get(SendMessageType.UpdateOnlinePlayers);
        // The connect datagram from Client's constructor is enough for this answer; Players.Count
        // is read in-process after Get ran frames, and 100 is the cap FullRoomTurnsAwayJoin fills.
        Assert.Equal(Client.Message(SendMessageType.UpdateOnlinePlayers, Server.Players.Count, 100), online);
    }

    [Fact]
    public void JoinGetsWorldAndOthersHearOfIt()
    {
        using var first = new Client();
        using var second = new Client();
        first.Send(ReceiveMessageType.GetPing, new byte[100]);
        // The int 40 stands where the nickname's length prefix goes but only four bytes follow, so
        // this Join is malformed and gets no Initialize.
        first.Send(ReceiveMessageType.Join, 0L, 40, 0);
        Assert.Null(first.Get(SendMessageType.Initialize, null, 10));
        var world = new Snapshot(first.Join());
        Assert.NotEmpty(world.Environment);
        Assert.NotEmpty(world.Mobs);
        Assert.Equal(NetworkResources.Statues.Length, world.Statues);
        second.Join("second");
        var newPlayer = first.Get(SendMessageType.NewPlayer, second.ID);
        // NewPlayer is 29 bytes plus the nickname's UTF-8 bytes, 6 for "second"; bytes 13 to 27
        // hold the 4-byte length, the name and an int 0.
        Assert.Equal(29 + 6, newPlayer.Length);
        Assert.Equal(Client.Message("second", 0), newPlayer[13..27]);
    }

    [Fact]
    public void FullRoomTurnsAwayJoin()
    {
        var room = new List<Client>();
        // Players kept from earlier tests count too, so this joins only as many as fill the room
        // to 100.
        while (Server.Players.Count < 100)
        {
            room.Add(new Client());
            room.Last().Join();
        }

        room.Add(new Client());
        // The 101st join is answered with Disconnect and reason TooMuchPlayers instead of
        // Initialize.
        room.Last().Send(ReceiveMessageType.Join, 0L, "late", 0);
        Assert.Equal(Client.Message(SendMessageType.Disconnect, DisconnectReason.TooMuchPlayers),
            room.Last().Get(SendMessageType.Disconnect));
        room.ForEach(client => client.Dispose());
        // After disposing, 61 seconds of game time lets the server drop these players, as the
        // leaver test shows for one, so later tests can join.
        Client.Pass(61);
    }

    [Fact]
    public void MoveShowsWhoIsWithin30()
    {
        using var mover = new Client();
        using var near = new Client();
        using var far = new Client();
        var world = new Snapshot(mover.Join());
        near.Join();
        far.Join();
        var mob = world.Mobs[0];
        // near is 10 units from the mob on x and far 40, with the mover on the mob, so near is in
        // range (100 < 900 squared) and far is not (1600 > 900).
        near.Send(ReceiveMessageType.MovePlayer, near.ID, mob.X + 10, mob.Y, 0f, 0f, 0f);
        far.Send(ReceiveMessageType.MovePlayer, far.ID, mob.X + 40, mob.Y, 0f, 0f, 0f);
        mover.Send(ReceiveMessageType.MovePlayer, mover.ID, mob.X, mob.Y, 0f, 0f, 0f);
        var moves = mover.Get(SendMessageType.PlayersMove);
        // PlayersMove is the type byte, an int player count, 24 bytes per player with its ID
        // first, then an int mob count and 24 bytes per mob, ID first.
        var players = Enumerable.Range(0, BitConverter.ToInt32(moves, 1))
            .Select(i => BitConverter.ToInt32(moves, 5 + 24 * i)).ToList();
        var mobsAt = 5 + 24 * players.Count;
        var mobs = Enumerable.Range(0, BitConverter.ToInt32(moves, mobsAt))
            .Select(i => BitConverter.ToInt32(moves, mobsAt + 4 + 24 * i));
        Assert.Contains(near.ID, players);
        Assert.DoesNotContain(far.ID, players);
        // Mobs within 30 units of the mover by squared distance, using joining positions, in the
        // order the server lists them; the length check below proves nothing follows.
        Assert.Equal(world.Mobs.Where(m => Math.Pow(m.X - mob.X, 2) + Math.Pow(m.Y - mob.Y, 2) < 900).Select(m => m.ID),
            mobs);
        Assert.Equal(mobsAt + 4 + 24 * mobs.Count(), moves.Length);
        mover.Send(ReceiveMessageType.NoMovePlayer, mover.ID);
        // With no move the answer must equal, byte for byte, the one the last move produced.
        Assert.Equal(moves, mover.Get(SendMessageType.PlayersMove));
    }

    [Fact]
    public void LeaverIsKeptFor60SecondsAndCanReconnect()
    {
        using var stayer = new Client();
        stayer.Join();
        var leaver = new Client();
        leaver.Join();
        leaver.Send(ReceiveMessageType.CreateClan, leaver.ID, "Gone");
        // The clan ID follows type 1, owner ID 4, name length 4 and "Gone" 4, so it starts at byte
        // 13.
        var clanID = BitConverter.ToInt32(stayer.Get(SendMessageType.CreateClan, leaver.ID), 13);
        leaver.Dispose();
        Client.Pass(59);
        // At 59 seconds the leaver is still kept, so no PlayerDisconnect arrives within 10 frames.
        Assert.Null(stayer.Get(SendMessageType.PlayerDisconnect, leaver.ID, 10));
        var back = new Client();
        // A new socket takes the leaver's place by ID, and its Reconnect snapshot still lists the
        // leaver.
        back.Send(ReceiveMessageType.Reconnect, leaver.ID);
        Assert.Contains(leaver.ID, new Snapshot(back.Get(SendMessageType.Reconnect)).Ratings.Keys);
        back.Dispose();
        Client.Pass(61);
        // Once the player is dropped, their clan is destroyed with them.
        Assert.NotNull(stayer.Get(SendMessageType.PlayerDisconnect, leaver.ID));
        Assert.NotNull(stayer.Get(SendMessageType.DestroyClan, clanID));
        using var late = new Client();
        late.Send(ReceiveMessageType.Reconnect, leaver.ID);
        // Reconnecting to a dropped ID is refused with reason Reconnect.
        Assert.Equal(Client.Message(SendMessageType.Disconnect, DisconnectReason.Reconnect),
            late.Get(SendMessageType.Disconnect));
    }

    [Fact]
    public void RelaysReachEveryPlayer()
    {
        using var sender = new Client();
        using var other = new Client();
        sender.Join();
        other.Join();
        // Each pair keeps the bytes sent and the type expected back; PlayerTool comes back as
        // PlayerUse.
        var relays = new[]
        {
            (sender.Send(ReceiveMessageType.PlayerAnimation, sender.ID, new byte[] { 3 }), SendMessageType.PlayerAnimation),
            (sender.Send(ReceiveMessageType.MobAnimation, 12345, 2), SendMessageType.MobAnimation),
            (sender.Send(ReceiveMessageType.PlayerTool, sender.ID, 4), SendMessageType.PlayerUse),
            (sender.Send(ReceiveMessageType.CreateBullet, sender.ID, 1f, 2f, 3f, 4f), SendMessageType.CreateBullet),
            (sender.Send(ReceiveMessageType.ChatMessage, sender.ID, "hello"), SendMessageType.ChatMessage)
        };
        foreach (var client in new[] { sender, other })
        {
            foreach (var (sent, type) in relays)
            {
                // The answer's type byte can differ, so comparison starts at byte 1: each relay
                // echoes the rest unchanged, to the sender too.
                Assert.Equal(sent[1..], client.Get(type, BitConverter.ToInt32(sent, 1))[1..]);
            }
        }

        sender.Send(ReceiveMessageType.ChatMessage, sender.ID, 50, new byte[2]);
        // A chat text claiming 50 bytes with only 2 present is not relayed.
        Assert.Null(other.Get(SendMessageType.ChatMessage, sender.ID, 10));
    }

    [Fact]
    public void GatheringToZeroBringsLootAndANewOne()
    {
        using var client = new Client();
        var tree = new Snapshot(client.Join()).Environment[0];
        // Deals 1 damage; the 12 trailing bytes come back unchanged after the new health.
        client.Send(ReceiveMessageType.EnvironmentDamage, tree.ID, 1, new byte[12]);
        Assert.Equal(Client.Message(SendMessageType.DamageEnvironment, tree.ID, tree.Health - 1, new byte[12]),
            client.Get(SendMessageType.DamageEnvironment, tree.ID));
        client.Send(ReceiveMessageType.EnvironmentDamage, tree.ID, tree.Health - 1, new byte[12]);
        var loot = NetworkResources.Environment[tree.Resource].Loot;
        var felled = client.Get(SendMessageType.DamageEnvironment, tree.ID);
        // Damage equal to the remaining health gives 25 bytes of type, ID, health 0, the 12 bytes
        // and loot count, then 5 per loot item; the first 30 cover the first item.
        Assert.Equal(25 + 5 * loot.Length, felled.Length);
        Assert.Equal(Client.Message(SendMessageType.DamageEnvironment, tree.ID, 0, new byte[12], loot.Length, loot[0].Type,
            loot[0].Count), felled[..30]);
        // A replacement of the same resource spawns; its resource sits at byte 5, after the new
        // ID.
        Assert.Equal(tree.Resource, BitConverter.ToInt32(client.Get(SendMessageType.SpawnEnvironment), 5));
    }

    [Fact]
    public void HitMobStrikesBackAndKilledComesBackLater()
    {
        using var client = new Client();
        var mob = new Snapshot(client.Join()).Mobs[0];
        var kind = NetworkResources.Mobs[mob.Resource];
        client.Send(ReceiveMessageType.MovePlayer, client.ID, mob.X, mob.Y, 0f, 0f, 0f);
        // Fields are mob ID, damage, x, y, 0 and the attacker's ID; the new mob health comes back
        // at byte 5.
        client.Send(ReceiveMessageType.MobDamage, mob.ID, 1, mob.X, mob.Y, 0f, client.ID);
        Assert.Equal(mob.Health - 1, BitConverter.ToInt32(client.Get(SendMessageType.DamageMob, mob.ID), 5));
        Assert.Equal(Client.Message(SendMessageType.MobAnimation, mob.ID, kind.AttackAnimation),
            client.Get(SendMessageType.MobAnimation, mob.ID));
        var struck = client.Get(SendMessageType.DamagePlayer, client.ID);
        // The mob plays its attack animation and strikes the attacker, who loses kind.Damage from
        // skin 0's health; the int at byte 21 is -1.
        Assert.Equal(NetworkResources.SkinHealths[0] - kind.Damage, BitConverter.ToInt32(struck, 5));
        Assert.Equal(-1, BitConverter.ToInt32(struck, 21));
        // An attacker ID no player has still damages the mob.
        client.Send(ReceiveMessageType.MobDamage, mob.ID, 1, mob.X, mob.Y, 0f, 99999);
        Assert.Equal(mob.Health - 2, BitConverter.ToInt32(client.Get(SendMessageType.DamageMob, mob.ID), 5));
        // Damage of the mob's full health exceeds the Health - 2 left, so this kills it; the loot
        // count sits at byte 25.
        client.Send(ReceiveMessageType.MobDamage, mob.ID, mob.Health, mob.X, mob.Y, 0f, client.ID);
        var killed = client.Get(SendMessageType.DamageMob, mob.ID);
        Assert.Equal(29 + 5 * kind.Loot.Length, killed.Length);
        Assert.Equal(Client.Message(kind.Loot.Length, kind.Loot[0].Type, kind.Loot[0].Count), killed[25..34]);
        Assert.Null(client.Get(SendMessageType.SpawnMob, null, 10));
        // No respawn within 10 frames, but after kind.RespawnTime of game time a mob of the same
        // resource spawns.
        Client.Pass(kind.RespawnTime);
        Assert.Equal(mob.Resource, BitConverter.ToInt32(client.Get(SendMessageType.SpawnMob), 5));
    }

    [Fact]
    public void KillRaisesRatingThenRespawnAndHeal()
    {
        using var attacker = new Client();
        using var victim = new Client();
        using var witness = new Client();
        attacker.Join();
        victim.Join();
        attacker.Send(ReceiveMessageType.PlayerDamage, victim.ID, 100, 0f, 0f, 0f, attacker.ID);
        Assert.Equal(0, BitConverter.ToInt32(victim.Get(SendMessageType.DamagePlayer, victim.ID), 5));
        // One kill shows as rating 1 in a later joiner's snapshot.
        Assert.Equal(1, new Snapshot(witness.Join()).Ratings[attacker.ID]);
        victim.Send(ReceiveMessageType.PlayerRespawn, victim.ID, 0f, 0f);
        var respawn = victim.Get(SendMessageType.PlayerRespawn, victim.ID);
        // The respawn answer is type, victim ID and two floats, the x one inside the world's
        // bounds.
        Assert.Equal(13, respawn.Length);
        Assert.InRange(BitConverter.ToSingle(respawn, 5), -World.Size / 2, World.Size / 2);
        victim.Send(ReceiveMessageType.PlayerHeal, victim.ID, 5);
        // Heal adds on top of skin 0's full health, which respawn restored.
        Assert.Equal(NetworkResources.SkinHealths[0] + 5,
            BitConverter.ToInt32(victim.Get(SendMessageType.PlayerHeal, victim.ID), 5));
    }

    [Fact]
    public void BuildUpToTheLimitAndDestroyingFreesOne()
    {
        using var builder = new Client();
        builder.Join();
        var campfire = NetworkResources.Buildings[2];
        var built = new List<int>();
        // Runs one request more than the building's limit, so the last must be refused.
        for (var i = 0; i <= NetworkResources.BuildingsMaxCounts[campfire.BuildingID]; i++)
        {
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 2, 1f, 2f, 90f, 0);
            var answer = builder.Get(SendMessageType.CreateBuilding, builder.ID, 20);
            // A refusal gives no answer within 20 frames and is recorded as 0; an accepted one
            // carries the building ID at byte 21.
            built.Add(answer == null ? 0 : BitConverter.ToInt32(answer, 21));
        }

        Assert.Equal(NetworkResources.BuildingsMaxCounts[campfire.BuildingID], built.Count(id => id > 0));
        Assert.Equal(0, built.Last());
        // Damage equal to the campfire's health destroys the first building and frees a slot for
        // the request below.
        builder.Send(ReceiveMessageType.BuildingDamage, builder.ID, built[0], campfire.Health, new byte[12]);
        var destroyed = builder.Get(SendMessageType.BuildingDamage, builder.ID);
        Assert.Equal(29 + 5 * campfire.Loot.Length, destroyed.Length);
        Assert.Equal(Client.Message(campfire.Loot.Length, campfire.Loot[0].Type), destroyed[25..30]);
        builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 2, 1f, 2f, 90f, 0);
        Assert.NotNull(builder.Get(SendMessageType.CreateBuilding, builder.ID));
    }

    [Fact]
    public void ClanIsCreatedJoinedLeftAndDestroyed()
    {
        using var owner = new Client();
        using var member = new Client();
        using var witness = new Client();
        owner.Join();
        member.Join();
        owner.Send(ReceiveMessageType.CreateClan, owner.ID, "Wolves");
        // The clan ID sits at byte 15: type 1, owner ID 4, name length 4 and "Wolves" 6.
        var clanID = BitConverter.ToInt32(member.Get(SendMessageType.CreateClan, owner.ID), 15);
        // A name whose prefix claims 100 bytes with 4 present draws no CreateClan.
        owner.Send(ReceiveMessageType.CreateClan, owner.ID, 100, new byte[4]);
        Assert.Null(member.Get(SendMessageType.CreateClan, owner.ID, 10));
        member.Send(ReceiveMessageType.JoinClan, member.ID, clanID);
        // The join request reaches the owner as type and member ID, 5 bytes, and not the member.
        Assert.Equal(5, owner.Get(SendMessageType.JoinClan, member.ID).Length);
        Assert.Null(member.Get(SendMessageType.JoinClan, member.ID, 10));
        owner.Send(ReceiveMessageType.AcceptClan, member.ID, clanID);
        // Acceptance reaches the member as type and two ints, 9 bytes.
        Assert.Equal(9, member.Get(SendMessageType.AcceptClan, member.ID).Length);
        var clan = new Snapshot(witness.Join()).Clans.Single(c => c.ID == clanID);
        // Members lists only the accepted member; the owner is kept apart from it.
        Assert.Equal(("Wolves", owner.ID, member.ID), (clan.Name, clan.Owner, clan.Members.Single()));
        member.Send(ReceiveMessageType.LeaveClan, member.ID);
        Assert.NotNull(owner.Get(SendMessageType.LeaveClan, member.ID));
        member.Send(ReceiveMessageType.DestroyClan, clanID);
        // The member's request to destroy draws nothing; the owner's below does.
        Assert.Null(witness.Get(SendMessageType.DestroyClan, clanID, 10));
        owner.Send(ReceiveMessageType.DestroyClan, clanID);
        Assert.NotNull(witness.Get(SendMessageType.DestroyClan, clanID));
        owner.Send(ReceiveMessageType.LeaveClan, owner.ID);
        Assert.NotNull(witness.Get(SendMessageType.LeaveClan, owner.ID));
    }

    [Fact]
    public void AbilitiesAreRelayedAndKept()
    {
        using var player = new Client();
        using var witness = new Client();
        player.Join();
        // DataSize bytes counting up from 1, so each position is distinct.
        var abilities = Enumerable.Range(1, CharacterAbilities.DataSize).Select(i => (byte)i).ToArray();
        var sent = player.Send(ReceiveMessageType.ChangeAbilitys, player.ID, abilities);
        Assert.Equal(sent[1..], player.Get(SendMessageType.ChangeAbilitys, player.ID)[1..]);
        Assert.Equal(abilities, new Snapshot(witness.Join()).Abilities[player.ID]);
    }

    [Fact]
    public void PingIsAnswered()
    {
        using var client = new Client();
        client.Send(ReceiveMessageType.GetPing);
        Assert.Equal(Client.Message(SendMessageType.GetPing), client.Get(SendMessageType.GetPing));
    }

    [Fact]
    public void ServerCallsReachEveryPlayer()
    {
        using var first = new Client();
        using var second = new Client();
        first.Join();
        second.Join();
        Server.SendMobRPC(7, 2, new byte[] { 1, 2, 3, 4 }, 3);
        Server.SendStatueChangeTarget(8, first.ID);
        Server.SendDestroyStatue(9);
        foreach (var client in new[] { first, second })
        {
            // Only 3 of the four data bytes are sent, the count given as SendMobRPC's last
            // argument, which also precedes the data.
            Assert.Equal(Client.Message(SendMessageType.MobRPC, 7, 2, 3, new byte[] { 1, 2, 3 }),
                client.Get(SendMessageType.MobRPC, 7));
            Assert.Equal(Client.Message(SendMessageType.StatueChangeTarget, 8, first.ID),
                client.Get(SendMessageType.StatueChangeTarget, 8));
            Assert.Equal(Client.Message(SendMessageType.DestroyStatue, 9), client.Get(SendMessageType.DestroyStatue, 9));
        }
    }
}
}
