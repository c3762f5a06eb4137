/*
 * Builds a dock on Manny's desk out of generated parts and runs the drag-to-dock interaction on
 * it. SonPhoneDock derives a desk-local layout from the desktop and computer box colliders. It
 * spawns cube parts, a socket transform, a hidden target outline and a cable line under one root,
 * and tracks its materials so Clear can destroy them. SonPhoneDockInteraction starts a native
 * task, hides Manny's renderers and takes over camera and input, then moves the phone with the
 * mouse each frame until SonPhoneDockRules reports a docked release. Every control change in
 * StartPlacement has its undo pushed onto a stack first, and Dispose drains that stack.
 */
#nullable enable

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using System;
using System.Collections.Generic;
using System.Linq;
using BrateVo;
using UnityEngine;

namespace BrateVo
{
    internal static class SonPhoneDock
    {
        private static Transform? _desk;
        private static GameObject? _root;
        private static GameObject? _highlight;
        /// <summary>
        /// Null until Ensure succeeds and again after Clear; Position and Rotation dereference it
        /// without a check, so read them only while a dock exists.
        /// </summary>
        internal static Transform? Socket { get; private set; }
        internal static Vector3 Position => Socket!.position;
        internal static Quaternion Rotation => Socket!.rotation;
        /// <summary>
        /// Every material made by Material() is added here so Clear destroys it along with the
        /// dock.
        /// </summary>
        private static readonly List<Material> Materials = new();

        internal static void Ensure(Transform desk)
        {
            // An existing dock is reused only if it was built for this same desk and still has a
            // socket; anything else is torn down and rebuilt.
            if (_root != null && _desk == desk && Socket != null) return;
            Clear();
            // Both colliders are found by fixed child paths under the desk; if either is missing,
            // Ensure throws before creating any object.
            var desktopBounds = desk.Find("ornate desk/Cube")?.GetComponent<BoxCollider>();
            var computerBounds = desk.Find("OldComputer/oldcomputer (1)/Computer")?.GetComponent<BoxCollider>();
            if (desktopBounds == null || computerBounds == null)
                throw new InvalidOperationException(BrateVo.ModText.T("Manny's desk/computer is not ready for the phone dock."));
            // Walks the eight corners of the desktop box collider, with bits 0, 1 and 2 of i
            // choosing the minus or plus half size on x, y and z. For example, i = 5 gives (+x,
            // -y, +z). Each corner goes from collider space to desk space, so min and max form a
            // desk-aligned box even if the collider is rotated.
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 world = desktopBounds.center + Vector3.Scale(desktopBounds.size * .5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 local = desk.InverseTransformPoint(desktopBounds.transform.TransformPoint(world));
                min = Vector3.Min(min, local); max = Vector3.Max(max, local);
            }
            // The layout math works on System.Numerics vectors, hence the N and U conversions;
            // Phone, AnchorProbe and Guide are used as desk-local points.
            var layout = SonMannyCableGeometry.Plan(N(min), N(max),
                N(desk.InverseTransformPoint(computerBounds.bounds.center)));
            _desk = desk;
            _root = new GameObject("SON_PhoneDock");
            _root.transform.SetParent(desk, false);
            _root.transform.localPosition = U(layout.Phone) + new Vector3(0f, -.0058f, 0f);
            // The root already exists at this point, so any throw from here on leaves it half
            // built unless the catch runs.
            try {
            Material shell = Material("SON_DockShell", new Color(.09f, .105f, .11f), .35f, .55f);
            Material felt = Material("SON_DockPad", new Color(.025f, .03f, .032f), 0f, .15f);
            Material target = Material("SON_DockConnector", new Color(.6f, .63f, .65f), .85f, .75f);
            // All parts are cube primitives placed in dock-root space: a base slab, a felt pad
            // whose top face lies at 0.016, two side rails at x = ±0.053, and a connector housing
            // with its metal connector toward +z.
            Part("Base", new Vector3(0, .007f, 0f), new Vector3(.118f, .014f, .202f), shell);
            Part("Pad", new Vector3(0, .015f, 0f), new Vector3(.091f, .002f, .174f), felt);
            Part("Left rail", new Vector3(-.053f, .019f, 0f), new Vector3(.009f, .025f, .191f), shell);
            Part("Right rail", new Vector3(.053f, .019f, 0f), new Vector3(.009f, .025f, .191f), shell);
            Part("Connector housing", new Vector3(0, .020f, .094f), new Vector3(.045f, .024f, .014f), shell);
            Part("Connector", new Vector3(0, .026f, .080f), new Vector3(.010f, .004f, .018f), target);
            var socket = new GameObject("PhoneSocket");
            socket.transform.SetParent(_root.transform, false);
            socket.transform.localPosition = new Vector3(0, .023f, -.004f);
            // LookRotation(up, back) aims the socket's forward axis along the dock's up and its up
            // axis toward the dock's -z.
            socket.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.back);
            Socket = socket.transform;
            _highlight = new GameObject("DockTarget");
            _highlight.transform.SetParent(_root.transform, false);
            // The outline is a closed four-point loop 0.034 above the root, tracing a 0.122 by
            // 0.214 rectangle slightly larger than the 0.118 by 0.202 base, and stays inactive
            // until Highlight(true).
            var outline = _highlight.AddComponent<LineRenderer>();
            outline.useWorldSpace = false; outline.loop = true; outline.positionCount = 4;
            outline.startWidth = outline.endWidth = .0025f;
            outline.sharedMaterial = Material("SON_DockTarget", new Color(.2f, .95f, .42f), 0f, 0f, true);
            outline.SetPosition(0, new Vector3(-.061f, .034f, -.107f));
            outline.SetPosition(1, new Vector3(-.061f, .034f, .107f));
            outline.SetPosition(2, new Vector3(.061f, .034f, .107f));
            outline.SetPosition(3, new Vector3(.061f, .034f, -.107f));
            _highlight.SetActive(false);
            var cable = new GameObject("ComputerCable");
            cable.transform.SetParent(_root.transform, false);
            var line = cable.AddComponent<LineRenderer>();
            // With 33 points, t steps in 32 equal parts from 0 to 1, so the first and last points
            // lie exactly on the route's ends.
            line.useWorldSpace = false; line.positionCount = 33;
            line.startWidth = line.endWidth = .004f; line.numCapVertices = 4; line.numCornerVertices = 4;
            line.sharedMaterial = felt;
            // The cable starts at the point of the computer collider nearest the planned probe,
            // passes the planned guide, and ends at a fixed point just behind the connector
            // housing. All three are converted to dock-root space before routing, and Route is
            // also given Vector3.back.
            var computerSurface = desk.TransformPoint(U(layout.AnchorProbe));
            Vector3 start = _root.transform.InverseTransformPoint(computerBounds.ClosestPoint(computerSurface)),
                    guide = _root.transform.InverseTransformPoint(desk.TransformPoint(U(layout.Guide))),
                    connector = new Vector3(0f, .013f, .104f);
            for (int i = 0; i < line.positionCount; i++)
                line.SetPosition(i, U(SonMannyCableGeometry.Route(N(start), N(guide), N(connector),
                    N(Vector3.back), (float)i / (line.positionCount - 1))));
            }
            catch { Clear(); throw; } // Do not retain partial dock props on a failed preview.
        }
        private static Material Material(string name, Color color, float metallic, float smoothness, bool unlit = false)
        {
            // Both the lit and the unlit request fall back to the URP Lit shader; if neither
            // shader exists, the exception reaches Ensure's catch.
            var material = new Material(Shader.Find(unlit ? "Unlit/Color" : "Standard")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? throw new InvalidOperationException("The dock material shader is unavailable.")) { name = name, color = color };
            Materials.Add(material);
            // Each property is set only when the chosen shader has it, so the same call serves
            // Standard (_Glossiness) and URP Lit (_BaseColor, _Smoothness).
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            return material;
        }
        private static void Part(string name, Vector3 position, Vector3 size, Material material)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name; part.transform.SetParent(_root!.transform, false);
            part.transform.localPosition = position; part.transform.localScale = size;
            // The primitive's collider is destroyed, so the dock parts do not block raycasts or
            // physics.
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
        internal static void Highlight(bool show) { if (_highlight != null) _highlight.SetActive(show); }
        internal static void Clear()
        {
            // The root is deactivated first because Destroy only takes effect at the end of the
            // frame, and this way the old dock vanishes at once.
            if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            // Preview materials are disposed with the dock.
            foreach (var material in Materials) if (material != null) UnityEngine.Object.Destroy(material);
            Materials.Clear();
            _root = _highlight = null; Socket = null; _desk = null;
        }
        private static System.Numerics.Vector3 N(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
        private static UnityEngine.Vector3 U(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// Start can succeed at most once per instance: after Dispose or FinishPlacement, _stopping
    /// stays true and a new Start throws.
    /// </summary>
    internal sealed class SonPhoneDockInteraction : IDisposable
    {
        private readonly GameObject _phone;
        private readonly Action _cancel;
        private Il2CppScheduleOne.PlayerTasks.Task? _task;
        /// <summary>
        /// The task counts as alive only if it is active and is the manager's current task,
        /// compared by native pointer instead of by wrapper object.
        /// </summary>
        internal bool Alive => _task != null && _task.TaskActive &&
            Owns(Singleton<TaskManager>.Instance?.CurrentTask);
        private bool Owns(Il2CppScheduleOne.PlayerTasks.Task? task) =>
            _task != null && task?.Pointer == _task.Pointer;
        private readonly SonPhoneDockRules.Placement _placement = new();
        /// <summary>
        /// Holds the undo actions from StartPlacement until Dispose hands them to
        /// SonMannyHandoffRules.Drain.
        /// </summary>
        private readonly Stack<Action> _restore = new();
        private readonly SonMannyDockVisibility _mannyVisibility = new();
        private bool _stopping;
        internal SonPhoneDockInteraction(GameObject phone, Action cancel) { _phone = phone; _cancel = cancel; }
        /// <summary>
        /// _hasMoved stays false until a mouse ray hits the port plane during an armed drag, and a
        /// missed release clears it again; while it is false, LateUpdate holds the phone in front
        /// of the camera.
        /// </summary>
        private bool _started, _hasMoved;
        /// <summary>
        /// Placement may arm only once this unscaled time has passed.
        /// </summary>
        private float _readyAt;
        private Vector3 _target;
        internal void Start()
        {
            // A failure anywhere in setup disposes, so the undo stack restores whatever had
            // already been changed before the exception propagates.
            if (_started) return;
            if (_stopping) throw new InvalidOperationException(BrateVo.ModText.T("The phone placement interaction has ended."));
            try { StartPlacement(); }
            catch { Dispose(); throw; }
        }
        private void StartPlacement()
        {
            var manager = Singleton<TaskManager>.Instance;
            // Refuses to start while any task runs, so this interaction never takes over another
            // task's controls.
            if (manager == null || manager.IsTaskActive)
                throw new InvalidOperationException(BrateVo.ModText.T("Finish the current task before docking your phone."));
            Il2CppScheduleOne.NPCs.NPC? manny = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.ToArray()
                .FirstOrDefault(n => n != null && n.ID == "manny_oakfield");
            if (manny == null) throw new InvalidOperationException(BrateVo.ModText.T("Manny is unavailable for phone placement."));
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            // Look, equipping and cursor state are captured before anything changes, so the undos
            // can put them back.
            bool look = camera.CanLook, equip = inventory.EquippingEnabled;
            bool visible = Cursor.visible; CursorLockMode cursor = Cursor.lockState;
            // The undos skip restoring input while another task or a dialogue is active, so they
            // do not fight whatever now owns the controls. Camera and inventory undos also skip if
            // those player singletons have been replaced.
            bool OtherTaskActive() => manager != null && manager.CurrentTask != null &&
                manager.CurrentTask.TaskActive && !Owns(manager.CurrentTask);
            bool InputBusy() => OtherTaskActive() || Il2CppScheduleOne.Dialogue.DialogueHandler.ActiveDialogue != null;
            bool OwnsCamera() => camera != null && camera == PlayerSingleton<PlayerCamera>.Instance;
            _restore.Push(() =>
            {
                if (OwnsCamera() && !InputBusy()) { Cursor.visible = visible; Cursor.lockState = cursor; }
            });
            _restore.Push(() => { if (inventory != null && inventory == PlayerSingleton<PlayerInventory>.Instance &&
                !InputBusy()) inventory.SetEquippingEnabled(equip); });
            _restore.Push(() => { if (OwnsCamera() && !InputBusy())
                { if (cursor == CursorLockMode.Locked) camera.LockMouse(true); else camera.FreeMouse(true); } });
            _restore.Push(() => { if (OwnsCamera() && !InputBusy()) camera.SetCanLook(look); });
            _restore.Push(() => { if (OwnsCamera() && !InputBusy()) camera.StopFOVOverride(.25f); });
            _restore.Push(() => { if (OwnsCamera() && !InputBusy()) camera.StopTransformOverride(.25f, look, true); });
            _task = new() { _CurrentInstruction_k__BackingField = BrateVo.ModText.T("Place your phone on Manny's Desk") };
            // If the native task is stopped from outside, the cancel callback runs and the
            // interaction disposes. _stopping makes this a no-op once the interaction itself is
            // ending.
            _task.onTaskStop = (Il2CppSystem.Action)new Action(() =>
            {
                if (_stopping) return;
                try { _cancel(); } finally { Dispose(); }
            });
            _restore.Push(() => { if (manager != null && Owns(manager.CurrentTask)) manager.EndTask(); });
            _restore.Push(() => { if (OwnsCamera() && !OtherTaskActive()) camera.RemoveActiveUIElement(_task!.TaskName); });
            _restore.Push(() => { if (manager != null) _task!.RemoveFromDefaultParent(); });
            _restore.Push(() => { if (manager != null && _task!.TaskActive && !OtherTaskActive()) _task.StopTask(); });
            _mannyVisibility.Hide(manny.transform);
            // The task start and control changes come after every undo is pushed, so a throw here
            // is still fully undone by Start's catch.
            SonMannySequence.RunOwnedControls(() =>
            {
                manager.StartTask(_task);
                camera.SetCanLook(false);
                camera.FreeMouse(true);
                inventory.SetEquippingEnabled(false);
            });
            // If the task is not current and active after StartTask, setup fails and Start's catch
            // disposes.
            if (!Alive) throw new InvalidOperationException(BrateVo.ModText.T("The native phone docking task did not start."));
            // Straighten the camera onto the port from across the desk.
            var anchor = SonPhoneDock.Socket!; var port = anchor.position;
            // The camera sits 0.52 along the dock root's up and 0.56 along its forward from the
            // socket, looking at it with the dock's up as camera up.
            Vector3 view = port + anchor.parent.up * .52f + anchor.parent.forward * .56f;
            camera.OverrideTransform(view, Quaternion.LookRotation(port - view, anchor.parent.up), .25f, false);
            camera.OverrideFOV(45f, .25f);
            _readyAt = Time.unscaledTime + .35f;  // let the camera finish arriving before the drag arms
            _started = true;
            SonPhoneDock.Highlight(true);
            // Calling LateUpdate here puts the phone into its held pose on the very first frame.
            LateUpdate();
        }
        internal bool Update()
        {
            // Returns true only on the frame the phone docks; nothing happens while the task is
            // gone or the game is paused.
            if (!Alive || Time.timeScale <= 0f)
                return false;
            bool start = Input.GetMouseButtonDown(0), active = Input.GetMouseButton(0), release = Input.GetMouseButtonUp(0);
            // Before arming, or when no drag is under way, the target is left unchanged.
            if (_placement.Armed && (start || _placement.Dragging))
            {
                // Host the drag on the port's own plane.
                var socket = SonPhoneDock.Socket!;
                var surface = new Plane(socket.parent.up, socket.position);
                var ray = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.Camera.ScreenPointToRay(Input.mousePosition);
                if (surface.Raycast(ray, out float distance) && distance > 0f)
                {
                    Vector3 local = socket.parent.InverseTransformPoint(ray.GetPoint(distance));
                    // The hit is clamped to ±0.24 on x and ±0.20 on z around the dock root and
                    // pinned to the socket height of 0.023, so the target stays beside the dock.
                    local.x = Mathf.Clamp(local.x, -.24f, .24f);
                    local.y = .023f; local.z = Mathf.Clamp(local.z, -.20f, .20f);
                    _target = socket.parent.TransformPoint(local);
                    _hasMoved = true;
                }
            }
            var socketParent = SonPhoneDock.Socket!.parent;
            // The fit uses the phone's offset from the socket in dock-root axes. For example, 0.02
            // to the side, 0.01 too high and 5 degrees of tilt fits, but 0.04 to the side does
            // not, because HalfWidth is 0.035. A phone that was never dragged never fits.
            Vector3 offset = socketParent.InverseTransformPoint(_phone.transform.position) - socketParent.InverseTransformPoint(SonPhoneDock.Position);
            bool fits = _hasMoved && SonPhoneDockRules.Fits(new(offset.x, offset.y, offset.z),
                Quaternion.Angle(_phone.transform.rotation, SonPhoneDock.Rotation));
            // Ready turns true 0.35 after StartPlacement, and Placement.Update then arms only once
            // the mouse button is fully idle.
            bool docked = _placement.Update(Time.unscaledTime >= _readyAt, start, active, release, fits);
            if (docked)
            {
                // On docking, the phone snaps exactly onto the socket and the outline is hidden.
                _phone.transform.SetPositionAndRotation(SonPhoneDock.Position, SonPhoneDock.Rotation);
                SonPhoneDock.Highlight(false);
                return docked;
            }
            // A missed port ends the drag.
            if (release && _hasMoved) _hasMoved = false;
            return docked;
        }
        internal void LateUpdate()
        {
            // The phone is left alone before Start, once docked and while paused.
            if (!_started || _placement.Docked || _phone == null || Time.timeScale <= 0f) return;
            if (!_hasMoved)
            {
                // Grasp before the first drag.
                Transform head = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.Camera.transform;
                // The phone floats at a fixed offset right of, below and in front of the camera,
                // turned 180 degrees about the camera's vertical axis.
                _phone.transform.SetPositionAndRotation(head.TransformPoint(new(.15f, -.16f, .42f)), head.rotation * Quaternion.Euler(0, 180, 0));
                return;
            }
            if (_placement.Dragging)
            {
                // Rotation eases toward the socket at up to 240 degrees per second and position
                // toward the target at up to 1.2 per second, both on unscaled time.
                _phone.transform.rotation = Quaternion.RotateTowards(_phone.transform.rotation, SonPhoneDock.Rotation,
                    240f * Time.unscaledDeltaTime);
                var anchorParent = SonPhoneDock.Socket!.parent;
                Vector3 next = Vector3.MoveTowards(_phone.transform.position, _target, 1.2f * Time.unscaledDeltaTime);
                // Every collider corner stays above the deck top.
                Vector3 local = anchorParent.InverseTransformPoint(next);
                Vector3 up = anchorParent.InverseTransformDirection(_phone.transform.up);
                Vector3 right = anchorParent.InverseTransformDirection(_phone.transform.right);
                Vector3 forward = anchorParent.InverseTransformDirection(_phone.transform.forward);
                // extent is the phone's half-height along the dock's up at its current tilt, from
                // half sizes 0.085, 0.05 and 0.007 on its up, right and forward axes. Lying flat
                // like the socket, with forward along the dock's up, gives 0.007, so the centre
                // stays at least 0.023 above the root. That equals the socket height, with the pad
                // top at 0.016.
                float extent = .085f * Mathf.Abs(up.y) + .05f * Mathf.Abs(right.y)
                    + .007f * Mathf.Abs(forward.y);
                local.y = Mathf.Max(local.y, .016f + extent);
                _phone.transform.position = anchorParent.TransformPoint(local);
            }
        }
        internal void FinishPlacement()
        {
            // Only a docked phone on a still-current task can be finished.
            if (!_placement.Docked || !Alive) throw new InvalidOperationException(BrateVo.ModText.T("The phone has not been docked."));
            // Manny's renderers come back before the task completes. With _stopping set and
            // onTaskStop cleared, completion cannot reach the cancel callback, and Dispose still
            // runs if Success throws.
            _mannyVisibility.Dispose();
            _stopping = true;
            _task!.onTaskStop = null;
            try { SonMannySequence.RunOwnedControls(() => _task!.Success()); }
            finally { Dispose(); }
        }
        public void Dispose()
        {
            // Set first so that, if the undos stop the task, its onTaskStop callback returns early
            // instead of re-entering Dispose.
            _stopping = true;
            try { _mannyVisibility.Dispose(); }
            finally
            {
                SonPhoneDock.Highlight(false);
                // Restore synchronously while this interaction's ownership still exists.
                SonMannySequence.RunOwnedControls(() => SonMannyHandoffRules.Drain(_restore,
                    ex => global::BrateVo.SonProgressionHooks.Report("phone dock task cleanup", ex)));
                // Undo failures go to the reporter passed to Drain. If any undo is still on the
                // stack, Dispose throws before clearing _task, so a later Dispose can retry the
                // remaining entries.
                if (_restore.Count != 0) throw new InvalidOperationException(BrateVo.ModText.T("Phone docking controls are still restoring."));
                _task = null; _started = false;
            }
        }
    }
}
