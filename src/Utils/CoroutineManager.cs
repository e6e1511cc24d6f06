/*
 * Runs an Action after a delay by starting a coroutine on one lazily created CoroutineManager
 * object, which later calls reuse.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Room.Utils
{
public class CoroutineManager : MonoBehaviour
{
    static CoroutineManager instance;

    public static void InvokeMethod(Action method, float seconds)
    {
        // Uses Unity's null equality, so a destroyed instance is also replaced.
        if (instance == null)
            instance = new GameObject("CoroutineManager").AddComponent<CoroutineManager>();
        instance.StartCoroutine(InvokeAfter(method, seconds));
    }

    static IEnumerator InvokeAfter(Action method, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        method();
    }
}
}
