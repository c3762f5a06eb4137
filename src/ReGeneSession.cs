/*
 * Runs a physical, multi-phase interaction at a station. The player uncaps a reagent bottle and
 * tips it over a funnel, draws the mixture with a syringe plunger, docks the syringe in a middle
 * bay, and then watches it seat and inject automatically. Start opens a task session and sets
 * Runtime. Tick runs every frame: it builds the objects for a phase whenever the saved batch phase
 * differs from _setup, and it advances the batch from physical positions. FixedTick corrects the
 * held bottle's depth during physics steps. The internal hooks (Grab, Prepare, Transfer, Receive,
 * EndTransfer, Sync, ConfigureJoint) act only on this session's own bottle, receiver and drags.
 * All state is static. Clear resets it without touching the batch, so a later Start resumes at the
 * saved phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Levelling;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Transporting;
using Il2CppTMPro;
using Object = UnityEngine.Object;

namespace BrateVo;

/// <summary>
/// Holds a single session at a time. A non-null Runtime marks that session as active.
/// </summary>
internal static class ReGeneSession
{
    /// <summary>
    /// Task wrapper whose Root parents the drag planes, bottle, table and receiver created here.
    /// Tick ends the session once it is no longer Alive.
    /// </summary>
    private static ReGeneTask? _session;
    private static GameObject? _bottle;
    private static PourableModule? _pour;
    private static NativePourStream? _stream;
    private static Fillable? _receiver;
    private static Transform? _plane;
    private static Transform? _pourPlane, _cap, _bottleLiquid, _bottleVisual;
    /// <summary>
    /// Drag handles for the cap, syringe and plunger. Grab identifies them by comparing references.
    /// </summary>
    private static Draggable? _capDrag, _syringeDrag, _plungerDrag;
    private static ReGenePourGraphics? _bottleGraphics;
    private static BoxCollider? _bottleCollider;
    /// <summary>
    /// _pourGrip is the grab point in the bottle's local space, recorded by Grab. _capStart is the
    /// cap's world position at setup; moving the cap more than 0.055 m away from it counts as
    /// removal.
    /// </summary>
    private static Vector3 _pourGrip, _capStart;
    /// <summary>
    /// _pickupBodyDepth is the model-root-local z that the bottle body is driven toward after its
    /// first pickup. _bottleFloor is the world height, 3 mm above the bench, that is compared with
    /// the collider's lowest point.
    /// </summary>
    private static float _pickupBodyDepth, _bottleFloor;
    /// <summary>
    /// True while a depth correction is under way. While it is true, ConfigureJointAt frees the
    /// joint's z motion.
    /// </summary>
    private static bool _pickupMoving;
    private static ReGenePlungerHighlight? _plungerHighlight;
    private static Rigidbody? _syringeBody, _plungerBody;
    private static ConfigurableJoint? _plungerJoint;
    /// <summary>
    /// Components that this class added to the syringe and plunger. Clear removes them in reverse
    /// order.
    /// </summary>
    private readonly static List<Component> SyringeComponents = [];
    /// <summary>
    /// Rigidbodies waiting to be destroyed, each paired with the frame it was retired on. A frame
    /// of int.MaxValue means Destroy has already been called.
    /// </summary>
    private readonly static List<(Rigidbody Body, int Frame)> RetiredSyringeBodies = [];
    /// <summary>
    /// The phase whose objects have been built. Clear resets it to null, so the first Tick of the
    /// next session always sees a change.
    /// </summary>
    private static ReGenePhase? _setup;
    internal static ReGeneRuntime? Runtime { get; private set; }
    /// <summary>
    /// _volume is the bottle capacity in litres and never drops below 0.1. _readyAt is the time
    /// before which Tick, Grab and Prepare ignore input; each camera move pushes it forward.
    /// </summary>
    private static float _volume, _readyAt;
    /// <summary>
    /// _scope is set when Transfer approves an amount and is read by Receive. _clearing guards
    /// Clear against reentry. _lifted latches once the syringe has left the reactor bay.
    /// _pourPickedUp stays false until the bottle's first grab.
    /// </summary>
    private static bool _scope, _clearing, _lifted, _pourPickedUp;
    /// <summary>
    /// Start pose, elapsed time and completion flag for the seating animation in the Inject phase.
    /// </summary>
    private static Vector3 _seatFrom;
    private static Quaternion _seatRotation;
    private static float _seatTime;
    private static bool _seated;

    /// <summary>
    /// Validates the request, sets Runtime before building anything, and opens the session with a
    /// 0.35 s settle delay.
    /// </summary>
    internal static void Start(ReGeneRuntime runtime, MixingStationInterface panel)
    {
        // Refuses to start when a session is already running or no batch is waiting.
        if (Runtime != null || runtime.Save.Batch == null)
            throw new InvalidOperationException(ModText.T("No waiting MarryJane-O-Nator batch."));
        SonService.RequireUnlocked();
        // Phases at or after Awaiting are past the interactive steps, so they cannot be entered
        // here.
        if (ReGeneRuntime.Busy || ReGeneRuntime.Faulted || ReGeneRuntime.Saving || runtime.Save.Batch.Phase >= ReGenePhase.Awaiting)
            throw new InvalidOperationException(ModText.T("The MarryJane-O-Nator interaction is not available."));
        Runtime = runtime;
        try
        {
            // The first delegate closes the station panel if it is open. Clear is passed as the
            // second callback.
            _session = new ReGeneTask(runtime.Station,
                () => { if (panel.IsOpen) panel.Close(); }, Clear);
            // Kinematic, gravity-free body on the root. ConfigureJointAt fetches it with
            // GetComponent and uses it as the anchor for the bottle's joints.
            Rigidbody frame = _session.Root.AddComponent<Rigidbody>();
            frame.isKinematic = true;
            frame.useGravity = false;
            // Drag plane shared by the cap and syringe drags. Grab moves it to each hit point, and
            // SetupSyringe re-orients it.
            _plane = new GameObject("ReGene_DragPlane").transform;
            _plane.SetParent(_session.Root.transform, false);
            _plane.rotation = runtime.Model.Root.transform.rotation;
            _session.Focus(runtime.Station.CameraPosition.position,
                runtime.Station.CameraPosition.rotation);
            _readyAt = Time.time + .35f;
        }
        catch
        {
            Clear();
            throw;
        }
    }

    /// <summary>
    /// Per-frame driver. It ends the session when its prerequisites vanish, builds each new phase
    /// once, then applies that phase's rules.
    /// </summary>
    internal static void Tick()
    {
        // Runs before the Runtime check so that bodies retired by an earlier Clear are still
        // destroyed.
        RetireSyringeBodies();
        if (Runtime == null) return;
        // The finally block pairs this Capture with Completed on every exit path, including early
        // returns and exceptions.
        SonTutorialSeedManipulation.Capture(out SonTutorialSeedManipulation.Evidence gardenEvidence);
        try
        {
            // A destroyed station, a dead task or a missing batch ends the session.
            if (Runtime.Station == null || Runtime.Station.IsDestroyed ||
                _session is not { Alive: true } || Runtime.Save.Batch == null)
            {
                Clear();
                return;
            }
            // While saving or paused, Prepare alone runs. It returns false under these conditions,
            // which stops any pour and clears the stream.
            if (ReGeneRuntime.Saving || Time.timeScale <= 0f)
            {
                if (_pour != null) Prepare(_pour);
                return;
            }
            ReGeneBatch batch = Runtime.Save.Batch;
            _plungerHighlight?.Set(batch.Phase == ReGenePhase.Draw);
            if (batch.Phase >= ReGenePhase.Awaiting) { Clear(); return; }
            if (Time.time < _readyAt) return;
            // Nothing advances while a retired body still sits under the model root;
            // RetireSyringeBodies destroys it on a later frame.
            if (RetiredSyringeBodies.Any(entry => entry.Body != null &&
                entry.Body.transform.IsChildOf(Runtime.Model.Root.transform)))
                return;
            // A phase change ends any drag and builds the new phase's objects, then skips the rest
            // of the frame. Phases other than Pour, Draw, Transfer and Inject build nothing.
            // Moving from Draw to Transfer reuses the existing syringe drags.
            if (_setup != batch.Phase)
            {
                _session.EndDrag();
                if (batch.Phase == ReGenePhase.Pour)
                {
                    SetupPour();
                }
                if (batch.Phase == ReGenePhase.Draw || batch.Phase == ReGenePhase.Transfer ||
                    batch.Phase == ReGenePhase.Inject)
                    SetupSyringe(batch.Phase);
                _setup = batch.Phase;
                return;
            }

            if (batch.Phase == ReGenePhase.Pour)
            {
                // The bottle becomes clickable only after the cap is off. It stays kinematic until
                // the first grab.
                _pour!.Draggable.ClickableEnabled = batch.CapRemoved;
                bool kinematic = !batch.CapRemoved || !_pourPickedUp;
                if (_pour.Draggable.Rb.isKinematic != kinematic) _pour.Draggable.Rb.isKinematic = kinematic;
                if (_capDrag != null) _capDrag.ClickableEnabled = !batch.CapRemoved;
                // Pulling the cap more than 0.055 m from its start removes it: the cap is hidden
                // and the bottle is enabled in the same frame.
                if (!batch.CapRemoved && _capDrag != null &&
                    Vector3.Distance(_cap!.position, _capStart) > .055f)
                {
                    _session.EndDrag();
                    batch.CapRemoved = true;
                    _cap!.gameObject.SetActive(false);
                    _pour.Draggable.ClickableEnabled = true;
                }
                // The instruction text changes once the mouth is over the funnel. batch.Pour is
                // shown as a whole percentage.
                _session.Task._CurrentInstruction_k__BackingField = !batch.CapRemoved ? ModText.T("Remove the cap") :
                    OverFunnel() ? ModText.F($"Pour {Runtime.ReagentName} into the funnel ({batch.Pour:P0})") :
                    ModText.F($"Move the bottle mouth above the funnel ({batch.Pour:P0})");
                _bottleGraphics!.Refresh(batch.Pour);
                _stream?.Refresh();
                // A full pour destroys the bottle and starts the Reaction phase with its timer
                // reset.
                if (batch.Pour >= 1f)
                {
                    _session.EndDrag(); DestroyBottle();
                    batch.Phase = ReGenePhase.Reaction; batch.Elapsed = 0;
                    Notify("machine.poured");
                }
            }
            else if (batch.Phase == ReGenePhase.Draw)
            {
                // During Draw the plunger is dynamic and held by its joint. CaptureDraw reads its
                // height into batch.Draw.
                _plungerDrag!.ClickableEnabled = true; _plungerBody!.isKinematic = false;
                CaptureDraw();
                _session.Task._CurrentInstruction_k__BackingField = ModText.T("Pull the highlighted plunger up to draw the mixture");
                // A draw of 98.5% or more snaps to full and moves the batch to Transfer.
                if (batch.Draw >= .985f)
                {
                    batch.Draw = 1;
                    batch.Phase = ReGenePhase.Transfer;
                    _plungerHighlight!.Set(false);
                    Notify("seed.plunger.drawn");
                }
                // The fluid shown is the drawn fraction less any injected part.
                SyringeFluid(batch.Draw * (1f - batch.Inject));
            }
            else if (batch.Phase == ReGenePhase.Transfer)
            {
                Transform reactorBay = Runtime.Model.Node("Syringe_Reactor_Dock");
                Transform machineBay = Runtime.Model.Node("Syringe_Machine_Dock");
                Transform body = Runtime.Model.Node("Transfer_Syringe");
                // _lifted latches once the syringe is more than 0.1 m from the reactor bay.
                // Docking then needs the syringe released, door 1 ready and the syringe within
                // 0.09 m of the machine bay.
                _lifted |= Vector3.Distance(body.position, reactorBay.position) > .1f;
                _session.Task._CurrentInstruction_k__BackingField = ModText.T("Dock the syringe in the middle bay");
                if (_lifted && !_syringeDrag!.IsHeld && Runtime.Model.DoorReady(1) &&
                    Vector3.Distance(body.position, machineBay.position) < .09f)
                {
                    // Docking freezes the syringe body and records its pose as the start of the
                    // seating animation.
                    _session.EndDrag(); _syringeBody!.isKinematic = true;
                    _seatFrom = body.position; _seatRotation = body.rotation;
                    _seatTime = 0; _seated = false;
                    batch.Phase = ReGenePhase.Inject;
                }
                SyringeFluid(1);
            }
            else if (batch.Phase == ReGenePhase.Inject)
            {
                // Align to the middle bay, close the door, then inject.
                ReGeneModel model = Runtime.Model;
                model.RenderSyringeMechanism(batch);
                Transform machineBay = model.Node("Syringe_Machine_Dock");
                Transform body = model.Node("Transfer_Syringe");
                // Seating waits for door 1 to be ready, then eases the syringe from its recorded
                // pose into the bay over SeatDuration. The rigidbodies are copied from the
                // transforms so physics follows the animation. At the end, the door is closed.
                if (!_seated)
                {
                    if (!model.DoorReady(1)) return;
                    // _seatTime is clamped to SeatDuration, so t reaches exactly 1 on the final
                    // frame.
                    _seatTime = Math.Min(ReGeneSyringeMotion.SeatDuration, _seatTime + Time.deltaTime);
                    float t = ReGeneSyringeMotion.Smooth(_seatTime / ReGeneSyringeMotion.SeatDuration);
                    body.SetPositionAndRotation(Vector3.Lerp(_seatFrom, machineBay.position, t),
                        Quaternion.Slerp(_seatRotation, machineBay.rotation, t));
                    _syringeBody!.position = body.position; _syringeBody.rotation = body.rotation;
                    _plungerBody!.position = model.Node("Transfer_Plunger").position;
                    _plungerBody.rotation = model.Node("Transfer_Plunger").rotation;
                    _session.Task._CurrentInstruction_k__BackingField = ModText.T("Seating syringe");
                    if (_seatTime < ReGeneSyringeMotion.SeatDuration) return;
                    _seated = true; model.Door(1, false);
                }
                // Injection advances only after the door reports closed. This covers both the
                // frame that closed it and any later resumed frame.
                if (!model.DoorClosed(1)) return;
                batch.Inject = ReGeneSyringeMotion.Advance(batch.Inject, Time.deltaTime);
                model.RenderSyringeMechanism(batch);
                body.SetPositionAndRotation(machineBay.position, machineBay.rotation);
                _syringeBody!.position = body.position; _syringeBody.rotation = body.rotation;
                float stroke = ReGeneSyringeMotion.Stroke(batch.Inject);
                Transform plunger = model.Node("Transfer_Plunger");
                // The plunger's local y is StrokeLength × (1 − stroke). A stroke of 0 leaves it
                // fully drawn and a stroke of 1 pushes it fully in; for example, a stroke of 0.25
                // leaves 75% of the length.
                plunger.localPosition = new(0, ReGeneSyringeMotion.StrokeLength * (1 - stroke), 0);
                _plungerBody!.position = plunger.position; _plungerBody.rotation = plunger.rotation;
                SyringeFluid(1 - stroke);
                // While Stroke of the current Inject is still 0, the instruction reads as lifting.
                _session.Task._CurrentInstruction_k__BackingField = stroke == 0
                    ? ModText.T("Lifting syringe") : ModText.T("Injecting mixture");
                // Once Inject reaches 1, the batch moves to SeedTreatment with its timer reset.
                if (batch.Inject >= 1)
                {
                    batch.Phase = ReGenePhase.SeedTreatment;
                    batch.Elapsed = 0; Notify("seed.plunger.injected");
                }
            }
            else _session.Task._CurrentInstruction_k__BackingField = ModText.T("Processing");
        }
        catch (Exception ex)
        {
            // Clear does not modify the batch, so a later Start resumes at the same phase.
            BrateVoMod.Log.Error($"MarryJane-O-Nator interaction paused with its batch retained: {ex}");
            Clear();
        }
        finally { SonTutorialSeedManipulation.Completed(gardenEvidence); }
    }

    /// <summary>
    /// Reports a progression step for the strain of the batch's recipe. Single throws unless
    /// exactly one strain matches the batch's RecipeKey.
    /// </summary>
    private static void Notify(string step)
    {
        StrainRecord strain = StrainPersistence.Data.Strains.Single(s => s.Key == Runtime!.Save.Batch!.RecipeKey);
        SonProgression.NotifyStep(step, strain.Kind);
    }

    /// <summary>
    /// Builds the pour phase. It spawns the reagent's station item, finds its named parts,
    /// configures pouring, and rests the bottle on the bench. It then adds the drag plane, box
    /// collider, table, funnel receiver and cap, and finally frames the camera.
    /// </summary>
    private static void SetupPour()
    {
        ReGeneRuntime runtime = Runtime!;
        ReGeneBatch batch = runtime.Save.Batch!;
        // GeneticsItems.Get(runtime.ReagentId) returns the reagent's item definition, which Cast
        // converts to StorableItemDefinition so that its StationItem can be instantiated.
        StorableItemDefinition item = GeneticsItems.Get(runtime.ReagentId).Cast<StorableItemDefinition>();
        StationItem bottle = Object.Instantiate(item.StationItem!, _session!.Root.transform, false)!;
        _bottle = bottle.gameObject; _bottle.SetActive(true);
        bottle.Initialize(item);
        _pour = bottle.GetModule<PourableModule>()!;
        // Falls back to the first Draggable among the children, inactive ones included.
        _pour.Draggable ??= bottle.GetComponentInChildren<Draggable>(true)!;
        // Each named lookup throws unless exactly one child has that name. Such a throw reaches
        // Tick's catch, which calls Clear.
        Transform visual = _bottleVisual = bottle.GetComponentsInChildren<Transform>(true)
            .ToArray().Single(t => t.name == "Mary_Jane");
        // Parenting the visual under the draggable makes the mesh follow the dragged body.
        visual.SetParent(_pour.Draggable.transform, false);
        visual.localPosition = Vector3.zero;
        visual.localRotation = Quaternion.identity;
        _bottleLiquid = bottle.GetComponentsInChildren<Transform>(true)
            .ToArray().Single(t => t.name == "Mary_Jane_Pink_Liquid");
        _bottleGraphics = new(_pour, visual, _bottleLiquid);
        _cap = bottle.GetComponentsInChildren<Transform>(true)
            .ToArray().Single(t => t.name == "Mary Jane cap");
        Transform capModel = bottle.GetComponentsInChildren<Transform>(true)
            .ToArray().Single(t => t.name == "Mary_Jane_Bottle");
        Bounds capLocal = PseudoVialItems.Measure(capModel);
        // The pour point is placed at the mouth: the top centre of the measured bottle bounds,
        // converted to world space through capModel.
        _pour.PourPoint.SetParent(visual, false);
        _pour.PourPoint.position = capModel.TransformPoint(
            new Vector3(capLocal.center.x, capLocal.max.y, capLocal.center.z));
        _pour.LiquidColor = _pour.PourParticlesColor = ReGeneItems.ReagentColor(runtime.ReagentId);
        _pour.LiquidType = runtime.ReagentId; _pour.OnlyEmptyOverFillable = true;
        // _volume has a floor of 0.1 L so that Receive and Sync never divide by zero or scale by
        // nothing.
        _pour.AngleFromUpToPour = 50f; _volume = Math.Max(.1f, _pour.DefaultLiquid_L);
        _pour.LiquidCapacity_L = _volume;
        // On resume the bottle holds only what is left. For example, 0.5 L with Pour at 0.4 leaves
        // 0.3 L.
        _pour.DefaultLiquid_L = _volume * (1 - batch.Pour);
        bottle.ActivateModule<PourableModule>();

        Transform pickup = runtime.Model.Node("Interaction_MaryJane_Pour");
        Rigidbody modelBody = _pour.Draggable.Rb;
        _bottle.transform.rotation = runtime.Model.Root.transform.rotation;
        // The bench top lies at y = 0.814 in the model root's local space.
        float benchY = runtime.Model.Root.transform.TransformPoint(new Vector3(0f,
            .814f, 0f)).y;
        _bottleFloor = benchY + .003f;
        _pourPickedUp = false;
        _pickupBodyDepth = 0;
        _pickupMoving = false;
        // The staging spot is offset from the funnel's pickup node along the model's right and
        // forward axes, at bench height.
        Vector3 pose = pickup.position + runtime.Model.Root.transform.right * ReGenePourViewRules.StagingOffset
            + runtime.Model.Root.transform.forward * ReGenePourViewRules.StagingForwardOffset;
        pose.y = benchY;
        _bottle.transform.position = pose;
        MeshRenderer[] renderers = visual.GetComponentsInChildren<MeshRenderer>(false)
            .ToArray().Where(r => r.enabled).ToArray();
        if (renderers.Length == 0)
            throw new InvalidOperationException(ModText.T("Mary Jane has no visible bottle geometry."));
        // Rest the lowest visible point of the bottle just above the bench top.
        float minOffsetY = renderers.Min(r => r.bounds.min.y);
        const float benchClearanceY = .003f;
        _bottle.transform.position += Vector3.up *
            (benchY + benchClearanceY - minOffsetY);
        // Copies the moved transform into the rigidbody and clears its velocity before recording
        // the drag origin.
        modelBody.position = modelBody.transform.position;
        modelBody.rotation = modelBody.transform.rotation;
        modelBody.velocity = modelBody.angularVelocity = Vector3.zero;
        _pour.Draggable.Origin = modelBody.position;

        // _pourPlane is a child of the bottle body, so it moves with it; Grab sets its position to
        // each hit point.
        _plane!.position = modelBody.position;
        _plane.rotation = runtime.Model.Root.transform.rotation;
        _pourPlane = new GameObject("ReGene_BottleDragPlane").transform;
        _pourPlane.SetParent(modelBody.transform, false);
        _pourPlane.rotation = runtime.Model.Root.transform.rotation;
        _pour.Draggable.CustomDragPlane = _pourPlane;
        _pour.Draggable.DragProjectionMode = Draggable.EDragProjectionMode.FixedPlane;
        _pour.Draggable.RotationAxis = Draggable.ERotationAxis.World_Y;
        _pour.Draggable.RotationEnabled = true;
        _pour.Draggable.DisableGravityWhenDragged = true;
        _pour.Draggable.FlattenZOffset = false;
        _pour.Draggable.LocationRestrictionEnabled = false;
        _pour.Draggable.ClickableEnabled = false;
        modelBody.isKinematic = true; modelBody.interpolation = RigidbodyInterpolation.Interpolate;

        // The item's own colliders are disabled and replaced by one box fitted to the measured
        // bounds. MoveBottleToPourPlane reads that box's center and size.
        foreach (Collider collider in _bottle.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        Bounds bottleLocal = PseudoVialItems.Measure(modelBody.transform);
        _bottleCollider = modelBody.gameObject.AddComponent<BoxCollider>();
        _bottleCollider.center = bottleLocal.center; _bottleCollider.size = bottleLocal.size;
        // Kinematic 1.89 × 0.04 × 0.8 m slab that gives the released bottle a surface to rest on.
        GameObject table = new("ReGene_PourTable"); table.transform.SetParent(_session.Root.transform, false);
        table.transform.localPosition = ReGeneRegistration.Point(
            new Vector3(0f, .794f, 0f));
        Rigidbody tableBody = table.AddComponent<Rigidbody>();
        tableBody.isKinematic = true; tableBody.useGravity = false;
        table.AddComponent<BoxCollider>().size = new Vector3(1.89f, .04f, .8f);

        // The funnel target is a trigger sphere of MouthRadius at the pickup node, on the bottle
        // body's layer. It carries a Fillable that starts with an empty contents list and the
        // bottle's capacity.
        GameObject target = new("ReGene_FunnelReceiver");
        target.transform.SetParent(_session.Root.transform, false);
        target.transform.position = pickup.position; target.layer = modelBody.gameObject.layer;
        SphereCollider sphere = target.AddComponent<SphereCollider>();
        sphere.radius = ReGenePourViewRules.MouthRadius; sphere.isTrigger = true;
        _receiver = target.AddComponent<Fillable>();
        _receiver._contents_k__BackingField = new Il2CppSystem.Collections.Generic.List<Fillable.Content>();
        _receiver.LiquidCapacity_L = _volume;
        _receiver.FillableEnabled = true;

        // On a resumed batch the cap is already off. Otherwise the cap is detached to the root,
        // keeping its world pose, and becomes a rotation-frozen drag on _plane; Tick enables it.
        if (batch.CapRemoved) _cap.gameObject.SetActive(false);
        else {
            _cap.SetParent(_session.Root.transform, true);
            _capStart = _cap.position; _capDrag = ReGeneTask.Draggable(_cap.gameObject, _plane,
                Vector3.zero, new Vector3(.07f, .03f, .07f));
            _capDrag.Rb.constraints = RigidbodyConstraints.FreezeRotation;
            _capDrag.ClickableEnabled = false;
        }
        // The bottle's constraint is anchored to the session root's kinematic body.
        if (_pour.DraggableConstraint != null)
        {
            _pour.DraggableConstraint.Anchor = _session.Root.GetComponent<Rigidbody>();
            _pour.DraggableConstraint.SetContainer(_session.Root.transform);
            ConfigureJoint(_pour.DraggableConstraint);
        }
        // Physics.SyncTransforms makes the new poses visible to physics before the next step,
        // ahead of the camera move.
        _stream = new(_pour); Sync(_pour); IgnoreStationCollisions(_bottle);
        Physics.SyncTransforms();
        FocusPour();
    }

    /// <summary>
    /// Active only in Pour, with the cap removed, the pour unfinished and the bottle picked up at
    /// least once. A held bottle gets its depth corrected; a released bottle has any leftover depth
    /// motion cancelled.
    /// </summary>
    internal static void FixedTick()
    {
        if (Runtime == null || _pour == null) return;
        if (_session is not { Alive: true } || ReGeneRuntime.Saving || Time.timeScale <= 0 ||
            Runtime.Save.Batch is not { Phase: ReGenePhase.Pour, CapRemoved: true } batch ||
            batch.Pour >= 1 || !_pourPickedUp)
            return;
        try
        {
            if (_pour.Draggable.IsHeld) MoveBottleToPourPlane();
            else if (_pickupMoving) StopPickupDepth();
        }
        catch (Exception ex)
        {
            BrateVoMod.Log.Error("Seed reagent pickup paused with its batch retained: " + ex);
            Clear();
        }
    }

    /// <summary>
    /// Drives the held bottle toward _pickupBodyDepth along the camera ray through the grip point,
    /// so the grip stays on the same line of sight. All vectors are in model-root local space.
    /// </summary>
    private static void MoveBottleToPourPlane()
    {
        float fixedStep = Time.fixedDeltaTime;
        // The fixed step is a divisor below, so it must be finite and positive.
        if (!float.IsFinite(fixedStep) || fixedStep <= 0)
            return;
        Transform root = Runtime!.Model.Root.transform, camera =
            PlayerSingleton<PlayerCamera>.Instance.Camera.transform;
        Rigidbody body = _pour!.Draggable.Rb;
        Vector3 u = root.InverseTransformPoint(body.position);
        float advance = _pickupBodyDepth - u.z;
        // Within 0.1 mm of the target depth, the move is finished.
        if (Math.Abs(advance) < .0001f)
        {
            if (_pickupMoving) StopPickupDepth();
            return;
        }
        // _pourGrip is a local point. Scaling it by lossyScale and rotating it by the body
        // rotation gives its world offset from the body.
        Vector3 pc = root.InverseTransformPoint(camera.position), localGrip = Vector3.Scale(_pourGrip, body.transform.lossyScale);
        Vector3 held = root.InverseTransformPoint(body.position + body.rotation * localGrip);
        Vector3 direction = held - pc;
        // A ray that is nearly flat in z (|z| < 0.01) would blow up the division by direction.z.
        if (!float.IsFinite(direction.x) || !float.IsFinite(direction.y) ||
            !float.IsFinite(direction.z) || Math.Abs(direction.z) < .01f)
        {
            if (_pickupMoving) StopPickupDepth();
            return;
        }

        // Lowest point of the oriented bottle collider.
        Vector3 bottleCenter = body.position + body.rotation * Vector3.Scale(_bottleCollider!.center, body.transform.lossyScale);
        Vector3 bottleHalves = Vector3.Scale(_bottleCollider.size * .5f, body.transform.lossyScale);
        float localFloor = bottleCenter.y
            - Math.Abs((body.rotation * Vector3.right).y) * bottleHalves.x
            - Math.Abs((body.rotation * Vector3.up).y) * bottleHalves.y
            - Math.Abs((body.rotation * Vector3.forward).y) * bottleHalves.z;
        // PickupStep receives the remaining advance, the ray, the height above _bottleFloor and
        // the time step. Only the returned Z is used.
        System.Numerics.Vector3 step = ReGenePourViewRules.PickupStep(advance,
            new(direction.x, direction.y, direction.z), localFloor - _bottleFloor, fixedStep);
        // The body's current velocity, expressed in root-local axes.
        Vector3 currentU = root.InverseTransformPoint(body.position + body.velocity) - u;
        // The ray is scaled so that the added velocity changes local z by step.Z / fixedStep −
        // current z velocity. For example, with step.Z = 0.002, a step of 0.02 and a current z
        // velocity of 0.04, it adds 0.06 along z while x and y follow the ray.
        Vector3 planeVelocity = direction * ((step.Z / fixedStep - currentU.z) / direction.z);
        body.velocity += root.TransformVector(planeVelocity);
        // A non-zero step keeps the joint's z motion free until the move ends.
        _pickupMoving = step.Z != 0;
        if (_pour.DraggableConstraint != null)
            ConfigureJoint(_pour.DraggableConstraint);
    }

    /// <summary>
    /// Cancels the body's velocity along the model's forward axis by subtracting a multiple of the
    /// camera-to-grip ray, which leaves the point on its line of sight. When that ray has almost no
    /// forward component, the plain forward component is removed instead. The joints are then
    /// relocked.
    /// </summary>
    private static void StopPickupDepth()
    {
        Rigidbody body = _pour!.Draggable.Rb;
        Vector3 normal = Runtime!.Model.Root.transform.forward,
            u = body.position + body.rotation * Vector3.Scale(_pourGrip, body.transform.lossyScale)
            - PlayerSingleton<PlayerCamera>.Instance.Camera.transform.position;
        // depthVelocity is the ray's forward component, and it is the divisor below. Subtracting u
        // × (v·n / u·n) sets the remaining v·n to zero.
        float depthVelocity = Vector3.Dot(u, normal);
        body.velocity -= !float.IsFinite(depthVelocity) || Math.Abs(depthVelocity) < .01f ?
            normal * Vector3.Dot(body.velocity, normal) :
            u * (Vector3.Dot(body.velocity, normal) / depthVelocity);
        _pickupMoving = false;
        if (_pour.DraggableConstraint != null) ConfigureJoint(_pour.DraggableConstraint);
    }

    /// <summary>
    /// Frames the pour. It collects the bounding-box corners of the bottle, the same corners
    /// shifted to the funnel, its tipping extent, the cap and the reactor parts, and fits a camera
    /// to them. The camera is pitched 30°, its FOV is 50, both move over 0.4 s, and input is held
    /// off for 0.4 s.
    /// </summary>
    private static void FocusPour()
    {
        ReGeneModel model = Runtime!.Model;
        List<System.Numerics.Vector3> points = [];
        void add(Transform root)
        {
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(false))
                if (renderer.enabled)
                {
                    Bounds b = renderer.bounds;
                    // The bits of i pick − or + per axis. For example, i = 5 (binary 101) gives
                    // (+x, −y, +z).
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = b.center + Vector3.Scale(b.extents,
                            new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 l = model.Root.transform.InverseTransformPoint(p);
                        points.Add(new(l.x, l.y, l.z));
                    }
                }
        }
        add(_bottleVisual!);
        Vector3 pourLocal = model.Root.transform.InverseTransformPoint(_pour!.PourPoint.position);
        Vector3 pickupLocal = model.Root.transform.InverseTransformPoint(model.Node("Interaction_MaryJane_Pour").position);
        System.Numerics.Vector3 pour = new(pourLocal.x, pourLocal.y, pourLocal.z),
            pickup = new(pickupLocal.x, pickupLocal.y, pickupLocal.z);
        System.Numerics.Vector3 offset = ReGenePourViewRules.PickupOffset(pour, pickup);
        // TippingBounds sees only the bottle's own corners, because the shifted copies and the
        // other parts are appended afterwards.
        System.Numerics.Vector3[] tipping = ReGenePourViewRules.TippingBounds(points, pour, pickup);
        points.AddRange(points.Select(p => p + offset).ToArray());
        points.AddRange(tipping);
        if (_cap is { } cap && cap.gameObject.activeSelf) add(cap);
        add(model.Node("Additive funnel")); add(model.Node("Reactor glass")); add(model.Node("Reactor lid"));
        add(model.Node("Reactor lab base"));
        add(model.Node("Reaction_Agitator"));

        PlayerCamera player = PlayerSingleton<PlayerCamera>.Instance;
        ReGenePourViewRules.View chosen = ReGenePourViewRules.Frame(pickup, points, player.Camera.aspect);
        // Keep a 30-degree downward tilt.
        Quaternion rotation = model.Root.transform.rotation * Quaternion.Euler(30, 0, 0);
        player.OverrideTransform(model.Root.transform.TransformPoint(
            new(chosen.Position.X, chosen.Position.Y, chosen.Position.Z)), rotation, .4f, false);
        player.OverrideFOV(50f, .4f);
        _readyAt = Time.time + .4f;
        BrateVoMod.Log.Msg($"Mary Jane pour camera: distance={chosen.Distance:0.00}m, FOV=50; bottle and funnel framed.");
    }

    /// <summary>
    /// Applies only to the current bottle's constraint. It re-anchors the joints at the body's
    /// present pose.
    /// </summary>
    internal static void ConfigureJoint(DraggableConstraint constraint)
    {
        if (_pour == null || constraint != _pour.DraggableConstraint) return;
        Rigidbody body = _pour.Draggable.Rb;
        ConfigureJointAt(constraint, body.position, body.rotation);
    }

    /// <summary>
    /// Connects every ConfigurableJoint on the bottle to the session anchor at the given pose, so
    /// the joint starts without offset. Joint x and y are free, and z is locked except during a
    /// depth move. Rotation is allowed only about joint z, up to 175°.
    /// </summary>
    private static void ConfigureJointAt(DraggableConstraint constraint, Vector3 position,
        Quaternion rotation)
    {
        Rigidbody body = _pour!.Draggable.Rb;
        constraint.Anchor = _session!.Root.GetComponent<Rigidbody>();
        constraint.AlignUpToContainerPlane = false;
        constraint.ClampUpDirection = true;
        constraint.ProportionalZClamp = false;
        constraint.UpDirectionMaxDifference = 175f;
        foreach (ConfigurableJoint joint in body.GetComponents<ConfigurableJoint>())
        {
            joint.connectedBody = constraint.Anchor;
            joint.autoConfigureConnectedAnchor = false;
            // The joint anchor is converted from body space (scaled, rotated and offset) to world,
            // then into the anchor body's local space.
            joint.connectedAnchor = constraint.Anchor.transform.InverseTransformPoint(
                position + rotation * Vector3.Scale(joint.anchor, body.transform.lossyScale));
            joint.xMotion = joint.yMotion = ConfigurableJointMotion.Free;
            joint.zMotion = _pickupMoving ? ConfigurableJointMotion.Free
                : ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = ConfigurableJointMotion.Locked;
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            SoftJointLimit limit = joint.angularZLimit;
            limit.limit = 175f;
            joint.angularZLimit = limit;
        }
    }

    /// <summary>
    /// Runs on entering Draw, Transfer or Inject. The first call creates the syringe and plunger
    /// drags, the plane and the camera view. Every call re-poses the syringe from the batch and
    /// sets each body's kinematic state, joint and clickability for the phase.
    /// </summary>
    private static void SetupSyringe(ReGenePhase phase)
    {
        ReGeneRuntime runtime = Runtime!;
        ReGeneBatch batch = runtime.Save.Batch!;
        ReGeneModel model = runtime.Model;
        Transform body = model.Node("Transfer_Syringe"), plunger = model.Node("Transfer_Plunger");
        Transform reactorBay = model.Node("Syringe_Reactor_Dock"), machineBay = model.Node("Syringe_Machine_Dock");
        // Door 1 stays open until the syringe is seated for injection.
        model.Door(1, phase != ReGenePhase.Inject || !_seated);
        if (_syringeDrag == null)
        {
            model.SyringeOwned = true;
            model.RenderSyringeMechanism(batch);
            // Resuming at Inject starts the syringe already in the machine bay and already seated.
            Transform start = phase == ReGenePhase.Inject ? machineBay : reactorBay;
            body.SetPositionAndRotation(start.position, start.rotation);
            if (phase == ReGenePhase.Inject) { _seatFrom = body.position; _seatRotation = body.rotation;
                _seatTime = ReGeneSyringeMotion.SeatDuration; _seated = true; model.Door(1, false); }
            // The plane's forward is horizontal and perpendicular to the line between the bays, so
            // drags run in the vertical plane through both docks.
            Vector3 direction = machineBay.position - reactorBay.position; direction.y = 0;
            _plane!.position = reactorBay.position;
            _plane.rotation = Quaternion.LookRotation(Vector3.Cross(direction.normalized, Vector3.up), Vector3.up);
            // Component pointers are taken before and after each Draggable call. The difference
            // identifies what that call added, and those components are recorded in
            // SyringeComponents for Clear.
            HashSet<nint> prior = body.GetComponents<Component>().ToArray().Select(c => c.Pointer).ToHashSet();
            _syringeDrag = ReGeneTask.Draggable(body.gameObject, _plane, new(0, .16f, 0), new(.08f, .25f, .08f));
            SyringeComponents.AddRange(body.GetComponents<Component>().ToArray().Where(c => !prior.Contains(c.Pointer)));
            _syringeBody = _syringeDrag.Rb;
            prior = plunger.GetComponents<Component>().ToArray().Select(c => c.Pointer).ToHashSet();
            _plungerDrag = ReGeneTask.Draggable(plunger.gameObject, _plane, new(0, .311f, 0), new(.095f, .025f, .08f));
            SyringeComponents.AddRange(plunger.GetComponents<Component>().ToArray().Where(c => !prior.Contains(c.Pointer)));
            _plungerBody = _plungerDrag.Rb;
            IgnoreStationCollisions(body.gameObject);
            // The camera sits 1.1 m back along the model's −forward axis from a point 0.2 m above
            // the bays' midpoint, lifted a further 0.35 m, and looks at that point.
            Vector3 center = (reactorBay.position + machineBay.position) * .5f + Vector3.up * .2f;
            Vector3 pose = center - runtime.Model.Root.transform.forward * 1.1f + Vector3.up * .35f;
            _session!.Focus(pose, Quaternion.LookRotation(center - pose, Vector3.up));
        }

        // Plunger height is the draw fraction minus the injected stroke. For example, with Draw at
        // 1 and a stroke of 0.25, the height is 0.75 of StrokeLength.
        float plungerHeight = batch.Draw * (1f - ReGeneSyringeMotion.Stroke(batch.Inject));
        // The bodies are made kinematic while being teleported so that physics does not push back.
        _syringeBody!.isKinematic = true; _plungerBody!.isKinematic = true;
        plunger.localPosition = new(0, ReGeneSyringeMotion.StrokeLength * plungerHeight, 0);
        plunger.localRotation = Quaternion.identity;
        _syringeBody.position = body.position; _syringeBody.rotation = body.rotation;
        _plungerBody.position = plunger.position; _plungerBody.rotation = plunger.rotation;
        // Created once. The joint lets the plunger slide only along the syringe's y, within 0.0675
        // either side of the connected anchor at 0.0675, with no rotation.
        if (_plungerJoint == null)
        {
            _plungerJoint = plunger.gameObject.AddComponent<ConfigurableJoint>();
            SyringeComponents.Add(_plungerJoint);
            _plungerJoint.connectedBody = _syringeBody; _plungerJoint.autoConfigureConnectedAnchor = false;
            _plungerJoint.anchor = Vector3.zero;
            _plungerJoint.connectedAnchor = new(0, .0675f, 0);
            _plungerJoint.xMotion = _plungerJoint.zMotion = ConfigurableJointMotion.Locked;
            _plungerJoint.yMotion = ConfigurableJointMotion.Limited;
            _plungerJoint.angularXMotion = _plungerJoint.angularYMotion = _plungerJoint.angularZMotion = ConfigurableJointMotion.Locked;
            SoftJointLimit syringeTravel = _plungerJoint.linearLimit;
            syringeTravel.limit = .0675f; _plungerJoint.linearLimit = syringeTravel;
        }
        // The syringe is dynamic only in Transfer and the plunger only in Draw. The joint is
        // connected only during Draw, so the plunger is moved by code in the other phases.
        _syringeBody.isKinematic = phase != ReGenePhase.Transfer; _syringeBody.useGravity = false;
        _syringeBody.constraints = RigidbodyConstraints.FreezeRotation;
        if (!_syringeBody.isKinematic) _syringeBody.velocity = _syringeBody.angularVelocity = Vector3.zero;
        _syringeDrag!.ClickableEnabled = phase == ReGenePhase.Transfer;
        _plungerBody.isKinematic = phase != ReGenePhase.Draw; _plungerBody.useGravity = false;
        _plungerBody.constraints = RigidbodyConstraints.FreezeRotation;
        if (!_plungerBody.isKinematic) _plungerBody.velocity = _plungerBody.angularVelocity = Vector3.zero;
        _plungerJoint.connectedBody = phase == ReGenePhase.Draw ? _syringeBody : null;
        _plungerDrag!.ClickableEnabled = phase == ReGenePhase.Draw;
        // The thumb-plate highlight is created on the first Draw and reused afterwards.
        if (phase == ReGenePhase.Draw && _plungerHighlight == null)
            _plungerHighlight = new(model.Node("Transfer thumb plate"));
        _plungerHighlight?.Set(phase == ReGenePhase.Draw);
        SyringeFluid(plungerHeight);
    }

    /// <summary>
    /// Converts the plunger's height in syringe space into a fraction of StrokeLength. batch.Draw
    /// only ever grows, so pushing the plunger back does not undo progress. For example, y = 0.05
    /// with a StrokeLength of 0.1 gives 0.5, which is ignored if Draw is already 0.6.
    /// </summary>
    private static void CaptureDraw()
    {
        if (_setup != ReGenePhase.Draw || _plungerBody == null ||
            Runtime?.Save.Batch is not { Phase: ReGenePhase.Draw } batch) return;
        float fraction = Runtime.Model.Node("Transfer_Syringe").InverseTransformPoint(_plungerBody.position).y / ReGeneSyringeMotion.StrokeLength;
        if (float.IsFinite(fraction)) batch.Draw = Math.Max(batch.Draw, Mathf.Clamp01(fraction));
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. An entry is removed once Unity reports
    /// the body as null.
    /// </summary>
    private static void RetireSyringeBodies()
    {
        // Destroy retired bodies a frame later, once no drag or joint still holds them.
        for (int i = RetiredSyringeBodies.Count - 1; i >= 0; i--)
        {
            (Rigidbody? body, int frame) = RetiredSyringeBodies[i];
            // Destroy waits for a later frame than the retirement and for no Draggable or Joint
            // remaining on the object. The int.MaxValue frame stops a second Destroy call before
            // the body becomes null.
            if (body == null) RetiredSyringeBodies.RemoveAt(i);
            else if (Time.frameCount > frame && body.GetComponent<Draggable>() == null &&
                body.GetComponent<Joint>() == null)
            {
                Object.Destroy(body);
                RetiredSyringeBodies[i] = (body, int.MaxValue);
            }
        }
    }

    /// <summary>
    /// Scales the liquid's height to the fraction, e.g. 0.4 gives (1, 0.4, 1). At 0.001 or below,
    /// every axis shrinks to 0.001 and the object is hidden.
    /// </summary>
    private static void SyringeFluid(float fraction)
    {
        Transform liquid = Runtime!.Model.Node("Transfer syringe liquid");
        liquid.localScale = new(fraction <= .001f ? .001f : 1,
            Math.Max(.001f, fraction), fraction <= .001f ? .001f : 1);
        liquid.gameObject.SetActive(fraction > .001f);
    }

    /// <summary>
    /// Pairs every collider of go with every station collider, excluding itself, go's own children
    /// and anything under the session root such as the table, receiver and cap.
    /// </summary>
    private static void IgnoreStationCollisions(GameObject go)
    {
        foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            foreach (Collider other in Runtime!.Station.GetComponentsInChildren<Collider>(true))
                if (other != collider && !other.transform.IsChildOf(go.transform) &&
                    !other.transform.IsChildOf(_session!.Root.transform))
                    Physics.IgnoreCollision(collider, other, true);
    }

    /// <summary>
    /// The bottle branch ignores grabs until pouring is allowed. On the first grab it sets the
    /// depth target that lines the mouth up with the funnel. Every grab stores the grip, makes the
    /// body dynamic and moves the bottle's plane to the hit point.
    /// </summary>
    internal static void Grab(Draggable draggable, ref RaycastHit hit)
    {
        if (_plane != null && draggable == _pour?.Draggable)
        {
            if (Runtime?.Save.Batch is not { Phase: ReGenePhase.Pour, CapRemoved: true } heldBatch ||
                heldBatch.Pour >= 1f || ReGeneRuntime.Saving || Time.timeScale <= 0f ||
                Time.time < _readyAt || !draggable.ClickableEnabled)
                return;

            if (!_pourPickedUp)
            {
                Transform root = Runtime!.Model.Root.transform;
                Vector3 mouthLocalized = root.InverseTransformPoint(_pour!.PourPoint.position);
                Vector3 neckLocalized = root.InverseTransformPoint(
                    Runtime.Model.Node("Interaction_MaryJane_Pour").position);
                // Target depth = body z + (funnel z − mouth z). For example, a body at 0.30 with
                // the mouth at 0.35 and the funnel at 0.20 gives 0.15.
                _pickupBodyDepth = root.InverseTransformPoint(draggable.Rb.position).z +
                    neckLocalized.z - mouthLocalized.z;
                _pourPickedUp = true;
                Rigidbody held = draggable.Rb;
                held.velocity = held.angularVelocity = Vector3.zero;
            }

            _pourGrip = draggable.transform.InverseTransformPoint(hit.point);
            draggable.Rb.isKinematic = false;
            draggable.SetOriginalHitPoint(hit.point);
            _pourPlane!.position = hit.point;
            return;
        }

        // The other drags move the shared plane to the hit point, so dragging happens in a plane
        // through the grab point.
        if (_plane != null && (draggable == _capDrag ||
            draggable == _syringeDrag || draggable == _plungerDrag))
            _plane.position = hit.point;
    }

    /// <summary>
    /// Resets the bottle's level to capacity × (1 − Pour) and its colour from the batch. Other
    /// modules are ignored.
    /// </summary>
    internal static void Sync(PourableModule source)
    {
        if (source != _pour || Runtime?.Save.Batch is not { } batch) return;
        source.SetLiquidLevel(_volume * (1 - batch.Pour));
        source.LiquidColor = ReGeneItems.ReagentColor(Runtime.ReagentId);
        _stream?.Refresh(); _bottleGraphics!.Refresh(batch.Pour);
    }

    /// <summary>
    /// Tests the mouth's offset from the receiver against MouthRadius through
    /// RefineryRules.OverFunnel.
    /// </summary>
    private static bool OverFunnel()
    {
        if (_pour == null || _receiver == null) return false;
        Vector3 delta = _pour.PourPoint.position - _receiver.transform.position;
        return RefineryRules.OverFunnel(delta.x, delta.y, delta.z, ReGenePourViewRules.MouthRadius);
    }

    /// <summary>
    /// Returns true untouched for other modules. For the bottle, the receiver is targeted only
    /// while the pour is live, the bottle still has liquid and the mouth is over the funnel.
    /// Otherwise pouring state is zeroed, the stream is cleared, and the method returns false.
    /// </summary>
    internal static bool Prepare(PourableModule source)
    {
        if (source != _pour) return true;
        bool active = Runtime?.Save.Batch is { Phase: ReGenePhase.Pour, CapRemoved: true, Pour: < 1 } &&
            source.LiquidLevel > 0 && !ReGeneRuntime.Saving && Time.timeScale > 0f &&
            Time.time >= _readyAt && OverFunnel();
        source.activeFillable = active ? _receiver : null;
        source.timeSinceFillableHit = 0;
        if (active) return true;
        source._IsPouring_k__BackingField = false;
        source._NormalizedPourRate_k__BackingField = 0;
        _stream?.Clear();
        return false;
    }

    internal static bool Transfer(PourableModule source, ref float amount)
    {
        if (source != _pour) return true;
        // The approval is reset first, so a failed call cannot leave an earlier approval standing.
        _scope = false;
        if (!Prepare(source) || !source.IsPouring || !float.IsFinite(amount) || amount <= 0) return false;
        // Limit consumption to this receiver's remaining volume.
        amount = Math.Min(amount, Math.Min(source.LiquidLevel, _volume * (1 - Runtime!.Save.Batch!.Pour)));
        return _scope = amount > 0;
    }

    /// <summary>
    /// Books poured volume into batch.Pour only after an approved Transfer of the reagent's label.
    /// It always returns false for the session receiver and writes that receiver's contents itself.
    /// </summary>
    internal static bool Receive(Fillable target, string label, float volume, Color color)
    {
        if (target != _receiver) return true;
        if (!_scope || label != Runtime!.ReagentId || !float.IsFinite(volume) || volume <= 0)
            return false;
        ReGeneBatch batch = Runtime.Save.Batch!;
        // Each delivery adds min(volume, remaining) / _volume. For example, with _volume 0.5, Pour
        // 0.2 and 0.05 received, Pour becomes 0.3. Values of 0.999 or more snap to 1.
        batch.Pour = Math.Clamp(batch.Pour + Math.Min(volume, _volume * (1 - batch.Pour)) / _volume, 0, 1);
        if (batch.Pour >= .999f) batch.Pour = 1;
        target.contents.Clear();
        // The contents are replaced by a single entry holding the total poured so far.
        target.contents.Add(new Fillable.Content { Label = label, Volume_L = batch.Pour * _volume, Color = color });
        return false;
    }

    internal static void EndTransfer(PourableModule source)
    {
        if (source == _pour) _scope = false;
    }

    /// <summary>
    /// Deactivation hides the bottle at once, because Destroy is deferred. The cap is destroyed
    /// separately because it was reparented to the root.
    /// </summary>
    private static void DestroyBottle()
    {
        _stream?.Dispose(); _stream = null;
        if (_bottle != null) { _bottle.SetActive(false); Object.Destroy(_bottle); }
        if (_receiver != null) Object.Destroy(_receiver.gameObject);
        if (_cap != null) Object.Destroy(_cap.gameObject);
        _bottle = null; _pour = null; _receiver = null; _cap = null; _capDrag = null; _bottleLiquid = null;
        _bottleVisual = null; _bottleGraphics = null; _bottleCollider = null; _pourPlane = null;
        _pourGrip = default; _pickupBodyDepth = _bottleFloor = 0f; _pickupMoving = false;
        _pourPickedUp = false;
    }

    /// <summary>
    /// Reentry is guarded by _clearing. Each cleanup step goes to RefineryRules.Recover with a name
    /// and a warning delegate. Draw progress is captured first, before the bodies are frozen and
    /// the drags removed.
    /// </summary>
    internal static void Clear()
    {
        if (_clearing) return;
        _clearing = true;
        try
        {
            Action<string, Exception> warn = (step, ex) => BrateVoMod.Log.Warning(
                "MarryJane-O-Nator physical cleanup " + step + ": " + ex.Message);
            RefineryRules.Recover(warn, ("draw progress", CaptureDraw), ("drag", () => _session?.EndDrag()),
                ("plunger highlight", () => _plungerHighlight?.Dispose()),
                ("syringe body", () => { if (_syringeBody != null) _syringeBody.isKinematic = true; }),
                ("plunger body", () => { if (_plungerBody != null) _plungerBody.isKinematic = true; }),
                ("plunger joint", () => { if (_plungerJoint != null) _plungerJoint.connectedBody = null; }));
            // In reverse order of addition, drags are made unclickable and colliders disabled.
            // Rigidbodies are queued for RetireSyringeBodies rather than destroyed, and every
            // other component is destroyed.
            foreach (UnityEngine.Component component in SyringeComponents.AsEnumerable().Reverse())
                RefineryRules.Recover((step, ex) => BrateVoMod.Log.Warning(
                    "MarryJane-O-Nator syringe cleanup: " + ex.Message), ("component", () =>
                {
                    if (component == null) return;
                    Draggable? drag = component.TryCast<Draggable>(); if (drag != null) drag.ClickableEnabled = false;
                    Collider? collider = component.TryCast<Collider>(); if (collider != null) collider.enabled = false;
                    Rigidbody? body = component.TryCast<Rigidbody>();
                    if (body != null) RetiredSyringeBodies.Add((body, Time.frameCount));
                    else Object.Destroy(component);
                }));
            SyringeComponents.Clear();
            Action<string, Exception> cleanupWarn = (step, ex) =>
                BrateVoMod.Log.Warning("MarryJane-O-Nator physical cleanup " + step + ": " + ex.Message);
            // The model is told it no longer owns the syringe, then the bottle and the session are
            // disposed.
            RefineryRules.Recover(cleanupWarn,
                ("model", () => { if (Runtime != null) Runtime.Model.SyringeOwned = false; }),
                ("bottle", DestroyBottle), ("session", () => _session?.Dispose()));
        }
        finally
        {
            // The finally block resets every field even if a step threw, so Start can run again.
            // The saved batch is left as it is.
            Runtime = null; _session = null; _plungerDrag = null; _syringeDrag = null;
            _plungerBody = null; _syringeBody = null; _plungerJoint = null;
            _plungerHighlight = null; _setup = default; _plane = null;
            _lifted = _clearing = _scope = false; _seated = false; _seatTime = 0;
        }
    }
}
