// Stand-in for S1API.Building.BuildEvents: events raised, by S1API's Harmony patches on the game, when a buildable or grid item is initialized.
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;

namespace S1API.Building
{
    public static class BuildEvents
    {
        public static event Action<BuildEventArgs> OnBuildableItemInitialized;
        public static event Action<BuildEventArgs> OnGridItemCreated;

        [HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.InitializeBuildableItem))]
        private static class BuildableItemInitialized
        {
            [HarmonyPostfix]
            private static void Postfix(BuildableItem __instance) =>
                OnBuildableItemInitialized?.Invoke(new BuildEventArgs(__instance.ItemInstance?.ID, __instance.gameObject));
        }

        [HarmonyPatch(typeof(GridItem), nameof(GridItem.InitializeGridItem))]
        private static class GridItemCreated
        {
            [HarmonyPostfix]
            private static void Postfix(GridItem __instance) =>
                OnGridItemCreated?.Invoke(new BuildEventArgs(__instance.ItemInstance?.ID, __instance.gameObject));
        }
    }
}
