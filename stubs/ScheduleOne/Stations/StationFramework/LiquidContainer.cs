// Stand-in for Il2CppScheduleOne.StationFramework.LiquidContainer: the visible liquid inside a vessel: color and fill level.
using UnityEngine;

namespace Il2CppScheduleOne.StationFramework;

public class LiquidContainer : MonoBehaviour
{
    public Il2CppLiquidVolumeFX.LiquidVolume LiquidVolume;
    public float MaxLevel = 1f;
    public float CurrentLiquidLevel;
    public Color LiquidColor = Color.white;

    public void SetLiquidLevel(float level, bool debug = false, bool animate = true)
    {
        CurrentLiquidLevel = Mathf.Clamp01(level);
        if (LiquidVolume != null)
        {
            LiquidVolume.level = CurrentLiquidLevel * MaxLevel;
        }
    }

    public void SetLiquidColor(Color color, bool setVisualsDirty = true, bool updateLiquid = true)
    {
        LiquidColor = color;
    }
}
