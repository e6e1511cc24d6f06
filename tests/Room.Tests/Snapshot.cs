/*
 * Walks the message with one cursor that Int, Float and Skip move forward: players, then
 * environment objects, mobs, statues and clans, keeping ratings, abilities, object tuples, the
 * statue count and clans and skipping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Room.Tests
{
// Reads an Initialize or Reconnect message, field by field as Server writes it, and checks its length.
public class Snapshot
{
    public readonly Dictionary<int, int> Ratings = new Dictionary<int, int>();
    public readonly Dictionary<int, byte[]> Abilities = new Dictionary<int, byte[]>();
    public readonly List<(int ID, int Resource, float Scale, float X, float Y, float Rotation, int Health)> Environment;
    public readonly List<(int ID, int Resource, float Scale, float X, float Y, float Rotation, int Health)> Mobs;
    public readonly int Statues;
    public readonly List<(int ID, string Name, int Owner, int[] Members)> Clans = new List<(int, string, int, int[])>();
    readonly byte[] data;
    int index;

    public Snapshot(byte[] message)
    {
        data = message;
        var initialize = message[0] == (byte)SendMessageType.Initialize;
        // An Initialize also holds an int at byte 1, the joiner's ID that Client.Join reads, plus
        // 8 more bytes per player and once before the objects; a Reconnect has neither.
        index = initialize ? 5 : 1;
        for (var players = Int(); players > 0; players--)
        {
            var id = Int();
            Skip(initialize ? 8 : 0);
            // An int length, then that many name bytes and 8 more.
            Skip(Int() + 8);
            Ratings[id] = Int();
            Skip(12);
            Abilities[id] = data[index..(index + CharacterAbilities.DataSize)];
            Skip(CharacterAbilities.DataSize);
            Skip(24 * Int());
        }

        Skip(initialize ? 8 : 0);
        Environment = Objects();
        Mobs = Objects();
        Statues = Int();
        Skip(16 * Statues + 4);
        for (var clans = Int(); clans > 0; clans--)
        {
            var id = Int();
            var length = Int();
            var name = Encoding.UTF8.GetString(data, index, length);
            Skip(length);
            var owner = Int();
            Clans.Add((id, name, owner, Enumerable.Range(0, Int()).Select(_ => Int()).ToArray()));
        }

        // A misread field shifts the cursor, so ending anywhere but the message's end fails the
        // test.
        Assert.Equal(data.Length, index);
    }

    List<(int, int, float, float, float, float, int)> Objects()
    {
        return Enumerable.Range(0, Int()).Select(_ => (Int(), Int(), Float(), Float(), Float(), Float(), Int())).ToList();
    }

    void Skip(int bytes) => index += bytes;

    /// <summary>
    /// (index += 4) - 4 is the old index, so the read uses it while the cursor moves past the four
    /// bytes.
    /// </summary>
    int Int() => BitConverter.ToInt32(data, (index += 4) - 4);

    float Float() => BitConverter.ToSingle(data, (index += 4) - 4);
}
}
