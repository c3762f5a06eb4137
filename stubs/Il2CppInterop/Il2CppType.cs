// Stand-in for Il2CppInterop.Runtime.Il2CppType: maps a managed type to its Il2CppSystem.Type.
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));

        public static Il2CppSystem.Type Of<T>(bool throwOnFailure) => Il2CppSystem.Type.From(typeof(T));

        public static Il2CppSystem.Type From(System.Type type) => Il2CppSystem.Type.From(type);

        public static Il2CppSystem.Type From(System.Type type, bool throwOnFailure) => Il2CppSystem.Type.From(type);
    }
}
