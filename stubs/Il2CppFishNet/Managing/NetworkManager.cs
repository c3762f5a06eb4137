// Stand-in for Il2CppFishNet.Managing.NetworkManager: holds the server manager; started as server by default.
namespace Il2CppFishNet.Managing
{
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public NetworkManager()
        {
        }

        public NetworkManager(IntPtr pointer) : base(pointer)
        {
        }

        public Server.ServerManager ServerManager { get; set; } = new();

        public bool IsServer
        {
            get => ServerManager.Started;
            set => ServerManager.Started = value;
        }
    }
}
