// Stand-in for Il2CppScheduleOne.AvatarFramework.Avatar: a character's body model with its animation parameters.
namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : UnityEngine.MonoBehaviour
    {
        public Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation Animation = new();
    }
}
