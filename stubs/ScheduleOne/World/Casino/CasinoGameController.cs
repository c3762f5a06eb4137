// Stand-in for Il2CppScheduleOne.Casino.CasinoGameController: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Casino
{
    public class CasinoGameController : UnityEngine.MonoBehaviour
    {
    }
}
