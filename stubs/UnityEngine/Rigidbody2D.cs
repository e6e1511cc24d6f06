// Stand-in for Unity's Rigidbody2D, not Unity: Engine moves its transform by velocity each frame.
namespace UnityEngine
{
public class Rigidbody2D : Component
{
    public Vector2 velocity;
}
}
