// Stand-in for Il2CppFishNet.Managing.Object.ManagedObjects: a type of a namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppFishNet.Managing.Object
{
    public class ManagedObjects : Il2CppSystem.Object
    {
    }
}
