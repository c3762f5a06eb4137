// Stand-in for Il2CppScheduleOne.ItemFramework.EQuality: the quality levels, lowest first.
namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality
    {
        Trash,
        Poor,
        Standard,
        Premium,
        High = Premium,
        Heavenly
    }
}
