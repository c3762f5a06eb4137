// Stand-in for Il2CppScheduleOne.Management.ChemistryStationConfiguration: a chemistry station's configuration: the recipe a chemist cooks.
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class ChemistryStationConfiguration : EntityConfiguration
{
    public ChemistryStation station;
    public StationRecipeField Recipe;

    public ChemistryStationConfiguration()
    {
        Recipe = new StationRecipeField(this);
    }

    public ChemistryStationConfiguration(ChemistryStation station) : this()
    {
        this.station = station;
    }

    public override void Reset()
    {
        Recipe.SetRecipe(null, false);
        base.Reset();
    }
}
