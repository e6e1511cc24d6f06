// Stand-in for Unity's MonoBehaviour, not Unity: Engine calls its Start and Update and runs its coroutines.
using System.Collections;

namespace UnityEngine
{
public class MonoBehaviour : Component
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    public void StopCoroutine(Coroutine coroutine) => Engine.StopCoroutine(coroutine);
}
}
