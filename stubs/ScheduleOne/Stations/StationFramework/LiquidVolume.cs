// Stand-in for Il2CppLiquidVolumeFX.LiquidVolume (the liquid effect a station LiquidContainer renders through): level, alpha and its renderer.
using UnityEngine;

namespace Il2CppLiquidVolumeFX;

public class LiquidVolume : MonoBehaviour
{
    public float level;
    public float alpha = 1f;
    public float levelMultiplier = 1f;
    public MeshRenderer mr;

    public void UpdateMaterialProperties()
    {
    }
}
