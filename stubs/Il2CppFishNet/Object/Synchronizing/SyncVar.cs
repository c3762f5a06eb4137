// Stand-in for Il2CppFishNet.Object.Synchronizing (SyncVar, SyncList): values that would be replicated; SyncList is a plain list and nothing is replicated.
namespace Il2CppFishNet.Object.Synchronizing
{
    public class SyncVar<T> : Il2CppSystem.Object
    {
        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
        }
    }

    public class SyncList<T> : Il2CppSystem.Collections.Generic.List<T>
    {
    }
}
