// Stand-in for Il2CppFishNet.Transporting.Channel: the delivery channel of a network message.
namespace Il2CppFishNet.Transporting
{
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1,
    }
}
