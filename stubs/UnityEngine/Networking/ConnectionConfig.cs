// Stand-in for Unity's UNET ConnectionConfig, not Unity: the stand-in transport keeps these and needs none of them.
namespace UnityEngine.Networking
{
public class ConnectionConfig
{
    public int FragmentSize;
    public int WebSocketReceiveBufferMaxSize;
    public int UdpSocketReceiveBufferMaxSize;
    public string SSLCertFilePath;
    public string SSLCAFilePath;
    public string SSLPrivateKeyFilePath;
    int channels;

    /// <summary>
    /// Ignores type in this stub, unlike Unity, which keeps each channel's QoS type.
    /// </summary>
    public int AddChannel(QosType type) => channels++;
}
}
