// Stand-in for Il2CppFishNet.InstanceFinder: where the network managers are found; a single-player host is server and client at once.
namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        private static Managing.NetworkManager _networkManager;

        public static Managing.NetworkManager NetworkManager
        {
            get
            {
                if (!_networkManager)
                {
                    var go = new UnityEngine.GameObject("NetworkManager");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _networkManager = go.AddComponent<Managing.NetworkManager>();
                }
                return _networkManager;
            }
            set => _networkManager = value;
        }

        public static Managing.Server.ServerManager ServerManager => NetworkManager.ServerManager;

        public static Managing.Client.ClientManager ClientManager => NetworkManager.ClientManager;

        public static Managing.Transporting.TransportManager TransportManager => NetworkManager.TransportManager;

        public static bool IsServer => NetworkManager.IsServer;

        public static bool IsClient => NetworkManager.IsClient;

        public static bool IsHost => IsServer && IsClient;

        public static bool IsOffline => !IsServer && !IsClient;
    }
}
