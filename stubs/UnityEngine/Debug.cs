// Stand-in for Unity's Debug, not Unity: one line each to standard output and standard error.
using System;

namespace UnityEngine
{
public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);

    public static void LogError(object message) => Console.Error.WriteLine(message);
}
}
