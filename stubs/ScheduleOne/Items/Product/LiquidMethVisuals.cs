// Stand-in for Il2CppScheduleOne.Product.LiquidMethVisuals: colors a liquid meth vessel (its liquid container and static liquid mesh) from the definition.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Product
{
    public class LiquidMethVisuals : MonoBehaviour
    {
        public MeshRenderer StaticLiquidMesh;

        public LiquidContainer LiquidContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(LiquidMethDefinition def)
        {
            if (def == null)
            {
                return;
            }
            if (LiquidContainer != null)
            {
                LiquidContainer.SetLiquidColor(def.LiquidVolumeColor, true, true);
            }
            if (StaticLiquidMesh != null && StaticLiquidMesh.material != null)
            {
                StaticLiquidMesh.material.color = def.StaticLiquidColor;
            }
        }
    }
}
