/*
 * Keeps live world objects keyed by ID. Init spawns every environment and mob prefab three times,
 * then each statue once, all through Server, and RandomPoint picks a point in the Size-wide square
 * centred on the origin.
 */
using System.Collections.Generic;
using Room.World_.Mobs_;
using UnityEngine;

namespace Room.World_
{
public static class World
{
    public const float Size = 200;
    public static Dictionary<int, Environment_.Environment> Environment = new Dictionary<int, Environment_.Environment>();
    public static Dictionary<int, Mob> Mobs = new Dictionary<int, Mob>();
    public static Dictionary<int, Statue> Statues = new Dictionary<int, Statue>();

    /// <summary>
    /// With 6 environment objects, 6 mobs and 2 statues: 4 + 168 + 168 + 32 = 372 bytes.
    /// </summary>
    public static int BufferSize => 4 + 28 * Environment.Count + 28 * Mobs.Count + 16 * Statues.Count;

    public static void Init()
    {
        for (var i = 0; i < 3; i++)
        {
            foreach (var environment in NetworkResources.Environment)
            {
                Server.SpawnEnvironment(environment);
            }

            foreach (var mob in NetworkResources.Mobs)
            {
                Server.SpawnMob(mob);
            }
        }

        foreach (var statue in NetworkResources.Statues)
        {
            Server.SpawnStatue(statue);
        }
    }

    public static Vector2 RandomPoint()
    {
        return new Vector2(Random.Range(-Size / 2, Size / 2), Random.Range(-Size / 2, Size / 2));
    }
}
}
