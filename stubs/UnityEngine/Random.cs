// Stand-in for Unity's Random, not Unity.
namespace UnityEngine
{
public static class Random
{
    static readonly System.Random random = new System.Random();

    /// <summary>
    /// Never returns max in this stub, unlike Unity's float Range, which includes it.
    /// </summary>
    public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
}
}
