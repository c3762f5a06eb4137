// Stand-in for Il2CppScheduleOne.EntityFramework.GridItem: a buildable placed on a tile grid, with its footprint and rotation.
using Il2CppScheduleOne.Tiles;

namespace Il2CppScheduleOne.EntityFramework
{
    public class GridItem : BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> CoordinateFootprintTilePairs = new();
    }
}
