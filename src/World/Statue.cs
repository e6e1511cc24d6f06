/*
 * Init numbers the statue from a shared counter, places it at World.RandomPoint, then passes it to
 * the callback.
 */
using System;
using UnityEngine;

namespace Room.World_
{
public class Statue : MonoBehaviour
{
    static int lastID;

    public int ID { get; private set; }
    public int ResourceID;
    public float RespawnTime;

    public void Init(Action<Statue> spawned)
    {
        ID = ++lastID;
        transform.position = World.RandomPoint();
        spawned(this);
    }
}
}
