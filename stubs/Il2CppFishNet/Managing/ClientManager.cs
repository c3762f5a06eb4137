// Stand-in for Il2CppFishNet.Managing.Client.ClientManager: the local client's connection.
namespace Il2CppFishNet.Managing.Client
{
    public class ClientManager : Il2CppSystem.Object
    {
        public bool Started { get; set; } = true;

        public Connection.NetworkConnection Connection { get; set; } = new(0) { IsLocalClient = true };

        public Il2CppSystem.Collections.Generic.Dictionary<int, Connection.NetworkConnection> Clients { get; } = new();
    }
}
