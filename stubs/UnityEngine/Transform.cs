// Stand-in for Unity's Transform, not Unity.
namespace UnityEngine
{
public class Transform : Component
{
    public Vector3 position;
    public Vector3 eulerAngles;
    public Vector3 localScale = new Vector3(1, 1, 1);
}
}
