// Stand-in for Unity's UNET HostTopology, not Unity.
namespace UnityEngine.Networking
{
public class HostTopology
{
    public ConnectionConfig DefaultConfig { get; }
    public int MaxDefaultConnections { get; }

    public HostTopology(ConnectionConfig config, int maxConnections)
    {
        DefaultConfig = config;
        MaxDefaultConnections = maxConnections;
    }
}
}
