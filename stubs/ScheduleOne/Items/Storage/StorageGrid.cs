// Stand-in for Il2CppScheduleOne.Storage.StorageGrid and StorageTile: a grid of storage tiles addressed by coordinate.
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class CoordinateStorageTilePair : Il2CppSystem.Object
    {
        public Vector2 coord;

        public StorageTile tile;
    }

    public class StorageGrid : MonoBehaviour
    {
        public static float gridSize = 0.25f;

        public Il2CppSystem.Collections.Generic.List<StorageTile> storageTiles = new();

        public Il2CppSystem.Collections.Generic.List<CoordinateStorageTilePair> coordinateStorageTilePairs = new();

        public void RegisterTile(StorageTile tile)
        {
            storageTiles.Add(tile);
            coordinateStorageTilePairs.Add(new CoordinateStorageTilePair { coord = new Vector2(tile.x, tile.y), tile = tile });
        }
    }

    public class StorageTile : MonoBehaviour
    {
        public int x;

        public int y;

        public StorageGrid ownerGrid;

        public void InitializeStorageTile(int _x, int _y, float _available_Offset, StorageGrid _ownerGrid)
        {
            x = _x;
            y = _y;
            ownerGrid = _ownerGrid;
        }
    }
}
