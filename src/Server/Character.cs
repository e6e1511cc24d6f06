/*
 * Gives a player its in-world body: Init sets the ID and health, places it at a random world point
 * and stops it, so a Rigidbody2D must already be on the GameObject.
 */
using Room.World_;
using UnityEngine;

namespace Room
{
public class Character : MonoBehaviour, IHealth
{
    public int ID { get; private set; }
    public int Health { get; set; }
    public int ToolID;
    public CharacterAbilities Abilities = new CharacterAbilities();
    public Transform Transform => transform;
    /// <summary>
    /// Looks the component up on every access instead of caching it.
    /// </summary>
    public Rigidbody2D Rigidbody => GetComponent<Rigidbody2D>();

    public void Init(int id, int health)
    {
        ID = id;
        Health = health;
        Transform.position = World.RandomPoint();
        Rigidbody.velocity = Vector2.zero;
    }
}
}
