// Stand-in for Il2CppFishNet.Managing.Transporting.TransportManager and Il2CppFishNet.Transporting.Channel: nothing is sent.
namespace Il2CppFishNet.Managing.Transporting
{
    public class TransportManager : Il2CppSystem.Object
    {
    }
}
