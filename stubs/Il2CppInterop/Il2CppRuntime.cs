// Stand-in for Il2CppInterop.Runtime.Runtime: a namespace the mod imports; one empty type so the import resolves.
namespace Il2CppInterop.Runtime.Runtime
{
    public static class Il2CppClassPointerStore
    {
    }
}
