// Stand-in for Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation: remembers the animator flags set on an avatar.
namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : UnityEngine.MonoBehaviour
    {
        private readonly Dictionary<string, bool> _bools = new();

        public void SetBool(string id, bool value) => _bools[id] = value;
    }
}
