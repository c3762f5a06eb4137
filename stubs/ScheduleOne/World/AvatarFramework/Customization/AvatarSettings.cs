// Stand-in for Il2CppScheduleOne.AvatarFramework.Customization.AvatarSettings: an avatar's appearance asset (the mod only imports the namespace).
namespace Il2CppScheduleOne.AvatarFramework.Customization
{
    public class AvatarSettings : UnityEngine.ScriptableObject
    {
    }
}
