/*
 * Builds, once when the class is first used, the prefab tables that spawning reads: each Prefab
 * call creates a named GameObject, adds the component and lets a setup delegate fill its fields,
 * leaving unset ones at their defaults. Each ResourceID equals the prefab's index in its array
 * (the fire statue and the wooden wall keep the default 0), which Mob.OnDead relies on to respawn
 * the same kind.
 */
using System;
using Room.World_.Mobs_;
using UnityEngine;

namespace Room.World_
{
public static class NetworkResources
{
    public static readonly Environment_.Environment[] Environment =
    {
        Prefab<Environment_.Environment>("Tree", tree =>
        {
            tree.ResourceID = 0;
            tree.Health = 100;
            tree.Loot = new[] { new Loot(ItemType.Wood, 10) };
        }),
        Prefab<Environment_.Environment>("Stone", stone =>
        {
            stone.ResourceID = 1;
            stone.Health = 150;
            stone.Loot = new[] { new Loot(ItemType.Stone, 8) };
        })
    };

    public static readonly Mob[] Mobs =
    {
        Prefab<Mob>("Wolf", wolf =>
        {
            wolf.ResourceID = 0;
            wolf.Health = 60;
            wolf.Damage = 10;
            wolf.RespawnTime = 10;
            wolf.Loot = new[] { new Loot(ItemType.Meat, 2), new Loot(ItemType.Leather, 1) };
        }),
        Prefab<Mob>("Bear", bear =>
        {
            bear.ResourceID = 1;
            bear.Health = 120;
            bear.Damage = 20;
            bear.RespawnTime = 20;
            bear.AttackAnimation = 1;
            bear.Loot = new[] { new Loot(ItemType.Meat, 5), new Loot(ItemType.Leather, 3) };
        })
    };

    public static readonly Statue[] Statues =
    {
        Prefab<Statue>("Statue of Fire", statue => statue.RespawnTime = 5),
        Prefab<Statue>("Statue of Ice", statue =>
        {
            statue.ResourceID = 1;
            statue.RespawnTime = 5;
        })
    };

    public static readonly Building[] Buildings =
    {
        Prefab<Building>("Wooden Wall", wall =>
        {
            wall.Health = 200;
            wall.Loot = new[] { new Loot(ItemType.Wood, 5) };
        }),
        Prefab<Building>("Stone Wall", wall =>
        {
            wall.ResourceID = 1;
            wall.Health = 400;
            wall.Loot = new[] { new Loot(ItemType.Stone, 5) };
        }),
        Prefab<Building>("Campfire", campfire =>
        {
            campfire.ResourceID = 2;
            campfire.BuildingID = 1;
            campfire.Health = 50;
            campfire.Loot = new[] { new Loot(ItemType.Wood, 2), new Loot(ItemType.Stone, 1) };
        })
    };

    /// <summary>
    /// Two entries, one per BuildingID value set above (0 and 1); Player sizes BuildingsCounts from
    /// this length.
    /// </summary>
    public static readonly int[] BuildingsMaxCounts = { 20, 2 };
    /// <summary>
    /// Indexed by skin ID in Player's constructor, so skins run 0 to 2.
    /// </summary>
    public static readonly int[] SkinHealths = { 100, 120, 150 };

    static T Prefab<T>(string name, Action<T> setUp) where T : MonoBehaviour, new()
    {
        var gameObject = new GameObject(name);
        var prefab = gameObject.AddComponent<T>();
        // Only mob prefabs get a Rigidbody2D, which Mob.Update writes.
        if (prefab is Mob)
            gameObject.AddComponent<Rigidbody2D>();
        setUp(prefab);
        return prefab;
    }
}
}
