// Stand-in for Unity's GameObject, not Unity.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
public class GameObject : Object
{
    internal readonly List<Component> Components = new List<Component>();

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component, new()
    {
        // Unlike Unity, no Awake or OnEnable runs when the component is added.
        var component = new T();
        Add(component);
        return component;
    }

    internal void Add(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
        Engine.Add(component);
    }

    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public void SetActive(bool value) => activeSelf = value;
}
}
