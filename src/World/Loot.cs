/*
 * An immutable item type and amount, listed as a resource's drops.
 */
namespace Room.World_
{
public class Loot
{
    public ItemType Type { get; }
    public int Count { get; }

    public Loot(ItemType type, int count)
    {
        Type = type;
        Count = count;
    }
}
}
