// Stand-ins for Unity's UNET enums, not Unity.
namespace UnityEngine.Networking
{
public enum QosType
{
    Reliable,
    ReliableFragmented,
    UnreliableFragmented
}

public enum NetworkEventType
{
    DataEvent,
    ConnectEvent,
    DisconnectEvent,
    Nothing
}

public enum NetworkError
{
    Ok = 0,
    WrongHost = 1,
    WrongConnection = 2
}
}
