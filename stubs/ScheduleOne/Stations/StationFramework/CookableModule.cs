// Stand-in for Il2CppScheduleOne.StationFramework.CookableModule: the module that says what a station item cooks into in the lab oven.
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.StationFramework;

public class CookableModule : ItemModule
{
    public StorableItemDefinition Product;
    public GameObject ProductShardPrefab;
    public Color LiquidColor = Color.white;
    public Color SolidColor = Color.white;
}
