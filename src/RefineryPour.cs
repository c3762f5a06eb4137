/*
 * Runs a hands-on pouring task at a refinery station. Start saves the player's look, move, equip
 * and cursor state, claims the station, builds a vessel and a funnel receiver under a task root,
 * and registers a native Task. Game hooks then feed drags, joints and pours back into these static
 * methods. They cap each transfer and write it into the batch's meth fraction first, then its
 * reagent fraction. Update switches to the reagent vessel when the meth fraction reaches 1 and
 * stops when the reagent one does. Stop undoes the changes in a fixed order and clears all shared
 * static state, so every hook is a no-op until the next Start.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
using Task = Il2CppScheduleOne.PlayerTasks.Task;
namespace BrateVo;

static partial class RefineryPour
{
    /// <summary>
    /// Snapshot of the player's input and cursor state, taken before the task disables them, so
    /// that Stop can put them back exactly.
    /// </summary>
    sealed record Controls(bool Look, bool Move, bool Equip, bool CursorVisible, CursorLockMode CursorLock);

    /// <summary>
    /// A non-null value marks a pour in progress; Active and IsFor read only this field.
    /// </summary>
    static RefineryRuntime? _runtime;
    /// <summary>
    /// The native task created in Start. OwnsTask compares it by native pointer, not by managed
    /// reference.
    /// </summary>
    static Task? _task;
    static GameObject? _root, _vessel, _receiver;
    static Transform? _dragPlane;
    static PourableModule? _pourable;
    static Fillable? _fillable, _sourceFillable;
    static RefineryFlaskView? _flask;
    static NativePourStream? _stream;
    static Renderer[] _flaskHidden = [];
    /// <summary>
    /// _scope is set only by BeginTransfer when the capped amount is positive, and Receive refuses
    /// everything while it is false. _stopping blocks re-entry into Stop. _captured says the
    /// control snapshot exists, so restores run only after one.
    /// </summary>
    static bool _reagent, _scope, _stopping, _look, _move, _equip, _cursorVisible, _captured;
    static CursorLockMode _cursorLock;
    /// <summary>
    /// Controls read just before a filter station's panel opened, so Start can restore the
    /// pre-panel state rather than whatever the panel set.
    /// </summary>
    static MixingStation? _panelStation;
    static Controls? _panelControls;
    /// <summary>
    /// _required is the vessel's capacity in litres, floored at 0.1 so fractions never divide by
    /// zero; _lastTransfer is the time of the last accepted Receive.
    /// </summary>
    static float _required, _lastTransfer;
    /// <summary>
    /// _fovOwned and _cameraReturned make ReturnCamera release each camera override at most once
    /// per pour.
    /// </summary>
    static bool _reportedActive, _fovOwned, _cameraReturned;
    /// <summary>
    /// Time when the 0.4 s camera blend from FocusFunnel ends; until then Update keeps the vessel
    /// unclickable.
    /// </summary>
    static float _viewReadyAt;
    static bool _viewReady;
    internal static bool Active => _runtime != null;
    internal static bool IsFor(RefineryRuntime runtime) => ReferenceEquals(_runtime, runtime);
    /// <summary>
    /// Reports a live transfer for 0.15 s after the last receipt in the matching phase. Example:
    /// receipt at t=10.00 gives true at 10.10 and false at 10.20.
    /// </summary>
    internal static bool Transferring(RefineryRuntime runtime, bool reagent = false) => IsFor(runtime) && _reagent == reagent && Time.time - _lastTransfer < .15f;
    /// <summary>
    /// A null task on either side maps to IntPtr.Zero before RefineryRules compares the two
    /// pointers.
    /// </summary>
    static bool OwnsTask(Task? current) => RefineryRules.SameNativeTask(_task?.Pointer ?? IntPtr.Zero, current?.Pointer ?? IntPtr.Zero);
    /// <summary>
    /// Looks for the task's own pointer in its default parent's state stack; returns false when
    /// there is no parent or stack.
    /// </summary>
    static bool InNativeStack(Task task)
    {
        var stack = task._defaultParent?.Stack; if (stack == null) return false;
        foreach (var state in stack) if (state != null && state.Pointer == task.Pointer) return true;
        return false;
    }

    static void ReturnCamera()
    {
        // Guard so the camera is handed back only once, whether from BeforeNativeStop or from
        // Stop.
        if (_cameraReturned) return;
        // The transform override is stopped only if controls were captured, restoring the saved
        // look flag along with it.
        if (_captured) PlayerSingleton<PlayerCamera>.Instance?.StopTransformOverride(0, _look);
        if (_fovOwned) PlayerSingleton<PlayerCamera>.Instance?.StopFOVOverride();
        _cameraReturned = true;
    }

    /// <summary>
    /// Returns the camera before a native stop, but only when the stopping task and the manager's
    /// current task are both this pour's. Errors are logged so the native stop still goes on.
    /// </summary>
    internal static void BeforeNativeStop(Task? task)
    {
        if (!Active || !OwnsTask(task) || !OwnsTask(TaskManager.Instance?.CurrentTask)) return;
        try { ReturnCamera(); }
        catch (Exception e) { BrateVoMod.Log.Warning("Refinery camera return: " + e.Message); }
    }

    /// <summary>
    /// When the native exit throws outside our own Stop, cleanup still runs. Stop(false) skips
    /// ending the native task again, and the batch is kept.
    /// </summary>
    internal static void NativeStopFailed(Task? task, Exception error)
    {
        if (_stopping || !Active || !OwnsTask(task)) return;
        BrateVoMod.Log.Warning("Refinery native task exit failed; releasing controls with inputs retained: " + error.Message);
        Stop(false);
    }
    /// <summary>
    /// Diagnostic run last in Stop. It warns if the task is still stacked or current, the local
    /// player still uses the station, the task name is still an active UI element, or the restored
    /// flags differ from the snapshot.
    /// </summary>
    static void CheckReleasedControls(bool otherTask)
    {
        // Skipped when another task took over, since that task now owns the controls.
        if (otherTask || _task == null) return;
        var camera = PlayerSingleton<PlayerCamera>.Instance; var movement = PlayerSingleton<PlayerMovement>.Instance;
        if (camera == null || movement == null) return;
        var state = InNativeStack(_task); var task = OwnsTask(TaskManager.Instance?.CurrentTask);
        var station = Player.Local != null && _runtime?.Station != null && _runtime.Station.PlayerUserObject == Player.Local.NetworkObject;
        var overlay = camera.ActiveUIElements?.Contains(_task.TaskName) == true;
        if (!state && !task && !station && !overlay && (!_captured || (camera.CanLook == _look && movement.CanMove == _move && InventoryExchange.Inventory.EquippingEnabled == _equip))) return;
        BrateVoMod.Log.Warning($"Refinery exit still has an interaction gate: state={state}, task={task}, station={station}, taskUI={overlay}, activeUI={camera.ActiveUIElementCount}, look={camera.CanLook}/{_look}, move={movement.CanMove}/{_move}, equip={InventoryExchange.Inventory.EquippingEnabled}/{_equip}; batch retained={_runtime?.Save.Batch != null}.");
    }

    /// <summary>
    /// Assumes the camera and movement singletons exist; callers read this only when a station is
    /// in use.
    /// </summary>
    static Controls ReadControls() => new(
        PlayerSingleton<PlayerCamera>.Instance.CanLook,
        PlayerSingleton<PlayerMovement>.Instance.CanMove,
        InventoryExchange.Inventory.EquippingEnabled,
        Cursor.visible, Cursor.lockState);

    internal static void BeforePanel(MixingStation station)
    {
        // Only filter stations matter, and not while a pour is running, so a live snapshot is
        // never overwritten.
        if (!NativeFiltration.IsFilter(station) || Active) return;
        _panelControls = ReadControls(); _panelStation = station;
    }
    internal static void Start(RefineryRuntime runtime)
    {
        // Preconditions: inventory ready, no pour or native task running, and a waiting batch that
        // is not processing and has a beaker.
        InventoryExchange.RequireReady();
        if (Active || TaskManager.Instance.IsTaskActive) throw new InvalidOperationException(ModText.T("Finish the current task first."));
        if (runtime.Save.Batch == null || runtime.Save.Batch.Processing || !runtime.Save.Beaker) throw new InvalidOperationException(ModText.T("No waiting refinery batch."));
        runtime.PreparationResumed();

        var camera = PlayerSingleton<PlayerCamera>.Instance; var movement = PlayerSingleton<PlayerMovement>.Instance;
        // The panel snapshot is used only for the same station; otherwise the live state is read.
        var controls = _panelStation == runtime.Station && _panelControls != null ? _panelControls : ReadControls();
        _look = controls.Look; _move = controls.Move; _equip = controls.Equip; _cursorVisible = controls.CursorVisible; _cursorLock = controls.CursorLock;
        // _captured and _runtime are set before anything that can throw, so the catch's Stop
        // restores controls and tears down whatever was built.
        _captured = true; _cameraReturned = false;
        _runtime = runtime;
        try
        {
            runtime.Station.SetPlayerUser(Player.Local!.NetworkObject);
            _root = new GameObject("Refinery_PourTask");
            _root.transform.SetParent(runtime.Station.transform, false);
            // A meth fraction of 1 or more means that phase is done, so a resumed batch opens
            // straight on the reagent vessel.
            SetupVessel(runtime.Save.Batch.MethFraction >= 1);
            camera.SetCanLook(false);
            camera.FreeMouse();
            movement.CanMove = false;
            InventoryExchange.Inventory.SetEquippingEnabled(false);
            // The callback keeps this local task, so a late stop from an earlier task fails
            // OwnsTask and is ignored.
            var task = _task = new Task();
            task.onTaskStop = (Il2CppSystem.Action)new Action(() =>
            {
                if (!OwnsTask(task)) return;
                // Only the log depends on _stopping. Stop(false) always follows, leaving the
                // already-stopping native task alone; Stop itself returns if it is already
                // running.
                if (!_stopping) BrateVoMod.Log.Msg($"Refinery native task stopped: outcome={_task?.Outcome}."); Stop(false);
            });
            var tasks = TaskManager.Instance;
            // Starts the task only if it is not already current, then confirms below that it
            // really stayed registered.
            if (!OwnsTask(tasks.CurrentTask)) tasks.StartTask(_task);
            if (!_task.TaskActive || !OwnsTask(tasks.CurrentTask)) throw new InvalidOperationException(ModText.T("Native pouring task did not remain registered."));
            FocusFunnel(); _reportedActive = false;
            BrateVoMod.Log.Msg($"Refinery task started: native=0x{_task.Pointer.ToInt64():X}, active={_task.TaskActive}, registered={OwnsTask(tasks.CurrentTask)}.");
        }
        catch { Stop(); throw; }
    }

    /// <summary>
    /// The funnel transform for the current phase; the drag, joint, camera and receiver placement
    /// all aim at it.
    /// </summary>
    static Transform Target => _reagent ? _runtime!.Model.ReagentTarget : _runtime!.Model.PourTarget;

    // Puts the batch's meth vessel, or after it the Cellurator bottle, on the table with a receiver at its funnel.
    static void SetupVessel(bool reagent)
    {
        // Also called from Update for the meth-to-reagent switch. Everything from the previous
        // vessel is released first.
        var runtime = _runtime!;
        var batch = runtime.Save.Batch ?? throw new InvalidOperationException(ModText.T("No waiting refinery batch."));
        // Ends any drag in progress before its vessel is destroyed.
        if (_task?.draggable != null) _task.ForceEndClick(_task.draggable);
        _stream?.Dispose(); _stream = null;
        _flask?.Dispose(); _flask = null; _flaskHidden = [];
        // Objects are deactivated before Destroy because Destroy takes effect at the end of the
        // frame, so the old vessel would still render and collide until then.
        if (_vessel != null) { _vessel.SetActive(false); UnityEngine.Object.Destroy(_vessel); }
        if (_receiver != null) { _receiver.SetActive(false); UnityEngine.Object.Destroy(_receiver); }
        _vessel = null; _receiver = null; _pourable = null; _fillable = null; _sourceFillable = null;
        _reagent = reagent;

        string id = reagent ? "strainonator.refiningagent" : batch.InputId;
        var item = GeneticsItems.Get(id).Cast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
        var vessel = UnityEngine.Object.Instantiate(item.StationItem ?? throw new InvalidOperationException(ModText.T("Pouring vessel has no station model.")), _root!.transform, false);
        _vessel = vessel.gameObject; _vessel.SetActive(true);
        vessel.Initialize(item);
        _pourable = vessel.GetModule<PourableModule>() ?? throw new InvalidOperationException(ModText.T("Pouring vessel has no pour module."));
        _pourable.Draggable ??= vessel.GetComponentInChildren<Draggable>(true);
        _sourceFillable = vessel.GetComponentInChildren<Fillable>(true);
        // Capacity floored at 0.1 L. Example: a 0 L capacity still yields a 0.1 L requirement.
        _required = Math.Max(.1f, _pourable.LiquidCapacity_L);
        _pourable.LiquidType = id;
        _pourable.OnlyEmptyOverFillable = true;
        // Starts the vessel with only what is still unpoured for this phase, worked out from the
        // required volume and the saved fraction, so a resumed batch shows the right level.
        _pourable.DefaultLiquid_L = RefineryRules.RemainingPourVolume(_required, reagent ? batch.ReagentFraction : batch.MethFraction);
        if (RefineryRuntime.InputColor(id) is { } color) _pourable.LiquidColor = _pourable.PourParticlesColor = color;
        if (!reagent && RefineryRuntime.TryFlask(id, out _))
        {
            // A Crank-O-Nator flask shows its own glass and level over the native vessel.
            _flaskHidden = [.. _vessel.GetComponentsInChildren<Renderer>(true).Where(static r => r.enabled && (r.TryCast<MeshRenderer>() != null || r.TryCast<SkinnedMeshRenderer>() != null))];
            var holder = _pourable.Draggable.transform;
            // Bounds are measured before the renderers are disabled.
            _flask = new RefineryFlaskView(holder, RefineryFlaskView.BoundsIn(holder, _flaskHidden));
            _flask.Tint(_pourable.LiquidColor);
            foreach (var renderer in _flaskHidden) renderer.enabled = false;
        }
        vessel.ActivateModule<PourableModule>();

        // The receiver is a bare Fillable at the funnel target with capacity _required. Receive
        // recognises it by reference.
        _receiver = new GameObject("Refinery_FunnelReceiver");
        _receiver.transform.SetParent(_root.transform, false);
        _receiver.transform.position = Target.position;
        _fillable = _receiver.AddComponent<Fillable>();
        _fillable.LiquidCapacity_L = _required;

        _stream = new NativePourStream(_pourable);
        // Placement comes first because the drag plane uses the placed position. The camera is
        // focused here only on a phase switch; during Start the task does not exist yet, and Start
        // focuses it itself.
        PlaceOnTable(runtime, reagent);
        ConfigureDragging();
        if (_task != null) FocusFunnel();
    }

    /// <summary>
    /// Makes the vessel drag on a plane through its grip, facing the station, with rotation and no
    /// gravity.
    /// </summary>
    static void ConfigureDragging()
    {
        var drag = _pourable!.Draggable;
        // The plane is created once per pour and reused by the reagent vessel.
        if (_dragPlane == null)
        {
            var plane = new GameObject("Refinery_FunnelDragPlane");
            plane.transform.SetParent(_root!.transform, false);
            _dragPlane = plane.transform;
        }
        _dragPlane.SetPositionAndRotation(drag.transform.position, _runtime!.Station.transform.rotation);
        drag.CustomDragPlane = _dragPlane;
        drag.DragProjectionMode = Draggable.EDragProjectionMode.Plane;
        drag.RotationAxis = Draggable.ERotationAxis.Both;
        drag.RotationEnabled = true;
        drag.DisableGravityWhenDragged = true;
        drag.LocationRestrictionEnabled = false;
        drag.FlattenZOffset = false;
        // Clicks stay off until Update sees the camera blend finish.
        drag.ClickableEnabled = false;
    }

    internal static void BeginGrab(Draggable draggable, RaycastHit hit)
    {
        // Only reacts to this pour's own vessel, and only once the drag plane exists.
        if (!Active || draggable != _pourable?.Draggable || _dragPlane == null) return;
        // Move the drag plane to the grabbed point so the game's ray/plane
        // intersection keeps the native drag depth.
        _dragPlane.position = hit.point;
        BrateVoMod.Log.Msg($"Refinery grab: depth error={Vector3.Dot(_pourable.PourPoint.position - Target.position, _runtime!.Station.transform.forward):0.000}m; projection={draggable.DragProjectionMode}.");
    }


    /// <summary>
    /// Frames the funnel and vessel. The focus sits 0.16 m right of the funnel mouth, and the view
    /// is pitched 30° down from the station's facing.
    /// </summary>
    static void FocusFunnel()
    {
        var station = _runtime!.Station.transform;
        Vector3 mouth = Target.position;
        var renderers = _vessel!.GetComponentsInChildren<MeshRenderer>(false).ToArray().Where(static r => r.enabled).ToArray();
        // PlaceOnTable has already thrown when no enabled mesh renderer exists, so Min always has
        // input here.
        float bodyFloor = renderers.Min(static r => r.bounds.min.y);
        // Focus height sits midway between the vessel's bottom and 0.32 m above the mouth.
        // Example: floor 0.90, mouth 1.00 gives 1.11.
        Vector3 focus = mouth + station.right * .16f; focus.y = (bodyFloor + mouth.y + .32f) * .5f;
        Quaternion rotation = station.rotation * Quaternion.Euler(30, 0, 0);
        Quaternion inverse = Quaternion.Inverse(rotation);
        var points = new System.Collections.Generic.List<Vector3>();
        // Adds all eight bounds corners of each visible renderer to the points that must fit in
        // view.
        foreach (var r in renderers)
        {
            Bounds b = r.bounds;
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                points.Add(b.center + Vector3.Scale(b.extents, new(x, y, z)));
        }
        // Four margin points around the mouth, from 0.14 m left to 0.38 m right and 0.12 m down to
        // 0.32 m up, keep room around the funnel.
        for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2)
            points.Add(mouth + station.right * (sx < 0 ? -.14f : .38f) + Vector3.up * (sy < 0 ? -.12f : .32f));
        var camera = PlayerSingleton<PlayerCamera>.Instance;
        float distance = RefineryPourViewRules.FitDistance(
            points.Select(point => { var local = inverse * (point - focus); return (local.x, local.y, local.z); }),
            camera.Camera.aspect);
        // The camera sits back from the focus along the view direction by the fitted distance,
        // blending in over 0.4 s.
        camera.OverrideTransform(focus - rotation * Vector3.forward * distance, rotation, .4f, false);
        _fovOwned = true; camera.OverrideFOV(50, .4f);
        // Matches the 0.4 s blend above.
        _viewReadyAt = Time.time + .4f;
        _viewReady = false;
        _pourable!.Draggable.ClickableEnabled = false;
        BrateVoMod.Log.Msg($"Refinery camera: {(_reagent ? "Cellurator" : "meth")} funnel; distance={distance:0.00}m, FOV={50}.");
    }

    internal static void ConfigureJoint(DraggableConstraint constraint)
    {
        // Acts only on the constraint of this pour's vessel.
        if (!Active || _pourable == null || constraint != _pourable.DraggableConstraint) return;
        // Keep the drag depth locked at the funnel.
        Rigidbody body = _pourable.Draggable.Rb;
        Vector3 depth = _runtime!.Station.transform.forward;
        // Moves the body along the station's forward axis only, by the depth gap between pour
        // point and target. Example: target 0.05 m ahead gives a 0.05 m shift.
        Vector3 lockedPosition = body.position + depth * Vector3.Dot(Target.position - _pourable.PourPoint.position, depth);
        body.position = lockedPosition;
        // Both rigidbody and transform are set so physics and rendering agree before the joint
        // solves.
        body.transform.position = lockedPosition;
        foreach (var joint in body.GetComponents<ConfigurableJoint>())
        {
            joint.connectedBody = constraint.Anchor;
            joint.autoConfigureConnectedAnchor = false;
            // Solve the connected anchor from the current transform so the
            // restored position invokes no first-solve correction.
            joint.connectedAnchor = constraint.Anchor.transform.InverseTransformPoint(body.transform.TransformPoint(joint.anchor));
            // Joint-local x and y stay free for the drag; z is locked to hold the depth set above.
            joint.xMotion = joint.yMotion = ConfigurableJointMotion.Free;
            joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = ConfigurableJointMotion.Locked;
            // Only the presentation tilt may rotate, limited short of a full turn.
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            var limit = joint.angularZLimit; limit.limit = RefineryRules.VesselTiltLimit; joint.angularZLimit = limit;
        }
    }

    internal static void SyncLiquid(PourableModule source)
    {
        // Runs only for this pour's vessel while a batch exists.
        if (!Active || source != _pourable || _runtime!.Save.Batch == null) return;
        // The level comes from saved progress, not from the native level, so the display stays
        // consistent with the batch.
        float remaining = RefineryRules.RemainingPourVolume(_required, _reagent ? _runtime.Save.Batch.ReagentFraction : _runtime.Save.Batch.MethFraction);
        if (_sourceFillable != null)
        {
            _sourceFillable.LiquidCapacity_L = _required;
            // Contents are reset and refilled; with nothing left to pour the fillable stays empty.
            _sourceFillable.ResetContents();
            if (remaining > 0) _sourceFillable.AddLiquid(source.LiquidType, remaining, source.LiquidColor);
        }
        var vessel = source.LiquidContainer;
        if (vessel == null) throw new InvalidOperationException(ModText.T("Pouring vessel has no liquid display."));
        vessel.gameObject.SetActive(true);
        // Use the native container so its scale padding, fill smoothing, shader and
        // NearFill flag remain the game's contract rather than a model-local imitation.
        foreach (var graphics in vessel.GetComponentsInChildren<MeshRenderer>(true)) graphics.enabled = true;
        vessel.SetLiquidColor(source.LiquidColor);
        // The stream is refreshed before the level is applied.
        _stream?.Refresh(); source.SetLiquidLevel(remaining);
        RefreshLiquidDisplay();
    }

    static void RefreshLiquidDisplay()
    {
        // Runs from SyncLiquid and on every LateUpdate.
        var source = _pourable!; _stream?.Refresh();
        var container = source.LiquidContainer; var volume = container.LiquidVolume ?? throw new InvalidOperationException(ModText.T("Pouring vessel has no liquid volume renderer."));
        // SetLiquidLevel alone does not keep the MeshRenderer alive or force
        // LiquidVolumeEffect's interpolation through its first update.
        volume.enabled = true; volume.alpha = 1; volume.levelMultiplier = 1;
        container.SetLiquidColor(source.LiquidColor);
        // Set without animation so the normalized level shows at once.
        container.SetLiquidLevel(source.NormalizedLiquidLevel, animate: false);
        volume.UpdateMaterialProperties();
        if (_flask != null)
        {
            _flask.SetFill(source.NormalizedLiquidLevel);
            // Hidden renderers are turned off again each refresh in case anything re-enabled them.
            foreach (var renderer in _flaskHidden) if (renderer != null) renderer.enabled = false;
        }
    }

    // The native volume effect lags its very first interpolation. Re-apply
    // the display after the game's updates, immediately before rendering, so
    // the displayed liquid stays authoritative.
    internal static void LateUpdate()
    {
        // Needs a live pour with a vessel.
        if (!Active || _pourable == null) return;
        // PreparePour runs here too, so pour flags are cleared each frame while the spout is off
        // the funnel. Any failure stops the pour.
        try { PreparePour(_pourable); RefreshLiquidDisplay(); }
        catch (Exception e) { BrateVoMod.Log.Error("Refinery liquid display failed; pour paused with inputs retained: " + e); Stop(); }
    }
    static void PlaceOnTable(RefineryRuntime runtime, bool reagent)
    {
        // Stages the vessel on the table, lines its pour point up with the funnel's depth, and
        // seats it on the surface.
        var table = runtime.Station.transform;
        var target = reagent ? runtime.Model.ReagentTarget : runtime.Model.PourTarget;
        var desired = table.TransformPoint(RefineryPlacement.ModelOffset + new Vector3(reagent ? RefineryRules.ReagentStagingX : RefineryRules.MethStagingX, RefineryRules.TableSurfaceHeight, -.3f));
        _vessel!.transform.rotation = table.rotation;
        _vessel.transform.position = desired;
        // Align the vessel's pour point with the funnel target at the start.
        _vessel.transform.position += table.forward * Vector3.Dot(target.position - _pourable!.PourPoint.position, table.forward);
        var vesselRenderers = _vessel.GetComponentsInChildren<Renderer>(false).ToArray().Where(static r => r.enabled && r.TryCast<MeshRenderer>() != null).ToArray();
        if (vesselRenderers.Length == 0) throw new InvalidOperationException(ModText.T("Pouring vessel has no visible body."));
        // Lifts the lowest visible mesh to 3 mm above the staging height. Example: desired y 0.96
        // with lowest bound 0.90 moves it up 0.063 m.
        _vessel.transform.position += Vector3.up * (desired.y - vesselRenderers.Min(static r => r.bounds.min.y) + .003f);
        // Records the placed position as the draggable's origin.
        if (_pourable?.Draggable != null) _pourable.Draggable.Origin = _vessel.transform.position;
        var body = _pourable.Draggable.Rb;
        // Syncs the body to its transform and zeroes its velocities, so a new vessel inherits no
        // motion.
        body.position = body.transform.position; body.rotation = body.transform.rotation; body.velocity = body.angularVelocity = Vector3.zero;
        // Ignore the station's own colliders outside the task root; the vessel
        // rests on the task's tabletop collider instead.
        foreach (var collider in _vessel.GetComponentsInChildren<Collider>(true))
            foreach (var keep in runtime.Station.GetComponentsInChildren<Collider>(true))
                if (!keep.transform.IsChildOf(_root!.transform)) Physics.IgnoreCollision(collider, keep);
        // Find keeps the reagent switch from adding a second tabletop.
        if (_root!.transform.Find("Pour_Tabletop") == null)
        {
            var surface = new GameObject("Pour_Tabletop"); surface.transform.SetParent(_root.transform, false);
            surface.transform.localPosition = RefineryPlacement.ModelOffset + new Vector3(0, .9637561f, 0);
            var body2 = surface.AddComponent<Rigidbody>(); body2.isKinematic = true; body2.useGravity = false;
            // A 1.9 by 0.04 by 0.85 box on a kinematic, gravity-free body.
            surface.AddComponent<BoxCollider>().size = new Vector3(1.9f, .04f, .85f);
        }
        // Pushes the moved transforms into physics before the next simulation step.
        Physics.SyncTransforms();
    }

    internal static void Update()
    {
        // Called every frame; does nothing without a pour.
        if (!Active) return;
        try
        {
            // A destroyed station ends the pour.
            if (_runtime!.Station == null || _runtime.Station.IsDestroyed) { BrateVoMod.Log.Msg("Refinery pour stopped: station no longer exists."); Stop(); return; }
            var current = TaskManager.Instance.CurrentTask;
            // The pour also ends if our task is gone, inactive, or no longer the manager's current
            // task.
            if (_task == null || !_task.TaskActive || !OwnsTask(current)) { BrateVoMod.Log.Msg($"Refinery pour stopped: active={_task?.TaskActive}, owned=0x{(_task?.Pointer.ToInt64() ?? 0):X}, current=0x{(current?.Pointer.ToInt64() ?? 0):X}."); Stop(); return; }
            if (!_reportedActive) { BrateVoMod.Log.Msg("Refinery pouring task survived its first update; native drag interaction active."); _reportedActive = true; }
            var batch = _runtime.Save.Batch!;
            // The source funnel remains at cleanup height until the native
            // camera has taken effect. Do not let an immediate flat drag
            // submit a pour merely because the drag value persisted.
            if (!_viewReady) { if (Time.time < _viewReadyAt) return; _viewReady = true; _pourable!.Draggable.ClickableEnabled = true; var liquid = _pourable.LiquidContainer.LiquidVolume; BrateVoMod.Log.Msg($"Refinery vessel ready: liquid={_pourable.LiquidLevel:0.000}/{_required:0.000}L; rendered level={liquid.level:0.000}, alpha={liquid.alpha:0.00}, color={_pourable.LiquidColor}; renderer={liquid.mr?.enabled}, shader={liquid.mr?.sharedMaterial?.shader?.name}; depth error={Vector3.Dot(_pourable.PourPoint.position - Target.position, _runtime.Station.transform.forward):0.000}m."); }
            // The saved fraction for this phase drives both the prompt and the phase switch.
            float existing = _reagent ? batch.ReagentFraction : batch.MethFraction;
            // The prompt shows a rounded whole percentage, for example 0.5 as 50%.
            _task._CurrentInstruction_k__BackingField = OverFunnel(_pourable)
                ? ModText.F($"Pour {(_reagent ? "Cellurator" : "meth base")} into its funnel ({existing:P0})")
                : ModText.F($"Move the spout over the {(_reagent ? "Cellurator" : "meth")} funnel ({existing:P0})");
            // Nothing else happens until this phase is fully poured.
            if (existing < 1) return;
            // A full meth phase swaps in the reagent vessel within the same task. A full reagent
            // phase ends the task.
            if (!_reagent) SetupVessel(true);
            else Stop();
        }
        catch (Exception ex) { var runtime = _runtime; BrateVoMod.Log.Error("Refinery pour paused; reserved inputs retained: " + ex); Stop(); if (runtime != null) NativeFiltration.PourFailed(runtime); }
    }


    static bool OverFunnel(PourableModule source)
    {
        // False without a receiver or pour point.
        if (_fillable == null || source.PourPoint == null) return false;
        var delta = source.PourPoint.position - _fillable.transform.position;
        // The tolerance is 0.04 for the reagent funnel and 0.06 for meth.
        return RefineryRules.OverFunnel(delta.x, delta.y, delta.z, _reagent ? .04f : .06f);
    }
    static void BindReceiver(PourableModule source)
    {
        // Lock the transfer to the adjacent funnel.
        source.activeFillable = _fillable; source.timeSinceFillableHit = 0;
    }
    internal static bool PreparePour(PourableModule source)
    {
        // Returns true for other pourables so the game handles them.
        if (!Active || source != _pourable) return true;
        // Passes the current level as the trial amount, only to ask whether any volume can still
        // move.
        var batch = _runtime!.Save.Batch; bool ready = _viewReady && Time.timeScale > 0 && batch != null && OverFunnel(source) && RefineryRules.TransferVolume(source.LiquidLevel, source.LiquidLevel, _required, _reagent ? batch!.ReagentFraction : batch!.MethFraction) > 0;
        if (ready) { BindReceiver(source); return true; }
        // When not ready, the native pour state and the stream are cleared and the pour is
        // blocked.
        source.activeFillable = null; source._IsPouring_k__BackingField = false; source._NormalizedPourRate_k__BackingField = 0; _stream?.Clear();
        return false;
    }
    internal static bool BeginTransfer(PourableModule source, ref float amount)
    {
        // Leaves other pourables to the game.
        if (!Active || source != _pourable) return true;
        // Scope closes first, so any early return leaves Receive refusing.
        _scope = false;
        if (!_viewReady || !source.IsPouring || Time.timeScale <= 0 || !OverFunnel(source)) return false;
        var batch = _runtime!.Save.Batch; if (batch == null) return false;
        float existing = _reagent ? batch.ReagentFraction : batch.MethFraction;
        // The native amount is rewritten in place by the capped value from RefineryRules.
        amount = RefineryRules.TransferVolume(amount, source.LiquidLevel, _required, existing);
        // A transfer opens scope only with a positive amount.
        BindReceiver(source); _scope = amount > 0; return _scope;
    }
    internal static bool Receive(Fillable target, string label, float volume, Color color)
    {
        // Other fillables return true so the game handles them. Our receiver always returns false
        // because this method applies the volume itself.
        if (target != _fillable) return true;
        // Rejects anything outside scope, of another liquid, non-finite, or not positive.
        if (!_scope || _pourable == null || label != _pourable.LiquidType || !float.IsFinite(volume) || volume <= 0) return false;
        // The tutorial snapshot is taken before progress changes and reported after.
        SonTutorialRefineryPour.Capture(_runtime!, out var before);
        var progress = _runtime!.Save.Batch!; float old = _reagent ? progress.ReagentFraction : progress.MethFraction;
        // Caps the addition at what is still needed. Example: required 1.0, old 0.75, volume 0.4
        // gives 0.25 added and a value of 1.0.
        float added = Math.Min(volume, _required * (1 - old));
        // Avoid a float-rounding parking spot below an exact integer-dose floor.
        float value = Math.Clamp(old + added / _required, 0, 1);
        // Snaps to 1 when RefineryRules says the dose is complete.
        if (RefineryRules.PourComplete(_required, value * _required)) value = 1;
        if (_reagent) progress.ReagentFraction = value; else progress.MethFraction = value;
        // The receiver holds one entry equal to the total poured so far.
        target.contents.Clear(); target.contents.Add(new() { Label = label, Volume_L = _required * value, Color = color });
        _lastTransfer = Time.time;
        // Logs on the first receipt and at each quarter crossed. Example: 0.24 to 0.26 goes from
        // quarter 0 to quarter 1.
        if (old == 0 || ((int)(old * 4)) != ((int)(value * 4))) BrateVoMod.Log.Msg($"Refinery received {(_reagent ? "Cellurator" : "meth")}: {value:P0}; source remaining={_pourable!.LiquidLevel:0.000}L.");
        SonTutorialRefineryPour.Completed(before);
        return false;
    }
    internal static void EndTransfer() => _scope = false;
    /// <summary>
    /// endNative false means the native task is already stopping and must not be stopped again.
    /// </summary>
    internal static void Stop(bool endNative = true)
    {
        // The guard blocks re-entry, such as from onTaskStop or NativeStopFailed during this
        // cleanup.
        if (_stopping || !Active) return;
        _stopping = true;
        Task? current = null; bool otherTask = false;
        // When another active task is now current, the camera, controls and cursor are left to
        // that task.
        try { current = TaskManager.Instance?.CurrentTask; otherTask = current != null && current.TaskActive && !OwnsTask(current); }
        catch (Exception e) { BrateVoMod.Log.Warning("Refinery task ownership cleanup: " + e.Message); }
        try
        {
            // Logs a failure by step name.
            Action<string, Exception> log = (name, e) => BrateVoMod.Log.Warning($"Refinery cleanup {name}: {e.Message}");
            // Runs the named steps in order: end the drag, return the camera, stop and unstack the
            // task, clear its UI and manager state, release the station, dispose the stream and
            // flask, destroy the root, restore controls and cursor, then check for leftover gates.
            // The finally block then clears all static state, even after a failure.
            RefineryRules.Recover(log,
                ("drag", () => { if (_task?.draggable != null) _task.ForceEndClick(_task.draggable); }),
                ("camera return", () => { if (!otherTask) ReturnCamera(); }),
                ("task", () => { if (endNative && _task != null && _task.TaskActive) _task.StopTask(); }),
                ("task state", () => { if (_task != null && InNativeStack(_task)) _task.RemoveFromDefaultParent(); }),
                ("active UI", () => { if (_task != null && (!otherTask || current!.TaskName != _task.TaskName)) PlayerSingleton<PlayerCamera>.Instance?.RemoveActiveUIElement(_task.TaskName); }),
                ("task manager", () => { var manager = TaskManager.Instance; if (manager != null && OwnsTask(manager.CurrentTask)) manager.EndTask(); }),
                ("task fallback", () => { var manager = TaskManager.Instance; if (_task != null) _task._TaskActive_k__BackingField = false; if (manager != null && OwnsTask(manager.CurrentTask)) { manager._CurrentTask_k__BackingField = null; manager._TimeOnLastTaskEnd_k__BackingField = Time.time; } }),
                ("station ownership", () => { if (_runtime != null) RefineryPanelSession.Release(_runtime.Station); }),
                ("pour stream", () => _stream?.Dispose()),
                ("flask graphics", () => _flask?.Dispose()),
                ("vessels", () => { if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); } }),
                ("look", () => { if (_captured && !otherTask) PlayerSingleton<PlayerCamera>.Instance?.SetCanLook(_look); }),
                ("movement", () => { var movement = PlayerSingleton<PlayerMovement>.Instance; if (_captured && !otherTask && movement != null) movement.CanMove = _move; }),
                ("inventory", () => { if (_captured && !otherTask) InventoryExchange.Inventory.SetEquippingEnabled(_equip); }),
                ("mouse mode", () => { if (!_captured || otherTask) return; var camera = PlayerSingleton<PlayerCamera>.Instance; if (camera == null) return; if (_cursorLock == CursorLockMode.Locked) camera.LockMouse(); else camera.FreeMouse(); }),
                ("cursor appearance", () => { if (!otherTask) CursorManager.Instance?.SetCursorAppearance(CursorManager.ECursorType.Default); }),
                ("cursor", () => { if (_captured && !otherTask) { Cursor.visible = _cursorVisible; Cursor.lockState = _cursorLock; } }),
                ("interaction gates", () => CheckReleasedControls(otherTask)));
        }
        catch (Exception e) { BrateVoMod.Log.Warning("Refinery pour cleanup: " + e.Message); }
        finally { try { if (_task != null) _task.onTaskStop = null; } catch (Exception e) { BrateVoMod.Log.Warning("Refinery task callback cleanup: " + e.Message); } _runtime = null; _task = null; _receiver = null; _vessel = null; _root = null; _flask = null; _stream = null; _flaskHidden = []; _dragPlane = null; _pourable = null; _sourceFillable = null; _fillable = null; _panelStation = null; _panelControls = null; _cameraReturned = false; _fovOwned = false; _viewReady = false; _reportedActive = false; _captured = false; _stopping = false; _scope = false; }
    }
}
