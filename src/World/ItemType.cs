/*
 * Kinds of loot, each stored in one byte.
 */
namespace Room.World_
{
public enum ItemType : byte
{
    Wood,
    Stone,
    Meat,
    Leather
}
}
