// Stand-in for Unity's UNET NetworkTransport over plain UDP, not Unity. Datagram rules:
// the first datagram from a new address connects it (its data is dropped), an empty one disconnects it,
// any other is one message. Send sends one datagram; the channel changes nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
public static class NetworkTransport
{
    static readonly List<NetworkHost> hosts = new List<NetworkHost>();
    static readonly byte[] datagram = new byte[65535];

    /// <summary>
    /// Ignores config here; Unity's Init sets up the transport and must precede AddHost.
    /// </summary>
    public static void Init(GlobalConfig config)
    {
    }

    /// <summary>
    /// The topology is ignored, so no connection limit or channel quality of service applies,
    /// unlike Unity.
    /// </summary>
    public static int AddHost(HostTopology topology, int port, string ip)
    {
        hosts.Add(new NetworkHost(ip, port));
        return hosts.Count - 1;
    }

    /// <summary>
    /// Opens plain UDP like AddHost; Unity's version serves WebSocket clients.
    /// </summary>
    public static int AddWebsocketHost(HostTopology topology, int port, string ip) => AddHost(topology, port, ip);

    public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer,
        int bufferSize, out int receivedSize, out byte error)
    {
        connectionId = channelId = receivedSize = error = 0;
        for (hostId = 0; hostId < hosts.Count; hostId++)
        {
            var host = hosts[hostId];
            if (!host.Socket.Poll(0, SelectMode.SelectRead))
                continue;
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            var size = host.Socket.ReceiveFrom(datagram, ref from);
            connectionId = host.Connections.FirstOrDefault(connection => connection.Value.Equals(from)).Key;
            if (connectionId == 0)
            {
                connectionId = ++host.LastConnection;
                host.Connections[connectionId] = from;
                return NetworkEventType.ConnectEvent;
            }

            if (size == 0)
            {
                host.Connections.Remove(connectionId);
                return NetworkEventType.DisconnectEvent;
            }

            receivedSize = Math.Min(size, bufferSize);
            Array.Copy(datagram, buffer, receivedSize);
            return NetworkEventType.DataEvent;
        }

        return NetworkEventType.Nothing;
    }

    public static void Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
    {
        error = (byte)NetworkError.WrongConnection;
        if (!hosts[hostId].Connections.TryGetValue(connectionId, out var address))
            return;
        hosts[hostId].Socket.SendTo(buffer, 0, size, SocketFlags.None, address);
        error = (byte)NetworkError.Ok;
    }
}
}
