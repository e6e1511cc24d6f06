// Stand-in for Unity's Component, not Unity.
namespace UnityEngine
{
public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
}
}
