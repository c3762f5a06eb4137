// Stand-in for Il2CppFishNet.Managing.Server.ServerManager: whether the server is started and its connected clients; nothing is spawned.
namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager : Il2CppSystem.Object
    {
        public ServerManager()
        {
            var local = new Connection.NetworkConnection(0) { IsLocalClient = true };
            Clients.Add(0, local);
        }

        /// <summary>
        /// This is true from the start here, while FishNet reports false until the server has
        /// started.
        /// </summary>
        public bool Started { get; set; } = true;

        public Il2CppSystem.Collections.Generic.Dictionary<int, Connection.NetworkConnection> Clients { get; } = new();
    }
}
