// Stand-in for Il2CppFishNet.Object (NetworkObject, NetworkBehaviour): networked identity of a GameObject; nothing is spawned or sent.
namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public NetworkObject()
        {
        }

        public NetworkObject(IntPtr pointer) : base(pointer)
        {
        }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkBehaviour()
        {
        }

        public NetworkBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        public NetworkObject NetworkObject => gameObject?.GetComponentInParent<NetworkObject>(true);

        public virtual void OnStartServer()
        {
        }
    }
}
