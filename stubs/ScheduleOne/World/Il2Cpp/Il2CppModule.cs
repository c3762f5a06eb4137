// Stand-in for Il2Cpp.Il2CppModule: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2Cpp
{
    public class Il2CppModule : Il2CppSystem.Object
    {
    }
}
