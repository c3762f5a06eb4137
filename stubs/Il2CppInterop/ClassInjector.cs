// Stand-in for Il2CppInterop.Runtime.Injection.ClassInjector: remembers the managed types registered with the runtime.
namespace Il2CppInterop.Runtime.Injection
{
    public class RegisterTypeOptions
    {
    }

    public class Il2CppInterfaceCollection : List<System.Type>
    {
        public Il2CppInterfaceCollection(IEnumerable<System.Type> types) : base(types)
        {
        }

        public static implicit operator Il2CppInterfaceCollection(System.Type[] types) => new(types);
    }

    public static class ClassInjector
    {
        private static readonly HashSet<System.Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) where T : class => RegisterTypeInIl2Cpp(typeof(T));

        public static void RegisterTypeInIl2Cpp(System.Type type)
        {
            lock (Registered)
            {
                Registered.Add(type);
            }
        }

        public static void RegisterTypeInIl2Cpp(System.Type type, RegisterTypeOptions options) => RegisterTypeInIl2Cpp(type);

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp(System.Type type)
        {
            lock (Registered)
            {
                return Registered.Contains(type);
            }
        }
    }
}
