// Stand-in for Il2CppSystem.Object: the root of the game's wrapped objects.
namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }
    }
}
