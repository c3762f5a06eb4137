// Stand-in for Il2CppFishNet.Component.Transforming.NetworkTransform: would replicate its Transform; here it only stores its settings.
namespace Il2CppFishNet.Component.Transforming
{
    public class NetworkTransform : Il2CppFishNet.Object.NetworkBehaviour
    {
    }
}
