/*
 * Represents one connected player: the constructor takes the next ID from a counter shared by all
 * players, builds a GameObject named after the nickname with a Character and a Rigidbody2D, and
 * starts the character at its skin's health. Send routes bytes through Server.Send on the stored
 * host and connection, which ChangeConnection swaps on reconnect while clearing disconnected.
 */
using System;
using System.Collections.Generic;
using Room.World_;
using UnityEngine;

namespace Room
{
public class Player
{
    static int lastID;

    public int ID { get; }
    public int Host { get; private set; }
    public int Connection { get; private set; }
    public long AccountID { get; }
    public string Nickname { get; }
    public int SkinID { get; }
    public Character Character { get; }
    public int Rating;
    public Clan Clan;
    public bool disconnected;
    public bool HasConnection;
    public int MovesCount;
    public long AllPing;
    public DateTime lastMoveTime = DateTime.Now;
    public Dictionary<int, Building> Buildings = new Dictionary<int, Building>();
    public int[] BuildingsCounts = new int[NetworkResources.BuildingsMaxCounts.Length];
    /// <summary>
    /// Holds the static array itself, not a copy, so writing to it changes the limit for every
    /// player.
    /// </summary>
    public int[] BuildingsMaxCounts = NetworkResources.BuildingsMaxCounts;

    public Player(int connection, int host, long accountId, string nickname, int skinId)
    {
        ID = ++lastID;
        Connection = connection;
        Host = host;
        AccountID = accountId;
        Nickname = nickname;
        SkinID = skinId;
        var gameObject = new GameObject(nickname);
        Character = gameObject.AddComponent<Character>();
        // Must come before Init, which sets velocity through the Rigidbody getter.
        gameObject.AddComponent<Rigidbody2D>();
        // skinId indexes SkinHealths, so anything outside 0 to 2 throws.
        Character.Init(ID, NetworkResources.SkinHealths[skinId]);
    }

    public void Send(int channel, byte[] buffer, int count)
    {
        Server.Send(buffer, count, Host, Connection, channel);
    }

    public void ChangeConnection(int host, int connection)
    {
        Host = host;
        Connection = connection;
        disconnected = false;
    }
}
}
