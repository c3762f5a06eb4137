// Stand-in for Il2CppFishNet.Managing.Server.ServerManager: the connected clients and the spawned objects; spawning only marks them spawned.
namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager : Il2CppSystem.Object
    {
        public ServerManager()
        {
            var local = new Connection.NetworkConnection(0) { IsLocalClient = true };
            Clients.Add(0, local);
        }

        public bool Started { get; set; } = true;

        public Il2CppSystem.Collections.Generic.Dictionary<int, Connection.NetworkConnection> Clients { get; } = new();

        public System.Collections.Generic.List<Il2CppFishNet.Object.NetworkObject> Spawned { get; } = new();

        public void Spawn(Il2CppFishNet.Object.NetworkObject networkObject) => Spawn(networkObject, null);

        public void Spawn(Il2CppFishNet.Object.NetworkObject networkObject, Connection.NetworkConnection ownerConnection)
        {
            if (networkObject == null || networkObject.IsSpawned)
            {
                return;
            }
            networkObject.MarkSpawned(ownerConnection);
            Spawned.Add(networkObject);
        }

        public void Spawn(UnityEngine.GameObject go) => Spawn(go, null);

        public void Spawn(UnityEngine.GameObject go, Connection.NetworkConnection ownerConnection)
        {
            var networkObject = go.GetComponent<Il2CppFishNet.Object.NetworkObject>() ?? go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            Spawn(networkObject, ownerConnection);
        }

        public void Despawn(Il2CppFishNet.Object.NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                return;
            }
            networkObject.MarkDespawned();
            Spawned.Remove(networkObject);
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        public void Despawn(UnityEngine.GameObject go) => Despawn(go?.GetComponent<Il2CppFishNet.Object.NetworkObject>());
    }
}
