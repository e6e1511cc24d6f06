// Part of the stand-in for Unity's UNET transport, not Unity: one UDP socket and its connections.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
class NetworkHost
{
    public readonly Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    public readonly Dictionary<int, EndPoint> Connections = new Dictionary<int, EndPoint>();
    public int LastConnection;

    public NetworkHost(string ip, int port)
    {
        Socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
    }
}
}
