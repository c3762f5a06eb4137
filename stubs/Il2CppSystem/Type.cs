// Stand-in for Il2CppSystem.Type: the runtime's view of a managed type.
namespace Il2CppSystem
{
    public class Type : Object
    {
        private static readonly System.Collections.Generic.Dictionary<System.Type, Type> Known = new();

        public Type(System.Type managed)
        {
            Managed = managed;
        }

        public System.Type Managed { get; }

        public string Name => Managed.Name;

        public string FullName => Managed.FullName;

        public string Namespace => Managed.Namespace;

        public Type BaseType => Managed.BaseType == null ? null : From(Managed.BaseType);

        public bool IsAssignableFrom(Type other) => other != null && Managed.IsAssignableFrom(other.Managed);

        public static Type From(System.Type managed)
        {
            if (managed == null)
            {
                return null;
            }
            lock (Known)
            {
                if (!Known.TryGetValue(managed, out var type))
                {
                    type = new Type(managed);
                    Known[managed] = type;
                }
                return type;
            }
        }

        public static Type GetType(string typeName) => From(System.Type.GetType(typeName));

        public override string ToString() => Managed.ToString();

        public static implicit operator System.Type(Type type) => type?.Managed;
    }
}
