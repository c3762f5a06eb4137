// Stand-in for S1API.Lifecycle.GameLifecycle: the game's load, scene-change and save events; the host raises load and scene-change, S1API's patch on the game's save raises save start.
namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        public static event Action OnPreLoad;
        public static event Action OnLoadComplete;
        public static event Action OnPreSceneChange;
        public static event Action OnSaveStart;

        public static void RaisePreLoad()
        {
            S1API.Console.ConsoleHelper.RegisterAll();
            OnPreLoad?.Invoke();
        }

        public static void RaiseLoadComplete()
        {
            S1API.Console.ConsoleHelper.RegisterAll();
            S1API.Entities.NPC.CreateCustomNPCs();
            S1API.Internal.Patches.PhoneAppRegistry.CreateApps();
            OnLoadComplete?.Invoke();
        }

        [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.SaveManager), nameof(Il2CppScheduleOne.Persistence.SaveManager.Save), typeof(string))]
        private static class SaveStarted
        {
            [HarmonyLib.HarmonyPrefix]
            private static void Prefix() => OnSaveStart?.Invoke();
        }

        public static void RaisePreSceneChange()
        {
            OnPreSceneChange?.Invoke();
            S1API.Internal.Patches.PhoneAppRegistry.Clear();
            S1API.Quests.QuestManager.Clear();
            S1API.Entities.NPC.Clear();
        }
    }
}
