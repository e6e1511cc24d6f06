/*
 * Holds Count (4) ability levels as ints and turns them into, or back from, a raw block of
 * DataSize (16) bytes, four per level, in the machine's own byte order.
 */
using System;

namespace Room
{
public class CharacterAbilities
{
    public const int Count = 4;
    public const int DataSize = Count * 4;
    public int[] Levels = new int[Count];

    public byte[] Serialize()
    {
        var data = new byte[DataSize];
        Buffer.BlockCopy(Levels, 0, data, 0, DataSize);
        return data;
    }

    public static CharacterAbilities Deserialize(byte[] buffer, int index)
    {
        var abilities = new CharacterAbilities();
        // Reads 16 bytes from index onward, so buffer must hold at least index + 16 bytes or
        // BlockCopy throws.
        Buffer.BlockCopy(buffer, index, abilities.Levels, 0, DataSize);
        return abilities;
    }
}
}
