// Stand-in for S1API.Lifecycle.GameLifecycle: the game's load, scene-change and save events; the host raises load and scene-change, the game's save raises save start.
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
            Il2CppScheduleOne.DevUtilities.PersistentSingleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance?.onSaveStart.AddListener(new Action(RaiseSaveStart));
            OnLoadComplete?.Invoke();
        }

        private static void RaiseSaveStart() => OnSaveStart?.Invoke();

        public static void RaisePreSceneChange()
        {
            OnPreSceneChange?.Invoke();
            S1API.Internal.Patches.PhoneAppRegistry.Clear();
            S1API.Quests.QuestManager.Clear();
            S1API.Entities.NPC.Clear();
        }
    }
}
