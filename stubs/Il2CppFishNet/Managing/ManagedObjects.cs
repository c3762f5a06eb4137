// Stand-in for Il2CppFishNet.Managing.Object.ManagedObjects: the objects a network manager tracks by id.
namespace Il2CppFishNet.Managing.Object
{
    public class ManagedObjects : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppFishNet.Object.NetworkObject> Spawned { get; } = new();
    }
}
