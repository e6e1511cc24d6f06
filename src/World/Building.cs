/*
 * A placed building: Init takes the next ID from a counter shared by all buildings, then sets its
 * position and its rotation about the z axis in degrees.
 */
using UnityEngine;

namespace Room.World_
{
public class Building : MonoBehaviour
{
    static int lastID;

    public int ID { get; private set; }
    public int ResourceID;
    public int BuildingID;
    public int Health;
    public Loot[] Loot;
    public Transform Transform => transform;

    public void Init(Vector2 position, float rotation)
    {
        ID = ++lastID;
        Transform.position = position;
        Transform.eulerAngles = new Vector3(0, 0, rotation);
    }
}
}
