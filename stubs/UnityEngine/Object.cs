// Stand-in for Unity's UnityEngine.Object, not Unity: Instantiate, Destroy and Unity's "destroyed equals null".
namespace UnityEngine
{
public class Object
{
    public string name;
    internal bool destroyed;

    public static T Instantiate<T>(T original) where T : Object
    {
        var source = ((Component)(Object)original).gameObject;
        var copy = new GameObject(source.name);
        copy.transform.position = source.transform.position;
        copy.transform.eulerAngles = source.transform.eulerAngles;
        copy.transform.localScale = source.transform.localScale;
        copy.SetActive(source.activeSelf);
        Object result = null;
        foreach (var component in source.Components)
        {
            if (component is Transform)
                continue;
            var clone = (Component)component.MemberwiseClone();
            copy.Add(clone);
            if (ReferenceEquals(component, original))
                result = clone;
        }

        return (T)result;
    }

    public static void Destroy(Object obj)
    {
        // Destroying a component takes its whole GameObject here, and at once; Unity removes just
        // that component, after the current Update loop.
        var gameObject = obj as GameObject ?? ((Component)obj).gameObject;
        gameObject.destroyed = true;
        foreach (var component in gameObject.Components)
        {
            component.destroyed = true;
            Engine.Remove(component);
        }
    }

    public static bool operator ==(Object a, Object b) => IsGone(a) ? IsGone(b) : ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => base.Equals(other);

    public override int GetHashCode() => base.GetHashCode();

    static bool IsGone(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;
}
}
