// Stand-in for Il2CppScheduleOne.PlayerTasks.UseChemistryStationTask: the task that runs a recipe at a chemistry station with the removed
// ingredients; done, the station starts cooking them.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class UseChemistryStationTask : Task
{
    public ChemistryStation Station;
    public StationRecipe Recipe;
    public Il2CppSystem.Collections.Generic.List<StationItem> items = new Il2CppSystem.Collections.Generic.List<StationItem>();
    public ItemInstance[] RemovedIngredients = new ItemInstance[0];

    public UseChemistryStationTask()
    {
        TaskName = "Use chemistry station";
    }

    public UseChemistryStationTask(ChemistryStation station, StationRecipe recipe) : this()
    {
        Station = station;
        Recipe = recipe;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void Success()
    {
        if (Station != null && Recipe != null && Station.CurrentCookOperation == null && Recipe.DoIngredientsSatisfy(Station.GetIngredients()))
        {
            RemovedIngredients = Station.StartCook(Recipe);
        }
        base.Success();
    }
}
