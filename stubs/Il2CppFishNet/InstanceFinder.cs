// Stand-in for Il2CppFishNet.InstanceFinder: where the network manager is found; a single-player host is the server.
namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        private static Managing.NetworkManager _networkManager;

        public static Managing.NetworkManager NetworkManager
        {
            get
            {
                // With none set, this stub creates a lasting manager; FishNet's getter only finds
                // an existing one.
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

        public static bool IsServer => NetworkManager.IsServer;
    }
}
