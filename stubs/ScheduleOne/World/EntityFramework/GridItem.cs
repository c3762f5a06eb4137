// Stand-in for Il2CppScheduleOne.EntityFramework.GridItem: a buildable placed on a tile grid, with its footprint, grid, origin and rotation.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;

namespace Il2CppScheduleOne.EntityFramework
{
    public class GridItem : BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> CoordinateFootprintTilePairs = new();

        public Grid OwnerGrid;

        public UnityEngine.Vector2 OriginCoordinate;

        public int Rotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeGridItem(ItemInstance instance, Grid grid, UnityEngine.Vector2 originCoordinate, int rotation, string GUID)
        {
            OwnerGrid = grid;
            OriginCoordinate = originCoordinate;
            Rotation = rotation;
            InitializeBuildableItem(instance, GUID, grid.ParentProperty.PropertyCode);
        }
    }
}
