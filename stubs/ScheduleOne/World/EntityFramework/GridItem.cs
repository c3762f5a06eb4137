// Stand-in for Il2CppScheduleOne.EntityFramework.GridItem: a buildable placed on a tile grid, with its footprint and rotation.
using Il2CppScheduleOne.Tiles;

namespace Il2CppScheduleOne.EntityFramework
{
    public class GridItem : BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> CoordinateFootprintTilePairs = new();

        public Grid OwnerGrid { get; set; }

        public Vector2Coordinate OriginCoordinate { get; set; }

        public int Rotation { get; set; }

        public UnityEngine.Transform BuildPoint;

        public Il2CppSystem.Collections.Generic.List<FootprintTile> GetFootprintTiles()
        {
            var tiles = new Il2CppSystem.Collections.Generic.List<FootprintTile>();
            foreach (var pair in CoordinateFootprintTilePairs)
            {
                tiles.Add(pair.footprintTile);
            }
            return tiles;
        }
    }

    public struct Vector2Coordinate
    {
        public int x;
        public int y;
    }
}
