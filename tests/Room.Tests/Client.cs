using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Room.Tests
{
// A client by the README's datagram rules. It also runs the engine's frames for the one Server of the test run.
public class Client : IDisposable
{
    /// <summary>
    /// Join gives each client a new account number, from 1 up within the run.
    /// </summary>
    static long lastAccount;
    readonly UdpClient udp = new UdpClient("127.0.0.1", 8567);
    readonly List<byte[]> inbox = new List<byte[]>();
    public int ID;

    /// <summary>
    /// Builds the one Server of the run and steps the engine so it is set up before any client
    /// sends.
    /// </summary>
    static Client()
    {
        new GameObject("Server").AddComponent<Server>();
        Engine.Step(0);
        Engine.Step(30);
    }

    public Client()
    {
        // A one-byte datagram makes the server see a connection; ConnectGetsOnlineCount expects an
        // online count in reply.
        udp.Send(new byte[] { 117 }, 1);
    }

    public static byte[] Message(params object[] fields)
    {
        // Enums go as one byte, numbers by BitConverter in machine byte order, strings as a 4-byte
        // UTF-8 byte count then the bytes; anything else must be a byte[]. Example: (type, 5,
        // "ab") gives 1 + 4 + 4 + 2 = 11 bytes.
        return fields.SelectMany(field => field switch
        {
            Enum type => new[] { Convert.ToByte(type) },
            int value => BitConverter.GetBytes(value),
            long value => BitConverter.GetBytes(value),
            float value => BitConverter.GetBytes(value),
            string text => BitConverter.GetBytes(Encoding.UTF8.GetByteCount(text)).Concat(Encoding.UTF8.GetBytes(text)),
            _ => (byte[])field
        }).ToArray();
    }

    public byte[] Send(params object[] fields)
    {
        var message = Message(fields);
        udp.Send(message, message.Length);
        return message;
    }

    // The first message of that type (and ID at byte 1, where given) that comes within that many frames, else null.
    public byte[] Get(SendMessageType type, int? id = null, int frames = 100)
    {
        for (var i = 0; i < frames; i++)
        {
            // With an ID given, a queued message under 5 bytes makes ToInt32 throw.
            var message = inbox.Find(m => m[0] == (byte)type && (id == null || BitConverter.ToInt32(m, 1) == id));
            if (message != null)
            {
                inbox.Remove(message);
                return message;
            }

            // One 0.01 s frame per try, so the default 100 frames wait one second of game time.
            Engine.Step(0.01f);
            IPEndPoint from = null;
            while (udp.Available > 0)
            {
                inbox.Add(udp.Receive(ref from));
            }
        }

        return null;
    }

    public byte[] Join(string nickname = "tester")
    {
        Send(ReceiveMessageType.Join, ++lastAccount, nickname, 0);
        var initialize = Get(SendMessageType.Initialize);
        // The int at byte 1 of Initialize is this player's ID; no Initialize within 100 frames
        // makes this throw.
        ID = BitConverter.ToInt32(initialize, 1);
        return initialize;
    }

    // Game time passing after the messages sent so far are handled.
    public static void Pass(float seconds)
    {
        for (var i = 0; i < 5; i++)
        {
            Engine.Step(0.01f);
        }

        Engine.Step(seconds);
    }

    public void Dispose()
    {
        // An empty datagram tells the server this client has left.
        udp.Send(new byte[0], 0);
        udp.Dispose();
    }
}
}
