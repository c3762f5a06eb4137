// Stand-in for Il2CppInterop.Runtime.Runtime: low-level runtime access; only the class-pointer lookup the callers need.
namespace Il2CppInterop.Runtime.Runtime
{
    public static class Il2CppClassPointerStore
    {
        public static IntPtr GetNativeClassPointer(System.Type type) => Il2CppSystem.Type.From(type).Pointer;
    }
}
