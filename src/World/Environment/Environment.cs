/*
 * A tree or stone: Init takes the next shared ID, moves it to a random world point, then passes it
 * to the spawned callback.
 */
using System;
using UnityEngine;

namespace Room.World_.Environment_
{
public class Environment : MonoBehaviour
{
    static int lastID;

    public int ID { get; private set; }
    public int ResourceID;
    public int Health;
    public Loot[] Loot;
    public Transform Transform => transform;

    public void Init(Action<Environment> spawned)
    {
        ID = ++lastID;
        Transform.position = World.RandomPoint();
        spawned(this);
    }
}
}
