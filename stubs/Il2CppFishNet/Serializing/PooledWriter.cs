// Stand-in for Il2CppFishNet.Serializing.PooledReader: a type of a namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppFishNet.Serializing
{
    public class PooledReader : Il2CppSystem.Object
    {
        public PooledReader(byte[] data)
        {
        }
    }
}
