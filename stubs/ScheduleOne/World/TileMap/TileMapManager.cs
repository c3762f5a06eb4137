// Stand-in for Il2CppScheduleOne.TileMap.TileMapManager: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.TileMap
{
    public class TileMapManager : UnityEngine.MonoBehaviour
    {
    }
}
