// Stand-in for S1API.Internal.Utils.ReflectionUtils: finds the concrete subclasses of a type in the loaded assemblies.
using System.Reflection;

namespace S1API.Internal.Utils
{
    public static class ReflectionUtils
    {
        public static List<Type> GetDerivedClasses<T>()
        {
            var found = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                foreach (Type type in TypesOf(assembly))
                    if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(T).IsAssignableFrom(type)
                        && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                        found.Add(type);
            }
            return found;
        }

        public static void Safely(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                MelonLoader.MelonLogger.Error($"[S1API] {what} failed: {error}");
            }
        }

        private static Type[] TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                return error.Types.Where(t => t != null).ToArray();
            }
            catch (Exception)
            {
                return Type.EmptyTypes;
            }
        }
    }
}
