// Stand-in for Il2CppFishNet.Managing.Client.ClientManager: a type of a namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppFishNet.Managing.Client
{
    public class ClientManager : Il2CppSystem.Object
    {
    }
}
