// Stand-in for Il2CppScheduleOne.Building: BuildManager starting a build (its handler shows the ghost of the item), placing a
// built item on a grid (the placed one leaves the player's inventory; with none left the build stops and its ghost goes), and
// the per-frame placement with its rotation.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Building
{
    public class ActivateDuringBuild : UnityEngine.MonoBehaviour
    {
    }

    public class OverrideGhostMaterial : UnityEngine.MonoBehaviour
    {
    }

    public class BuildManager : Il2CppScheduleOne.DevUtilities.Singleton<BuildManager>
    {
        public UnityEngine.GameObject currentBuildHandler;

        // The player equipping a buildable: a build handler that shows the item's ghost where it would go.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBuilding(Il2CppScheduleOne.ItemFramework.ItemInstance item)
        {
            StopBuilding();
            currentBuildHandler = new UnityEngine.GameObject("BuildHandler");
            currentBuildHandler.AddComponent<BuildStart_Grid>().StartBuilding(item);
        }

        // The build ending: the build handler and the ghost it shows go.
        public void StopBuilding()
        {
            if (currentBuildHandler != null)
            {
                UnityEngine.Object.Destroy(currentBuildHandler);
            }
            currentBuildHandler = null;
        }

        // The player's build action: a copy of the definition's built item on the grid, initialized with one of the item, GUID and
        // property; one of it leaves the player's hotbar (the slot built from), and with none left building stops.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppScheduleOne.EntityFramework.GridItem CreateGridItem(Il2CppScheduleOne.ItemFramework.ItemInstance item,
            Il2CppScheduleOne.Tiles.Grid grid, UnityEngine.Vector2 originCoordinate, int rotation, string guid = "")
        {
            var built = item.Definition.Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>().BuiltItem;
            var gridItem = UnityEngine.Object.Instantiate(built.gameObject, grid.Container ?? grid.transform, false)
                .GetComponent<Il2CppScheduleOne.EntityFramework.GridItem>();
            gridItem.transform.localPosition = new UnityEngine.Vector3(originCoordinate.x * 0.5f, 0f, originCoordinate.y * 0.5f);
            gridItem.transform.localRotation = UnityEngine.Quaternion.Euler(0f, rotation, 0f);
            gridItem.gameObject.SetActive(true);
            gridItem.InitializeGridItem(item.GetCopy(1), grid, originCoordinate, rotation, string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid);
            var inventory = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance;
            foreach (var slot in inventory.hotbarSlots)
            {
                if (slot.ItemInstance?.ID == item.ID)
                {
                    slot.ChangeQuantity(-1);
                    break;
                }
            }
            if (inventory.GetAmountOfItem(item.ID) == 0)
            {
                StopBuilding();
            }
            return gridItem;
        }
    }

    public class BuildStart_Grid : UnityEngine.MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBuilding(Il2CppScheduleOne.ItemFramework.ItemInstance item)
        {
            var ghost = CreateGhostModel(item.Definition.Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>());
            ghost.transform.SetParent(transform, false);
            var update = gameObject.AddComponent<BuildUpdate_Grid>();
            update.ItemInstance = item;
            update.GhostModel = ghost.gameObject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Il2CppScheduleOne.EntityFramework.GridItem CreateGhostModel(Il2CppScheduleOne.ItemFramework.BuildableItemDefinition itemDefinition)
        {
            var built = itemDefinition?.BuiltItem;
            if (built == null)
            {
                return null;
            }
            var ghost = UnityEngine.Object.Instantiate(built.gameObject).GetComponent<Il2CppScheduleOne.EntityFramework.GridItem>();
            if (ghost != null)
            {
                ghost.isGhost = true;
            }
            return ghost;
        }
    }

    public class BuildUpdate_Grid : UnityEngine.MonoBehaviour
    {
        public Il2CppScheduleOne.ItemFramework.ItemInstance ItemInstance;

        public UnityEngine.GameObject GhostModel;

        public float _rotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            _rotation = 0f;
            ApplyRotation();
        }

        public void ApplyRotation()
        {
            if (GhostModel != null)
            {
                GhostModel.transform.rotation = UnityEngine.Quaternion.Euler(0f, _rotation, 0f);
            }
        }
    }
}
