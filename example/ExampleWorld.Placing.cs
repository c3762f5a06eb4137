// The plain world's parts for placing stations: the game's BuildManager, the barn's building grid, and the Mixing Station's
// clock and slot visuals that the stations built from it use.
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

public sealed partial class ExampleWorld
{
    private static void Placing(GameObject world, Property barn, MixingStation mixer)
    {
        world.AddComponent<BuildManager>();
        var grid = Child(barn, "Grid").AddComponent<Grid>();
        grid.ParentProperty = barn;
        grid.Container = Child(barn, "Container").transform;
        barn.Grids.Add(grid);
        mixer.Clock = Child(mixer, "Clock").AddComponent<DigitalAlarm>();
        mixer.Clock.ScreenText = Child(mixer.Clock, "Screen").AddComponent<Il2CppTMPro.TextMeshPro>();
        mixer.InputVisuals = Child(mixer, "Input visuals").AddComponent<StorageVisualizer>();
        mixer.InputVisuals.ItemContainer = mixer.InputVisuals.transform;
        mixer.OutputVisuals = Child(mixer, "Output visuals").AddComponent<StorageVisualizer>();
        mixer.OutputVisuals.ItemContainer = mixer.OutputVisuals.transform;
    }
}
