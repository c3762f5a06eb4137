// Stand-in for Il2CppScheduleOne.StationFramework.IngredientPiece: one loose piece of an ingredient in a station task.
namespace Il2CppScheduleOne.StationFramework;

public class IngredientPiece : UnityEngine.MonoBehaviour
{
}
