// Stand-in for Il2CppScheduleOne.StationFramework.IngredientModule: the module holding the loose pieces of an ingredient item.
namespace Il2CppScheduleOne.StationFramework;

public class IngredientModule : ItemModule
{
    public IngredientPiece[] Pieces = new IngredientPiece[0];
}
