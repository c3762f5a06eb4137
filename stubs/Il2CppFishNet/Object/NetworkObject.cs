// Stand-in for Il2CppFishNet.Object (NetworkObject, NetworkBehaviour): networked identity of a GameObject; spawning marks it, nothing is sent.
namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        private static int _nextId;

        public NetworkObject()
        {
        }

        public NetworkObject(IntPtr pointer) : base(pointer)
        {
        }

        public int ObjectId { get; private set; } = -1;

        public bool IsSpawned { get; private set; }

        public Connection.NetworkConnection Owner { get; set; } = new();

        public int OwnerId => Owner?.ClientId ?? -1;

        public bool IsOwner => Owner != null && Owner.IsLocalClient;

        public bool IsServer => InstanceFinder.IsServer;

        public bool IsClient => InstanceFinder.IsClient;

        public bool IsHost => InstanceFinder.IsHost;

        public bool IsServerInitialized => IsSpawned && IsServer;

        public bool IsClientInitialized => IsSpawned && IsClient;

        public bool IsDeinitializing { get; private set; }

        public Managing.NetworkManager NetworkManager => InstanceFinder.NetworkManager;

        internal void MarkSpawned(Connection.NetworkConnection owner)
        {
            IsSpawned = true;
            ObjectId = System.Threading.Interlocked.Increment(ref _nextId);
            if (owner != null)
            {
                Owner = owner;
            }
            InstanceFinder.NetworkManager.ManagedObjects.Spawned[ObjectId] = this;
        }

        internal void MarkDespawned()
        {
            IsDeinitializing = true;
            IsSpawned = false;
            InstanceFinder.NetworkManager.ManagedObjects.Spawned.Remove(ObjectId);
        }

        public void Despawn() => InstanceFinder.ServerManager.Despawn(this);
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

        public int ObjectId => NetworkObject?.ObjectId ?? -1;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public Connection.NetworkConnection Owner => NetworkObject?.Owner ?? new Connection.NetworkConnection();

        public int OwnerId => Owner.ClientId;

        public bool IsOwner => NetworkObject != null ? NetworkObject.IsOwner : InstanceFinder.IsServer;

        public bool IsServer => InstanceFinder.IsServer;

        public bool IsClient => InstanceFinder.IsClient;

        public bool IsHost => InstanceFinder.IsHost;

        public bool IsServerInitialized => IsServer;

        public bool IsClientInitialized => IsClient;

        public bool IsOffline => InstanceFinder.IsOffline;

        public Managing.NetworkManager NetworkManager => InstanceFinder.NetworkManager;

        public Managing.Server.ServerManager ServerManager => InstanceFinder.ServerManager;

        public Managing.Client.ClientManager ClientManager => InstanceFinder.ClientManager;

        public virtual void OnStartServer()
        {
        }

        public void Spawn(UnityEngine.GameObject go) => ServerManager.Spawn(go, null);

        public void Spawn(UnityEngine.GameObject go, Connection.NetworkConnection ownerConnection) => ServerManager.Spawn(go, ownerConnection);

        public void Despawn(UnityEngine.GameObject go) => ServerManager.Despawn(go);
    }
}
