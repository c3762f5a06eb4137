// Stand-in for Il2CppFishNet.Managing.NetworkManager: holds the server, client and transport managers; started as server and client by default.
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

        public Client.ClientManager ClientManager { get; set; } = new();

        public Transporting.TransportManager TransportManager { get; set; } = new();

        public Object.ManagedObjects ManagedObjects { get; set; } = new();

        public bool IsServer
        {
            get => ServerManager.Started;
            set => ServerManager.Started = value;
        }

        public bool IsClient
        {
            get => ClientManager.Started;
            set => ClientManager.Started = value;
        }

        public bool IsHost => IsServer && IsClient;

        public bool IsOffline => !IsServer && !IsClient;
    }
}
