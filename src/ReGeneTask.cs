using System;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.State;
using UnityEngine;

namespace BrateVo;

/// <summary>
/// Native Schedule One task shell.
///
/// Replaces the base-game task ingredients: opening composition, task
/// completion, UI activation, draggable setup, and equipment enable/disable.
/// </summary>
internal sealed partial class ReGeneTask : IDisposable {
    /// <summary>
    /// Station whose Use call is in progress. Opening sets it; Opened (the Use finalizer) clears
    /// it, and so does Capture once that station's panel state is recorded.
    /// </summary>
    private static BuildableItem? _opening;
    /// <summary>
    /// Control and cursor settings read just before the station's Use ran, so they are the player's
    /// settings from before the panel took over.
    /// </summary>
    private static Controls? _openingControls;
    /// <summary>
    /// The one task shell running now. The constructor refuses to start a second shell while this
    /// is set, and Dispose clears it only if it still points at that shell.
    /// </summary>
    private static ReGeneTask? _active;
    /// <summary>
    /// Keyed by the station's Unity instance ID. Each entry holds the panel state pushed during
    /// that station's Use and the controls read before it. An entry is removed when that exact
    /// state leaves the stack, or by ClearPanels.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, PanelState> Panels = new();

    /// <summary>
    /// Snapshot that Dispose restores: camera look, movement, equipping, cursor visibility and
    /// cursor lock mode.
    /// </summary>
    private sealed record Controls(bool Look, bool Move, bool Equip, bool Visible, CursorLockMode Cursor);
    private sealed record PanelState(BuildableItem Owner, State State, Controls Controls);

    /// <summary>
    /// Each call reads live values from the player singletons and Unity's Cursor, so it captures
    /// whatever holds at that moment.
    /// </summary>
    private static Controls Read() => new(
        PlayerSingleton<PlayerCamera>.Instance.CanLook,
        PlayerSingleton<PlayerMovement>.Instance.CanMove,
        InventoryExchange.Inventory.EquippingEnabled,
        Cursor.visible, Cursor.lockState);

    internal static void Opening(BuildableItem owner)
    {
        // Only packaging stations and stations accepted by ReGeneRegistration are tracked. Any
        // other owner leaves the pending values as they were.
        if ((owner.TryCast<PackagingStation>() == null && !ReGeneRegistration.IsStation(owner))) return;
        _opening = owner;
        _openingControls = Read();
    }
    /// <summary>
    /// This runs as a Harmony finalizer, so the pending values are dropped even when Use throws. A
    /// state pushed after Use returns is never captured.
    /// </summary>
    internal static void Opened() { _opening = null; _openingControls = null; }
    /// <summary>
    /// Called before every State push. Only a push made while a tracked Use is running is recorded.
    /// </summary>
    internal static void Capture(Il2CppScheduleOne.State.State state)
    {
        if (_opening == null || _openingControls == null) return;
        var owner = _opening; int id = (owner as UnityEngine.Object).GetInstanceID();
        // A second Use of the same station replaces the earlier entry under the same ID.
        Panels[id] = new(owner, state, _openingControls);
        // The native pointer identifies this exact state object, so the removal handler can tell
        // it apart from a newer state stored under the same ID.
        var pointer = (state as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).Pointer;
        // Removes the entry only if it still holds this state. For example, if a station is opened
        // twice, the first state's removal leaves the second entry in place.
        state.OnRemovedFromStack += (Il2CppSystem.Action)new System.Action(() => {
            if (Panels.TryGetValue(id, out var p) && (p.State as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).Pointer == pointer) Panels.Remove(id);
        });
        // Only _opening is cleared. Capture exits early without it, so any further push during the
        // same Use is ignored.
        _opening = null;
    }

    /// <summary>
    /// Comes from the captured panel entry, so these are the settings from before the station was
    /// opened, not those in force when the task starts.
    /// </summary>
    private readonly Controls _controls;
    private readonly BuildableItem _owner;
    /// <summary>
    /// Caller's callback for a task that stops on its own. It is suppressed while Dispose runs and
    /// detached by Complete.
    /// </summary>
    private readonly Action _onStop;
    /// <summary>
    /// Set at the start of Dispose so repeat calls return at once and the task's stop callback
    /// skips _onStop.
    /// </summary>
    private bool _disposing;

    internal Task? Task { get; private set; }
    internal readonly GameObject Root;
    /// <summary>
    /// True only while our task is active and is still the task manager's current task.
    /// </summary>
    internal bool Alive
        => Task is { TaskActive: true } && Owns(Singleton<TaskManager>.Instance.CurrentTask);

    /// <summary>
    /// The station must have been opened through Use so that its panel state is in Panels. All
    /// three checks throw before any state is changed.
    /// </summary>
    internal ReGeneTask(BuildableItem owner, Action closePanel, Action onStop){
        InventoryExchange.RequireReady();
        if (ReGeneRuntime.Saving || ReGeneRuntime.Busy || ReGeneRuntime.Faulted) throw new InvalidOperationException(ModText.T("MarryJane-O-Nator interactions are paused."));
        if (_active != null || Singleton<TaskManager>.Instance.IsTaskActive) throw new InvalidOperationException(ModText.T("Finish the current task first."));
        if (!Panels.TryGetValue((owner as UnityEngine.Object).GetInstanceID(), out var native)) throw new InvalidOperationException(ModText.T("Reopen the station to start its native interaction."));
        _owner=owner;_controls=native.Controls;_onStop=onStop;
        // Parented to the station in local space. Dispose deactivates and destroys it, so props
        // built under it go away with the task.
        Root=new GameObject("ReGene_Task");Root.transform.SetParent(owner.transform,false);
        // Set before the try block so that, if startup fails, Dispose finds this shell active and
        // clears it.
        _active=this;
        try
        {
            // Takes the station's own panel state off the stack before its panel is closed.
            native.State.RemoveFromDefaultParent();
            closePanel();
            owner.TryCast<MixingStation>()?.SetPlayerUser(Player.Local.NetworkObject);
            owner.TryCast<PackagingStation>()?.SetPlayerUser(Player.Local.NetworkObject);
            var camera=PlayerSingleton<PlayerCamera>.Instance;
            camera.SetCanLook(false);camera.FreeMouse(true);PlayerSingleton<PlayerMovement>.Instance.CanMove=false;
            InventoryExchange.Inventory.SetEquippingEnabled(false);
            // The callback checks _disposing, so the StopTask call made inside Dispose is not
            // reported as an outside stop.
            Task=new Task();Task.onTaskStop=new System.Action(()=>{ if(!_disposing) _onStop(); });
            var taskManager=Singleton<TaskManager>.Instance;
            // If the manager already reports our task as current, the task is not started a second
            // time.
            if(!Owns(taskManager.CurrentTask))taskManager.StartTask(Task);
            if(!Alive)throw new InvalidOperationException(ModText.T("Native MarryJane-O-Nator task did not start."));
        }
        catch{Dispose();throw;}
    }

    /// <summary>
    /// Compares native pointers, because two managed wrappers can refer to the same game object.
    /// Returns false when no task exists or the argument is null.
    /// </summary>
    internal bool Owns(Task? task) => Task != null && task?.Pointer == Task.Pointer;
    // Lets go of whatever the player is dragging in this task.
    internal void EndDrag()
    {
        if (Task?.draggable != null) Task.ForceEndClick(Task.draggable);
    }
    internal void Complete()
    {
        if (!Alive) throw new InvalidOperationException(ModText.T("The native task ended before completion."));
        // Detaches the stop callback first, so ending the task through Success cannot run _onStop.
        Task!.onTaskStop = null;
        Task.Success();
    }
    /// <summary>
    /// Moves the camera to the given pose and narrows the FOV to 45 degrees, each over 0.25
    /// seconds. Dispose undoes both unless another task has taken over.
    /// </summary>
    internal void Focus(Vector3 position, Quaternion rotation)
    {
        var c = PlayerSingleton<PlayerCamera>.Instance;
        c.OverrideTransform(position, rotation, .25f, false);c.OverrideFOV(45f,.25f);
    }
    /// <summary>
    /// Makes go draggable along the given plane. Its layer and drag tuning are copied from the
    /// chemistry station's beaker, so it handles like the base-game beaker.
    /// </summary>
    internal static Draggable Draggable(UnityEngine.GameObject go, Transform plane, Vector3 center, Vector3 size)
    {
        var template = (GeneticsItems.Get("chemistrystation").Cast<BuildableItemDefinition>().BuiltItem)
            .Cast<ChemistryStation>().BeakerPrefab.GetComponent<Beaker>().Draggable;
        go.layer = (template as UnityEngine.Component).gameObject.layer;
        // Reuses an existing Rigidbody or adds one. Gravity is off, and the high drag values damp
        // motion.
        var body = go.GetComponent<UnityEngine.Rigidbody>() ?? go.AddComponent<UnityEngine.Rigidbody>();
        body.useGravity=false;body.mass=.2f;body.drag=10f;body.angularDrag=10f;
        // The box collider's center and size are in the object's local space.
        var col = go.AddComponent<BoxCollider>();col.center=center;col.size=size;
        var d=go.AddComponent<Draggable>();
        // Assigns the body through the property's backing field so the draggable drives this
        // rigidbody.
        d._Rb_k__BackingField=body;
        d.DragForceMultiplier=template.DragForceMultiplier;d.TorqueMultiplier=template.TorqueMultiplier;
        d.NormalRBDrag=template.NormalRBDrag;d.HeldRBDrag=template.HeldRBDrag;
        // The origin is the object's position at the moment this method runs.
        d.Origin=go.transform.position;
        d.LocationRestrictionEnabled=false;d.DisableGravityWhenDragged=true;d.AutoCalculateOffset=true;
        d.DragForceOrigin=go.transform;d.CustomDragPlane=plane;
        d.DragProjectionMode=Il2CppScheduleOne.PlayerTasks.Draggable.EDragProjectionMode.Plane;d.RotationEnabled=false;
        d.FlattenZOffset=false;d.ClickableEnabled=true;
        return d;
    }

    internal static void ClearPanels() {
        // Iterates over a copy of the values, because removing a state can fire its
        // OnRemovedFromStack handler, which deletes from Panels during the loop.
        foreach(var p in Panels.Values.ToArray())try{
            p.State.RemoveFromDefaultParent();
        }catch(Exception ex){BrateVoMod.Log.Warning("MarryJane-O-Nator panel state cleanup: "+ex.Message);}
        // Clearing afterwards also drops entries whose removal threw, along with any pending open.
        Panels.Clear(); _opening = null; _openingControls = null;
    }
    public void Dispose()
    {
        if (_disposing) return;
        _disposing = true;
        // Read before any cleanup step, because the later steps end our task and would change what
        // CurrentTask reports.
        var current = Singleton<TaskManager>.Instance?.CurrentTask;
        // True when a different task is active. In that case camera, controls and cursor are left
        // alone so that task keeps them.
        bool otherTask = current is not null && current.TaskActive && !Owns(current);
        // Every step runs independently, so one failing step cannot leave the
        // player frozen with the task UI still active.
        RefineryRules.Recover((step, ex) => BrateVoMod.Log.Warning($"MarryJane-O-Nator task cleanup {step}: {ex.Message}"),
            ("drag", EndDrag),
            ("task", () => {
                var manager = Singleton<TaskManager>.Instance;
                if (Task?.TaskActive == true && manager != null && Owns(manager.CurrentTask)) Task!.StopTask();
            }),
            ("state", () => Task?.RemoveFromDefaultParent()),
            ("active UI", () => {
                // The UI element is keyed by task name. If another active task has the same name,
                // its element is kept.
                if (Task != null && (!otherTask || current!.TaskName != Task.TaskName))
                    PlayerSingleton<PlayerCamera>.Instance?.RemoveActiveUIElement(Task.TaskName);
            }),
            ("manager", () => {
                var manager = Singleton<TaskManager>.Instance;
                // Runs only if our task is still the manager's current task after StopTask.
                if (manager != null && Owns(manager.CurrentTask)) manager.EndTask();
            }),
            ("manager fallback", () => {
                // Fallback: marks the task inactive. If the manager still points at our task, it
                // clears the manager's current task directly and records the current time as the
                // end time.
                if (Task != null) Task._TaskActive_k__BackingField = false;
                var manager = Singleton<TaskManager>.Instance;
                if (manager != null && Owns(manager.CurrentTask)) {
                    manager._CurrentTask_k__BackingField = null!;
                    manager._TimeOnLastTaskEnd_k__BackingField = Time.time;
                }
            }),
            ("station", () => {
                // Releases a station only if the local player is still its user, so another user
                // is not cleared.
                if (_owner != null)
                {
                    var mixer = _owner.TryCast<MixingStation>();
                    if (mixer != null && mixer.PlayerUserObject == Player.Local?.NetworkObject)
                        mixer.SetPlayerUser(null!);
                }
                if (_owner != null)
                {
                    var packaging = _owner.TryCast<PackagingStation>();
                    if (packaging != null && packaging.PlayerUserObject == Player.Local?.NetworkObject)
                        packaging.SetPlayerUser(null!);
                }
            }),
            ("camera", () => { if (!otherTask) PlayerSingleton<PlayerCamera>.Instance?.StopTransformOverride(.25f, _controls.Look, true); }),
            ("FOV", () => { if (!otherTask) PlayerSingleton<PlayerCamera>.Instance?.StopFOVOverride(.25f); }),
            ("look", () => { if (!otherTask) PlayerSingleton<PlayerCamera>.Instance?.SetCanLook(_controls.Look); }),
            ("movement", () => { var m = PlayerSingleton<PlayerMovement>.Instance; if (!otherTask && m != null) m.CanMove = _controls.Move; }),
            ("inventory", () => { if (!otherTask) InventoryExchange.Inventory.SetEquippingEnabled(_controls.Equip); }),
            ("cursor", () => {
                if (otherTask) return;
                var camera = PlayerSingleton<PlayerCamera>.Instance;
                // Goes through the camera first, then sets the Cursor fields directly so
                // visibility and lock mode match the snapshot exactly.
                if (_controls.Cursor == CursorLockMode.Locked) camera?.LockMouse(true); else camera?.FreeMouse(true);
                Cursor.visible = _controls.Visible; Cursor.lockState = _controls.Cursor;
            }),
            ("cursor appearance", () => { if (!otherTask) Singleton<CursorManager>.Instance?.SetCursorAppearance(CursorManager.ECursorType.Default); }),
            ("props", () => { if (Root != null) {Root.SetActive(false); UnityEngine.Object.Destroy(Root);}}));
        // Leaves _active alone if a different shell has already replaced this one.
        if (_active == this) _active = null;
        // Cleared after all steps run, so Owns and Alive return false for this shell from here on.
        Task = null;
    }
}

/// <summary>
/// The prefix and finalizer bracket each MixingStation.Use, so any state push inside it is linked
/// to that station.
/// </summary>
[HarmonyPatch(typeof(MixingStation), "Use")]
static class ReGeneUseStatePatch {
    [HarmonyPrefix] static void Prefix(MixingStation __instance) => ReGeneTask.Opening(__instance);
    [HarmonyFinalizer] static void Finalizer() => ReGeneTask.Opened();
}
/// <summary>
/// Same bracketing for PackagingStation.Use.
/// </summary>
[HarmonyPatch(typeof(PackagingStation), "Use")]
static class ReGenePackagingStatePatch {
    [HarmonyPrefix] static void Prefix(PackagingStation __instance) => ReGeneTask.Opening(__instance);
    [HarmonyFinalizer] static void Finalizer() => ReGeneTask.Opened();
}
/// <summary>
/// Runs before every State push, so Capture can record the panel state that a station's Use
/// displays.
/// </summary>
[HarmonyPatch(typeof(State), "PushToDefaultParent")]
static class ReGeneCaptureStatePatch {
    [HarmonyPrefix] static void Prefix(State __instance) => ReGeneTask.Capture(__instance);
}
