// The start: as a Unity scene would, puts a Server on a GameObject, then runs the stand-in engine's frames
// with the real time that passed since the last one, until it is stopped.
using System.Diagnostics;
using System.Threading;
using Room;
using UnityEngine;

new GameObject("Server").AddComponent<Server>();
var clock = Stopwatch.StartNew();
var last = clock.Elapsed.TotalSeconds;
while (true)
{
    Thread.Sleep(5);
    var now = clock.Elapsed.TotalSeconds;
    Engine.Step((float)(now - last));
    last = now;
}
