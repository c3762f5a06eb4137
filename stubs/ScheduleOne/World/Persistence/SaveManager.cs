// Stand-in for Il2CppScheduleOne.Persistence.SaveManager: the registered saveables and a save into a folder that raises its completion event.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public class ISaveable : Il2CppSystem.Object
    {
        public ISaveable(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase target) : base(target?.Pointer ?? IntPtr.Zero)
        {
            Target = target;
        }

        public Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase Target { get; }
    }

    public class SaveRequest : Il2CppSystem.Object
    {
        public ISaveable Saveable;
        public string ParentFolderPath;
    }

    public class SaveManager : PersistentSingleton<SaveManager>
    {
        public static bool SaveError { get; protected set; }

        public bool IsSaving { get; protected set; }

        public Il2CppSystem.Collections.Generic.List<ISaveable> Saveables = new();

        public Il2CppSystem.Collections.Generic.List<ISaveable> BaseSaveables = new();

        public Il2CppSystem.Collections.Generic.List<ISaveable> CompletedSaveables = new();

        public Il2CppSystem.Collections.Generic.List<SaveRequest> QueuedSaveRequests = new();

        public UnityEngine.Events.UnityEvent onSaveStart = new();

        public UnityEngine.Events.UnityEvent onSaveComplete = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterSaveable(ISaveable saveable)
        {
            if (saveable != null && !Saveables.Contains(saveable))
            {
                Saveables.Add(saveable);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath)
        {
            IsSaving = true;
            SaveError = false;
            onSaveStart?.Invoke();
            CompletedSaveables.Clear();
            try
            {
                if (!string.IsNullOrEmpty(saveFolderPath))
                {
                    System.IO.Directory.CreateDirectory(saveFolderPath);
                }
                foreach (var saveable in Saveables)
                {
                    QueuedSaveRequests.Add(new SaveRequest { Saveable = saveable, ParentFolderPath = saveFolderPath });
                }
                foreach (var request in QueuedSaveRequests)
                {
                    CompletedSaveables.Add(request.Saveable);
                }
                QueuedSaveRequests.Clear();
            }
            catch (System.IO.IOException)
            {
                SaveError = true;
            }
            catch (UnauthorizedAccessException)
            {
                SaveError = true;
            }
            IsSaving = false;
            onSaveComplete?.Invoke();
        }
    }
}
