// Stand-in for Il2CppScheduleOne.ConstructableScripts.Constructable: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.ConstructableScripts
{
    public class Constructable : UnityEngine.MonoBehaviour
    {
    }
}
