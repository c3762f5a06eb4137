// Stand-in for Il2CppScheduleOne.Storage.StoredItem: the placed look of a stored item on a storage grid.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class StoredItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> _coordinateFootprintTilePairs = new();

        public Transform buildPoint;

        public StorableItemInstance item { get; private set; }

        public StorageGrid grid { get; private set; }

        public Vector2 originCoordinate { get; private set; }

        public float rotation { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeStoredItem(StorableItemInstance item, StorageGrid grid, Vector2 originCoordinate, float rotation)
        {
            this.item = item;
            this.grid = grid;
            this.originCoordinate = originCoordinate;
            this.rotation = rotation;
        }
    }
}
