// Stand-in for Il2CppSystem.Type: the runtime's view of a managed type.
namespace Il2CppSystem
{
    public class Type : Object
    {
        public Type(System.Type managed)
        {
            Managed = managed;
        }

        public System.Type Managed { get; }

        public override string ToString() => Managed.ToString();
    }
}
