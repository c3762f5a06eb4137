// Stand-in for Il2CppScheduleOne.AvatarFramework.Equipping: things an avatar holds; a weapon is one of them.
namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public class AvatarEquippable : UnityEngine.MonoBehaviour
    {
    }

    public class AvatarWeapon : AvatarEquippable
    {
    }
}
