// Stand-in for Il2CppScheduleOne.Building: starting a grid build (the ghost of the item) and the per-frame placement with its rotation.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Building
{
    public class ActivateDuringBuild : UnityEngine.MonoBehaviour
    {
    }

    public class OverrideGhostMaterial : UnityEngine.MonoBehaviour
    {
    }

    public class BuildStart_Grid : UnityEngine.MonoBehaviour
    {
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
