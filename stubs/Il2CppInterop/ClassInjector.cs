// Stand-in for Il2CppInterop.Runtime.Injection.ClassInjector: remembers the managed types registered with the runtime.
namespace Il2CppInterop.Runtime.Injection
{
    public class Il2CppInterfaceCollection : List<System.Type>
    {
        public Il2CppInterfaceCollection(IEnumerable<System.Type> types) : base(types)
        {
        }
    }

    public static class ClassInjector
    {
        private static readonly HashSet<System.Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        /// <summary>
        /// Only records the type; Il2CppInterop builds an IL2CPP class for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(System.Type type)
        {
            lock (Registered)
            {
                Registered.Add(type);
            }
        }
    }
}
