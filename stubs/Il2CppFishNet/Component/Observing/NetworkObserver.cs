// Stand-in for Il2CppFishNet.Component.Observing.NetworkObserver: which connections may see an object; everyone does here.
namespace Il2CppFishNet.Component.Observing
{
    public class NetworkObserver : UnityEngine.MonoBehaviour
    {
    }
}
