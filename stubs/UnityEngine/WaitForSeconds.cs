// Stand-in for Unity's WaitForSeconds, not Unity: a coroutine that yields it waits that much game time.
namespace UnityEngine
{
public class WaitForSeconds
{
    internal readonly float Seconds;

    public WaitForSeconds(float seconds)
    {
        Seconds = seconds;
    }
}
}
