/*
 * Pairs each native game save with a SON transaction checkpoint. Configure records the loaded
 * folder; BeforeSave then binds to the native save-complete event and opens a checkpoint, which
 * Completed or Failed closes, both ignoring calls once it is closed. Tick fails an open checkpoint
 * when the native manager reports an error or disappears, stays idle for over two seconds without
 * completion, or runs past 300 seconds. All state is static, so one save at a time is tracked.
 */
namespace BrateVo;

internal static class SonPersistence
{
    /// <summary>
    /// Empty means no save is open; every handler returns early on it.
    /// </summary>
    private static System.Guid _checkpoint = System.Guid.Empty;
    private static string? _folder;
    private static Il2CppScheduleOne.Persistence.SaveManager? _manager;
    private static UnityEngine.Events.UnityEvent? _completeEvent;
    private static UnityEngine.Events.UnityAction? _completeListener;
    private static float _startedAt;
    /// <summary>
    /// Negative means the manager has not been seen idle since the checkpoint opened.
    /// </summary>
    private static float _stoppedAt = -1f;

    internal static void Configure(string folder)
    {
        DetachCompletion();
        _checkpoint = System.Guid.Empty;
        // Normalized without trailing separators so BeforeSave can compare folders as strings.
        _folder = System.IO.Path.GetFullPath(folder).TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        SonTransactions.ConfigurePersistence(
            System.IO.Path.Combine(_folder, "Modded", "SonShipping"), _folder.ToUpperInvariant());
    }

    internal static void BeforeSave(string folder)
    {
        // A second BeforeSave before the first checkpoint closes throws.
        if (_checkpoint != System.Guid.Empty)
            throw new System.InvalidOperationException(ModText.T("A SON save is already in progress."));
        if (!string.Equals(_folder, System.IO.Path.GetFullPath(folder).TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
            System.StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException(ModText.T(
                "SON must be saved with the currently loaded game folder."));
        // Binding comes before any state change, so a missing save manager throws with no
        // checkpoint open.
        BindCompletion();
        PseudoPackaging.BeforeSave();
        MethMixerNaming.Clear();
        _checkpoint = SonTransactions.BeforeSave();
        _startedAt = UnityEngine.Time.realtimeSinceStartup;
        _stoppedAt = -1f;
    }

    private static void BindCompletion()
    {
        var manager = Il2CppScheduleOne.DevUtilities.Singleton<
            Il2CppScheduleOne.Persistence.SaveManager>.Instance;
        if (manager == null || manager.onSaveComplete == null)
            throw new System.InvalidOperationException(
                ModText.T("The native save completion event is unavailable."));
        // Skips rebinding to the same manager and event, which would otherwise add a duplicate
        // listener each save.
        if (_manager == manager && _completeEvent == manager.onSaveComplete) return;
        DetachCompletion();
        _manager = manager;
        _completeEvent = manager.onSaveComplete;
        // Kept in a field so the same delegate instance can be removed later.
        _completeListener = (UnityEngine.Events.UnityAction)(System.Action)Completed;
        _completeEvent.AddListener(_completeListener);
    }

    private static void DetachCompletion()
    {
        if (_completeEvent != null && _completeListener != null)
            _completeEvent.RemoveListener(_completeListener);
        _manager = null;
        _completeEvent = null;
        _completeListener = null;
    }

    internal static void SaveInvocationFailed(System.Exception error)
    {
        if (_checkpoint == System.Guid.Empty) return;
        // While the native save is still running without error, the checkpoint stays open for
        // Completed or Tick; otherwise it fails now.
        if (_manager != null && _manager.IsSaving && !Il2CppScheduleOne.Persistence.SaveManager.SaveError)
            BrateVoMod.Log.Warning("A save hook raised " + error.GetType().Name +
                "; the native save is still running. SON is awaiting native completion: " + error.Message);
        else Failed();
    }

    internal static void Tick()
    {
        if (_checkpoint == System.Guid.Empty) return;
        var now = UnityEngine.Time.realtimeSinceStartup;
        if (_manager == null || Il2CppScheduleOne.Persistence.SaveManager.SaveError)
        {
            BrateVoMod.Log.Error(
                "SON save could not complete: the native save manager reported a write failure or became unavailable.");
            Failed();
            return;
        }
        // Saving resets the idle mark; e.g. first seen idle at 10.0s, a tick at 12.5s without
        // completion exceeds two seconds and fails.
        if (_manager.IsSaving) _stoppedAt = -1f;
        else if (_stoppedAt < 0f) _stoppedAt = now;
        // The 300-second cap counts from BeforeSave regardless of activity.
        if ((_stoppedAt >= 0f && now - _stoppedAt > 2f) || now - _startedAt > 300f)
        {
            BrateVoMod.Log.Error(
                "SON did not receive native save completion. The incomplete checkpoint is retained for recovery.");
            Failed();
        }
    }

    internal static void Completed()
    {
        if (_checkpoint == System.Guid.Empty) return;
        var checkpoint = _checkpoint;
        // Cleared before calling out, so a repeated call from the event or Tick does nothing.
        _checkpoint = System.Guid.Empty;
        try
        {
            SonTransactions.SaveCompleted(checkpoint, true);
            if (!SonTransactions.Faulted)
                BrateVoMod.Log.Msg("SON checkpoint completed after native save completion.");
        }
        catch (System.Exception error)
        {
            BrateVoMod.Log.Error("SON paired save could not complete: " + error);
        }
    }

    internal static void Failed()
    {
        if (_checkpoint == System.Guid.Empty) return;
        var checkpoint = _checkpoint;
        _checkpoint = System.Guid.Empty;
        try { SonTransactions.SaveCompleted(checkpoint, false); }
        catch (System.Exception error) { BrateVoMod.Log.Error("SON paired save failed: " + error); }
    }

    internal static void Clear()
    {
        // With the folder cleared, BeforeSave throws until Configure runs again.
        Failed();
        DetachCompletion();
        _folder = null;
    }
}
