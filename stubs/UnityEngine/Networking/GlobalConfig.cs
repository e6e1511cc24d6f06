// Stand-in for Unity's UNET GlobalConfig, not Unity.
namespace UnityEngine.Networking
{
/// <summary>
/// Holds no settings in this stub, unlike Unity's GlobalConfig.
/// </summary>
public class GlobalConfig
{
}
}
