// Stand-in for Il2CppFishNet.Managing.Transporting.TransportManager: a type of a namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppFishNet.Managing.Transporting
{
    public class TransportManager : Il2CppSystem.Object
    {
    }
}
