/*
 * A creature that does nothing until hit, then hunts whoever hit it last. Update clears the target
 * once it has no health or is gone or inactive, otherwise steers the Rigidbody2D toward it at
 * Speed until within Reach, then halts and, no more than once per AttackInterval seconds of game
 * time, sends its attack animation and damage with knockback through Server. OnDead asks Server to
 * spawn a new mob from the prefab at index ResourceID.
 */
using System;
using UnityEngine;

namespace Room.World_.Mobs_
{
public class Mob : MonoBehaviour
{
    static int lastID;

    public int ID { get; private set; }
    public int ResourceID;
    public int Health;
    public Loot[] Loot;
    public float RespawnTime;
    public float Speed = 3;
    public float Reach = 1.5f;
    public float AttackInterval = 1;
    public int AttackAnimation;
    public int Damage;
    public float Knockback = 5;
    public Transform Transform => transform;
    public Rigidbody2D Rigidbody => GetComponent<Rigidbody2D>();
    IHealth target;
    /// <summary>
    /// float.MinValue lets the first attack in reach fire at once.
    /// </summary>
    float lastAttackTime = float.MinValue;

    public void Init(Action<Mob> spawned)
    {
        ID = ++lastID;
        Transform.position = World.RandomPoint();
        spawned(this);
    }

    public void AddKnockback(Vector2 from, float force)
    {
        Transform.position = (Vector2)Transform.position + ((Vector2)Transform.position - from).normalized * force;
    }

    public void OnHit(IHealth attacker)
    {
        // A null attacker keeps the current target.
        if (attacker != null)
            target = attacker;
    }

    public void OnDead(IHealth killer)
    {
        Server.SpawnMob(NetworkResources.Mobs[ResourceID]);
    }

    void Update()
    {
        if (target == null)
            return;
        if (target.Health <= 0 || target.Transform == null || !target.Transform.gameObject.activeSelf)
        {
            target = null;
            Rigidbody.velocity = Vector2.zero;
            return;
        }

        var toTarget = (Vector2)target.Transform.position - (Vector2)Transform.position;
        if (toTarget.magnitude > Reach)
        {
            Rigidbody.velocity = toTarget.normalized * Speed;
            return;
        }

        Rigidbody.velocity = Vector2.zero;
        if (Time.time < lastAttackTime + AttackInterval)
            return;

        lastAttackTime = Time.time;
        Server.SendMobAnimation(ID, AttackAnimation);
        Server.SendPlayerDamage(target.ID, Damage, Transform.position, Knockback);
    }
}
}
