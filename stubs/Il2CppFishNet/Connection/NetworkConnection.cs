// Stand-in for Il2CppFishNet.Connection.NetworkConnection: a client connection by id.
namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        public NetworkConnection()
        {
        }

        public NetworkConnection(int clientId)
        {
            ClientId = clientId;
        }

        public int ClientId { get; set; } = -1;

        public bool IsLocalClient { get; set; }

        public override string ToString() => $"Id [{ClientId}]";
    }
}
