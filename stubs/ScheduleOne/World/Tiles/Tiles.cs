// Stand-in for Il2CppScheduleOne.Tiles: a property's building grid, grid coordinates, footprint tiles and the coordinate/tile pairs
// of a grid item's footprint.
namespace Il2CppScheduleOne.Tiles
{
    public class Coordinate : Il2CppSystem.Object
    {
        public int x;
        public int y;

        public Coordinate()
        {
        }

        public Coordinate(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public class CoordinateFootprintTilePair : Il2CppSystem.Object
    {
        public Coordinate coord;
        public FootprintTile footprintTile;
    }

    public class Grid : UnityEngine.MonoBehaviour
    {
        public Il2CppScheduleOne.Property.Property ParentProperty;

        public UnityEngine.Transform Container;
    }

    public class FootprintTile : UnityEngine.MonoBehaviour
    {
        public int X;
        public int Y;
    }
}
