// Stand-in for Il2CppScheduleOne.ScriptableObjects.PhoneCallData: a scripted phone call asset.
namespace Il2CppScheduleOne.ScriptableObjects
{
    public class PhoneCallData : UnityEngine.ScriptableObject
    {
    }
}
