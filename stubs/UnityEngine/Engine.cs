// Stand-in for the Unity engine's frame loop, not Unity: Step runs one frame of deltaTime seconds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
public static class Engine
{
    static readonly List<Component> components = new List<Component>();
    static readonly HashSet<Component> started = new HashSet<Component>();
    static readonly List<Coroutine> coroutines = new List<Coroutine>();
    static int frame;

    public static void Step(float deltaTime)
    {
        frame++;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        // Only Start and Update are called here; Awake, FixedUpdate, LateUpdate and OnDestroy
        // never run, unlike Unity.
        foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
        {
            if (!behaviour.destroyed && behaviour.gameObject.activeSelf && started.Add(behaviour))
                Call(behaviour, "Start");
            if (!behaviour.destroyed && behaviour.gameObject.activeSelf)
                Call(behaviour, "Update");
        }

        foreach (var coroutine in coroutines.ToArray())
        {
            if (coroutines.Contains(coroutine) && frame >= coroutine.ResumeFrame && Time.time >= coroutine.ResumeTime)
                Resume(coroutine);
        }

        // Moves each active body by velocity times this frame's deltaTime, with no fixed timestep,
        // gravity, drag or collisions, unlike Unity's 2D physics.
        foreach (var body in components.OfType<Rigidbody2D>().Where(body => body.gameObject.activeSelf))
        {
            var position = body.transform.position;
            position.x += body.velocity.x * deltaTime;
            position.y += body.velocity.y * deltaTime;
            body.transform.position = position;
        }
    }

    internal static void Add(Component component) => components.Add(component);

    internal static void Remove(Component component)
    {
        components.Remove(component);
        coroutines.RemoveAll(coroutine => coroutine.Owner == component);
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var coroutine = new Coroutine { Owner = owner, Routine = routine };
        coroutines.Add(coroutine);
        Resume(coroutine);
        return coroutine;
    }

    internal static void StopCoroutine(Coroutine coroutine) => coroutines.Remove(coroutine);

    static void Resume(Coroutine coroutine)
    {
        try
        {
            if (coroutine.Routine.MoveNext())
            {
                coroutine.ResumeFrame = frame + 1;
                coroutine.ResumeTime = coroutine.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0;
                return;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        coroutines.Remove(coroutine);
    }

    static void Call(MonoBehaviour behaviour, string name)
    {
        var method = behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        try
        {
            method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogError(e.InnerException);
        }
    }
}
}
