// Stand-in for Unity's Coroutine, not Unity: a routine that Engine resumes once its wait is over.
using System.Collections;

namespace UnityEngine
{
public class Coroutine
{
    internal MonoBehaviour Owner;
    internal IEnumerator Routine;
    internal int ResumeFrame;
    internal float ResumeTime;
}
}
