/*
 * Lets a mob target anything with an ID, current health and a Transform, as Character provides.
 */
using UnityEngine;

namespace Room
{
public interface IHealth
{
    int ID { get; }
    int Health { get; }
    Transform Transform { get; }
}
}
