/*
 * Runs a staged handoff in which the player, talking to Manny near a particular desk, hands over
 * their phone. A dialogue choice is added to Manny's controller, and choosing it moves the
 * sequence to Pending. On a later frame the open conversation is ended and the native phone is
 * hidden behind a mesh copy placed by a dock interaction. A working line follows, then a built-in
 * explanation conversation. Before each change, the prior player movement, Manny's combat, phone
 * and dialogue-control state are captured as undo actions, which Clear drains before returning to
 * Idle. Update and LateUpdate must be driven every frame, and the external hooks read the same
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.State;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace BrateVo;

static class SonMannySequence {
  /// <summary>
  /// Flow is Idle, then Pending (RequestStart), Docking (Begin), Download (placement finished),
  /// Explain (after the working line) and Restoring. Clear sets Restoring, and only a fully
  /// successful Clear moves it back to Idle.
  /// </summary>
  enum Stage { Idle, Pending, Docking, Download, Explain, Restoring }
  /// <summary>
  /// Records the movement component, local player, handler and conversation in effect when Manny's
  /// generic conversation opened, plus the CanMove value to give back later. AcquirePlayerMovement
  /// refuses to start unless every one of them still matches.
  /// </summary>
  sealed record MovementSnapshot(
      PlayerMovement Movement, Player Player, DialogueHandler Handler,
      Conversation Dialogue, bool CanMove);
  /// <summary>
  /// CancelWithFeedback shows PlayerMessage in Manny's worldspace line instead of the generic
  /// failure text, while the base message goes to the error report.
  /// </summary>
  sealed class HandoffUnavailableException(string detail, string playerMessage) : InvalidOperationException(detail) {
    internal string PlayerMessage { get; } = playerMessage;
  }
  static Stage _stage;
  static NPC _manny;
  static DialogueController _controller;
  static DialogueController.DialogueChoice _choice;
  static UnityAction _chosen;
  static string _returnChoiceGuid;
  static Conversation _explanation;
  static Transform _desk;
  static SonPhoneDockInteraction _interaction;
  static GameObject _prop;
  /// <summary>
  /// Undo actions for the docking work: destroying the prop and the cover material, and disposing
  /// the interaction. Clear drains them through SonMannyHandoffRules.Drain.
  /// </summary>
  static readonly Stack<Action> Restore = [];
  /// <summary>
  /// Undo actions for camera, cursor and inventory state, pushed by CaptureDialogueControls and
  /// drained by ReleaseDialogueControls.
  /// </summary>
  static readonly Stack<Action> DialogueRestore = [];
  static Phone _phone;
  static CombatBehaviour _combat;
  static GameObject _combatWeapon;
  static Action _restoreCombat;
  static Action _restorePhone;
  /// <summary>
  /// True only while _restorePhone runs, so BlocksPhone lets the restore's own phone writes
  /// through.
  /// </summary>
  static bool _restoringPhone;
  /// <summary>
  /// Unscaled time after which a sequence left in Restoring tries Clear again.
  /// </summary>
  static float _retryCleanupAt;
  static Conversation _pendingDialogue;
  static DialogueHandler _sequenceHandler;
  static MovementSnapshot _movementSnapshot;
  /// <summary>
  /// _writingMovement marks CanMove writes made by this class so ObserveMovementWrite does not
  /// treat them as outside writes. _externalMovementBlocked remembers that another system asked for
  /// a lock while the hold was active.
  /// </summary>
  static bool _movementHeld, _writingMovement, _externalMovementBlocked;
  static float _started, _stageStarted;
  static bool _cleaning, _restorationFailed, _workingLineVisible;
  const string WorkingLine = "Give me a second. This network isn't exactly advertised.";
  /// <summary>
  /// Frame of the choice. Pending waits until a later frame before acting.
  /// </summary>
  static int _pendingFrame;
  /// <summary>
  /// Stays true through Restoring and during any Clear pass, so the phone is not handed back while
  /// undo actions remain.
  /// </summary>
  internal static bool OwnsPhone => _stage != Stage.Idle || _cleaning;
  internal static bool BlocksPhone(Phone phone) =>
    OwnsPhone && phone == _phone && !_restoringPhone;

  /// <summary>
  /// Called repeatedly. It makes sure the dock exists at the desk, then decides whether the choice
  /// is registered and whether it is enabled.
  /// </summary>
  internal static void EnsureDialogue() {
    if (SonProgression.Active) {
      try {
        FindDesk();
        if (_desk != null) SonPhoneDock.Ensure(_desk);
      } catch (Exception ex) {
        SonProgressionHooks.Report("Manny phone dock", ex);
        if (_choice != null) _choice.Enabled = false;
        return;
      }
    }
    // The choice stays hidden when progression is inactive, the player is not invited, or the
    // phone is already installed.
    if (!SonProgression.Active || !SonService.Save.Unlock.Invited ||
        SonService.Save.Unlock.PhoneInstalled) {
      if (_choice != null) _choice.Enabled = false;
      return;
    }
    // Reacquire registry state so scene reloads cannot leave a dead NPC behind.
    NPC manny = _manny != null
        ? _manny
        : NPCManager.NPCRegistry.ToArray().FirstOrDefault(n =>
            n != null && n.ID == "manny_oakfield");
    if (manny == null) return;
    // Rebuilds when Manny's instance changed or the controller or choice was lost. RemoveDialogue
    // first cancels any sequence and detaches the old listener.
    if (_manny != manny || _controller == null || _choice == null) {
      RemoveDialogue();
      _manny = manny;
      FindDesk();
      if (_desk != null) SonPhoneDock.Ensure(_desk);
      _controller = manny.GetComponentInChildren<DialogueController>(true);
      if (_controller == null) return;
      // Wraps the managed RequestStart as an Il2Cpp UnityAction. It is kept in _chosen so
      // RemoveDialogue can remove the same listener.
      _chosen = DelegateSupport.ConvertDelegate<UnityAction>((Action)RequestStart);
      _choice = new DialogueController.DialogueChoice {
        ChoiceText = ModText.T("I brought my phone"), Enabled = false,
        ShowWorldspaceDialogue = false, onChoosen = new UnityEvent(), Priority = 15
      };
      _choice.onChoosen.AddListener(_chosen);
      // The game re-asks this check when showing choices. SafeEligible turns exceptions into
      // false, so a failing check hides the choice.
      _choice.shouldShowCheck = (DialogueController.DialogueChoice.ShouldShowCheck)((_) =>
          SafeEligible());
      _controller.AddDialogueChoice(_choice, 15);
    }
    _choice.Enabled = SafeEligible();
  }
  /// <summary>
  /// Needs an idle sequence, no save in progress, an invited player without the phone, and an
  /// active desk. Manny must stand within 5 units of it: 3 units passes, 6 fails.
  /// </summary>
  static bool Eligible() {
    if (!SonProgression.Active || SonTransactions.Saving || _stage != Stage.Idle ||
        _manny == null) return false;
    SonUnlockProgress p = SonService.Save.Unlock;
    if (!p.Invited || p.PhoneInstalled) return false;
    FindDesk();
    return _desk != null && _desk.gameObject.activeInHierarchy &&
        Vector3.Distance(_manny.transform.position, _desk.position) < 5f;
  }
  static bool SafeEligible() {
    try { return Eligible(); } catch (Exception ex) { SonProgressionHooks.Report("Manny choice", ex); return false; }
  }
  static float _nextDeskSearch;

  /// <summary>
  /// Keeps the first desk found. A failed search at unscaled time 10 blocks further attempts until
  /// 15.
  /// </summary>
  static void FindDesk() {
    if (_desk != null) return;
    // Searching the scene is expensive, so retry only infrequently.
    if (Time.unscaledTime < _nextDeskSearch) return;
    _nextDeskSearch = Time.unscaledTime + 5f;
    _desk = GameObject.Find("Map/Hyland Point/Region_Docks/Dark Market Area/Docks Warehouse/InteriorDisable/Mezzanine/Ornate Desk")?.transform;
    // The fallback scans every Transform for an exact "Ornate Desk" name under any ancestor whose
    // name contains the warehouse text.
    if (_desk == null)
      _desk = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t =>
          t.name == "Ornate Desk" && AncestorContains(t, "Docks Warehouse"));
  }
  /// <summary>
  /// Starts at the transform itself, so its own name counts. The match is a case-insensitive
  /// substring test.
  /// </summary>
  static bool AncestorContains(Transform transform, string name) {
    for (Transform current = transform; current != null; current = current.parent)
      if (current.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
    return false;
  }

  /// <summary>
  /// Entry point for the dialogue choice. It records the conversation open now so Update can end
  /// exactly that one on a later frame. It also resets _restorationFailed so only this run's
  /// failures block PhoneReturned.
  /// </summary>
  static void RequestStart() {
    if (!SafeEligible()) return;
    _phone = PlayerSingleton<Phone>.Instance;
    _sequenceHandler = _manny.DialogueHandler;
    _stage = Stage.Pending;
    _pendingDialogue = DialogueHandler.ActiveDialogue;
    _pendingFrame = Time.frameCount;
    _started = Time.time;
    _restorationFailed = false;
    AcquirePlayerMovement();
    AcquireMannyCombat();
  }

  /// <summary>
  /// Captures the enabled flag and weapon visibility before disarming, and the restore closure puts
  /// both back. Until cleanup runs, KeepMannyDisarmed reapplies the disarm on every Update.
  /// </summary>
  static void AcquireMannyCombat() {
    CombatBehaviour combat = _manny.Behaviour?.CombatBehaviour;
    if (combat == null) return;
    bool enabled = combat.enabled;
    GameObject weapon = combat.currentWeapon?.gameObject;
    bool visible = weapon != null && weapon.activeSelf;
    _combat = combat;
    _combatWeapon = weapon;
    _restoreCombat = () => {
      // If a reload destroyed either native object, there is no longer an
      // equipment state to restore.
      if (weapon != null) weapon.SetActive(visible);
      if (combat != null) combat.enabled = enabled;
    };
    KeepMannyDisarmed();
  }
  /// <summary>
  /// Compares native pointers, so two managed wrappers around the same Il2Cpp object still match.
  /// </summary>
  internal static bool OwnsCombat(Il2CppObjectBase combat) =>
      OwnsPhone && _combat != null && combat.Pointer == _combat.Pointer;
  static void KeepMannyDisarmed() {
    // Both writes are one-way only while the docking sequence owns the phone;
    // cleanup restores the captured state.
    if (_combat != null && _combat.enabled) _combat.enabled = false;
    if (_combatWeapon != null && _combatWeapon.activeSelf)
      _combatWeapon.SetActive(false);
  }
  /// <summary>
  /// Must run before the canvas opens, so CanMove is read before the dialogue locks it. Every call
  /// first drops the old snapshot, so one from an earlier conversation cannot be reused.
  /// </summary>
  internal static void CapturePlayerMovement(
      DialogueCanvas canvas, DialogueHandler handler) {
    if (OwnsPhone || canvas.IsOpen) return;
    _movementSnapshot = null;
    _externalMovementBlocked = false;
    // Capture only when the canvas opens for Manny's own generic conversation.
    if (_manny == null || _controller == null || _choice == null ||
        handler != _manny.DialogueHandler ||
        DialogueHandler.ActiveDialogue != _controller._genericConversation) return;

    PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
    Player player = Player.Local;
    if (movement == null || player == null) return;
    _movementSnapshot = new MovementSnapshot(movement, player, handler,
        _controller._genericConversation, movement.CanMove);
  }
  /// <summary>
  /// Throws when the snapshot is missing or belongs to another movement, player, handler or
  /// conversation, so a start without a trustworthy CanMove value is refused.
  /// </summary>
  static void AcquirePlayerMovement() {
    MovementSnapshot p = _movementSnapshot;
    if (p == null || p.Movement == null ||
        p.Movement != PlayerSingleton<PlayerMovement>.Instance ||
        p.Player != Player.Local || p.Handler != _sequenceHandler ||
        p.Dialogue != _pendingDialogue)
      throw new InvalidOperationException(ModText.T(
          "Manny's pre-dialogue movement state is unavailable. Reopen the conversation."));
    _movementHeld = true;
    WritePlayerMovement(false);
  }
  /// <summary>
  /// The finally block resets the flag even if the setter throws, so later outside writes are still
  /// observed.
  /// </summary>
  static void WritePlayerMovement(bool canMove) {
    _writingMovement = true;
    try {
      if (_movementSnapshot?.Movement != null)
        _movementSnapshot.Movement.CanMove = canMove;
    } finally { _writingMovement = false; }
  }
  /// <summary>
  /// Saves the previous flag and puts it back afterwards, so a nested call leaves an outer owned
  /// write still marked.
  /// </summary>
  internal static void RunOwnedControls(Action action) {
    bool previous = _writingMovement;
    _writingMovement = true;
    try { action(); }
    finally { _writingMovement = previous; }
  }
  /// <summary>
  /// Acts only on the held movement instance. A different component passed in is ignored.
  /// </summary>
  internal static void KeepPlayerStill(PlayerMovement movement = null) {
    if (!_movementHeld ||
        _movementSnapshot?.Movement == null ||
        (movement != null && movement != _movementSnapshot.Movement)) return;
    WritePlayerMovement(false);
  }
  /// <summary>
  /// A failure here cancels the sequence with the player-facing message instead of propagating.
  /// </summary>
  internal static void GuardPlayerMovement(PlayerMovement movement = null) {
    try { KeepPlayerStill(movement); } catch (Exception ex) { CancelWithFeedback("Manny movement lock", ex); }
  }
  /// <summary>
  /// Writes the remembered value only when no native lock applies. Example: CanMove was true, but
  /// another system blocked movement during the hold, so false is written. All hold state is
  /// cleared whether or not the write happened.
  /// </summary>
  static void ReleasePlayerMovement() {
    MovementSnapshot p = _movementSnapshot;
    if (_movementHeld && p != null && p.Movement != null && p.Player != null &&
        p.Movement == PlayerSingleton<PlayerMovement>.Instance &&
        p.Player == Player.Local) {
      // Restore only when no native authority currently locks movement.
      bool nativeLocked = DialogueHandler.ActiveDialogue != null ||
        StatePropertiesTransitionHandler._currentProperties.Movement ==
            StateProperties.EMovementState.Locked ||
        (Singleton<TaskManager>.Instance?.IsTaskActive ?? false) ||
        p.Player.IsArrested || p.Player.Health.CurrentHealth <= 0f;
      if (!nativeLocked) WritePlayerMovement(p.CanMove && !_externalMovementBlocked);
    }
    _movementHeld = false;
    _movementSnapshot = null;
    _externalMovementBlocked = false;
  }
  // While the sequence holds the player still, another system's movement write is remembered for the release
  // and kept from freeing the player now.
  internal static void ObserveMovementWrite(PlayerMovement movement, ref bool canMove) {
    if (_writingMovement || !_movementHeld || _movementSnapshot?.Movement == null ||
        movement != _movementSnapshot.Movement) return;
    _externalMovementBlocked = !canMove;
    canMove = false;
  }
  // Manny's explanation has one choice, "Got it."; choosing it ends the explanation here instead of in the
  // native dialogue graph, which has no node behind it.
  internal static bool ConsumeChoice(DialogueHandler handler, int choiceIndex) {
    if (_returnChoiceGuid == null || !OwnsDialogue(handler)) return false;
    if (choiceIndex == 0) handler.EndDialogue();
    return true;
  }
  /// <summary>
  /// Hides interaction prompts on anything under Manny's hierarchy while the sequence owns the
  /// phone.
  /// </summary>
  internal static bool HidesPrompt(InteractableObject target) =>
      OwnsPhone && _manny != null && target != null &&
      target.transform.IsChildOf(_manny.transform);
  /// <summary>
  /// Called every frame. The hold and disarm are reasserted before any abort check, so one outside
  /// write never lasts a full frame.
  /// </summary>
  internal static void Update() {
    if (_stage == Stage.Idle) return;
    if (_stage == Stage.Restoring) {
      // A failed cleanup pass still owns the phone until the retry time.
      if (Time.unscaledTime >= _retryCleanupAt) Clear();
      return;
    }
    try {
      KeepPlayerStill();
      KeepMannyDisarmed();
      // Abort conditions. The 120-second limit uses scaled time measured from RequestStart.
      if (!SonProgression.Active || SonTransactions.Saving || _manny == null ||
          Player.Local == null || Player.Local.IsArrested ||
          Player.Local.Health.CurrentHealth <= 0f || _manny.Health.IsDead ||
          Time.time - _started > 120f) { Clear(); return; }
      // Freeze the state machine while the game is paused.
      if (Time.timeScale <= 0f) return;
      if (_stage == Stage.Pending) {
        // Start one frame after the choice was made.
        if (Time.frameCount <= _pendingFrame) return;
        // A different conversation has replaced the one the choice came from, so the sequence
        // aborts.
        if (DialogueHandler.ActiveDialogue != null && DialogueHandler.ActiveDialogue != _pendingDialogue) {
          Clear();
          return;
        }
        // Ends the pending generic conversation. If any dialogue is still active afterwards, the
        // sequence aborts instead of beginning.
        if (_manny.DialogueHandler.IsDialogueInProgress &&
            DialogueHandler.ActiveDialogue == _pendingDialogue)
          _manny.DialogueHandler.EndDialogue();
        if (DialogueHandler.ActiveDialogue != null) { Clear(); return; }
        _pendingDialogue = null;
        Begin();
        return;
      }
      // The prop, phone and desk must exist, the player must stay within 7 units of the desk, and
      // Manny must remain active.
      if (_prop == null || _phone == null || _desk == null ||
          Vector3.Distance(Player.Local.transform.position, _desk.position) > 7f ||
          !_manny.gameObject.activeInHierarchy) { Clear(); return; }
      // Any dialogue other than the explanation cancels the sequence.
      if ((DialogueHandler.ActiveDialogue != null &&
           DialogueHandler.ActiveDialogue != _explanation) ||
          (_manny.DialogueHandler.IsDialogueInProgress &&
           (_stage != Stage.Explain || DialogueHandler.ActiveDialogue != _explanation)))
        { Clear(); return; }
      switch (_stage) {
        case Stage.Docking:
          if (_interaction == null || !_interaction.Alive) { Clear(); return; }
          // Update on the interaction reports true once the prop has been placed.
          if (_interaction.Update()) {
            _interaction.FinishPlacement();
            Next(Stage.Download);
          }
          break;
        case Stage.Download:
          // Download lasts WorkingLineSeconds of scaled time, the same duration the working line
          // is shown.
          if (Time.time - _stageStarted >= SonMannyHandoffRules.WorkingLineSeconds) Explain();
          break;
        case Stage.Explain:
          // The explanation has ended. Progression is told only when Clear reached Idle and no
          // restore failed during this run.
          if (!_manny.DialogueHandler.IsDialogueInProgress) {
            ReleaseDialogueControls();
            Clear();
            if (_stage == Stage.Idle && !_restorationFailed)
              SonProgression.PhoneReturned();
          }
          break;
      }
    } catch (Exception ex) {
      CancelWithFeedback("phone docking cancelled", ex);
    }
  }

  /// <summary>
  /// The handler is read before Clear nulls it. The 6-second line appears only when no dialogue is
  /// open, and errors while showing it are reported, not rethrown.
  /// </summary>
  static void CancelWithFeedback(string context, Exception exception) {
    DialogueHandler source = _sequenceHandler;
    SonProgressionHooks.Report(context, exception);
    Clear();
    try {
      if (source != null && SonProgression.Active &&
          DialogueHandler.ActiveDialogue == null)
        source.ShowWorldspaceDialogue(exception is HandoffUnavailableException reason ?
            reason.PlayerMessage : ModText.T("Couldn't connect your phone. Try talking to me again."), 6f);
    } catch (Exception feedbackError) {
      SonProgressionHooks.Report("Manny handoff feedback", feedbackError);
    }
  }

  /// <summary>
  /// Phone openability, open state and model visibility are captured into _restorePhone before any
  /// is changed. If CopyPhoneMeshes throws, Clear can still put them back.
  /// </summary>
  static void Begin() {
    if (_desk == null || _phone == null || _phone.phoneModel == null)
      throw new InvalidOperationException("Manny's desk or the native phone is unavailable.");
    SonPhoneDock.Ensure(_desk);
    Phone phone = _phone;
    bool wasOpenable = phone.isOpenable;
    bool wasOpen = phone.IsOpen;
    GameObject model = phone.phoneModel;
    bool wasVisible = model.activeSelf;
    _restorePhone = () => {
      if (phone == null) return;
      if (model != null) model.SetActive(wasVisible);
      phone._isOpenable_k__BackingField = wasOpenable;
      if (wasOpen && SonProgression.Active && DialogueHandler.ActiveDialogue == null)
        phone.SetIsOpen(true);
    };
    phone.SetIsOpen(false);
    phone._isOpenable_k__BackingField = false;
    model.SetActive(false);
    _prop = CopyPhoneMeshes(model);
    GameObject prop = _prop;
    // The prop's destroy action is pushed first, so the prop is removed even if the interaction
    // cannot be set up. The interaction receives Clear as its cancel callback.
    Restore.Push(() => { if (prop != null) { prop.SetActive(false); UnityEngine.Object.Destroy(prop); } });
    SonPhoneDockInteraction interaction = new(prop, Clear);
    _interaction = interaction;
    Restore.Push(() => { interaction.Dispose(); if (_interaction == interaction) _interaction = null; });
    interaction.Start();
    Next(Stage.Docking);
  }
  // Builds a prop holding only the phone's meshes, without its UI graphics.
  static GameObject CopyPhoneMeshes(GameObject source) {
    GameObject visual = new("SON_HandedPhone");
    try {
      // Turns the phone's local axes so its forward points along the prop's right and its up along
      // the prop's forward.
      Quaternion handedPropBasis = Quaternion.LookRotation(Vector3.right, Vector3.forward);
      foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true)) {
        MeshRenderer sourceRenderer = filter.GetComponent<MeshRenderer>();
        bool opaqueScreen = filter.name.Equals("Screen", StringComparison.OrdinalIgnoreCase);
        if (sourceRenderer == null || filter.sharedMesh == null) continue;
        if (!opaqueScreen && (!sourceRenderer.enabled || !filter.gameObject.activeSelf)) continue;

        GameObject child = new(filter.name);
        child.transform.SetParent(visual.transform, false);
        child.transform.localPosition = handedPropBasis *
            source.transform.InverseTransformPoint(filter.transform.position);
        child.transform.localRotation = handedPropBasis *
            Quaternion.Inverse(source.transform.rotation) * filter.transform.rotation;
        // Gives each part its size relative to the phone root. For example, a part with lossy
        // scale 0.02 on a root of 0.01 gets a local scale of 2.
        Vector3 sourceScale = source.transform.lossyScale;
        Vector3 childScale = filter.transform.lossyScale;
        child.transform.localScale = new Vector3(
            childScale.x / sourceScale.x, childScale.y / sourceScale.y,
            childScale.z / sourceScale.z);
        child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        MeshRenderer copiedRenderer = child.AddComponent<MeshRenderer>();
        if (opaqueScreen) {
          // Tries a built-in unlit shader, then the URP unlit one, and fails the copy if neither
          // exists.
          Shader opaqueShader = Shader.Find("Unlit/Color") ??
              Shader.Find("Universal Render Pipeline/Unlit") ??
              throw new InvalidOperationException("Opaque phone-screen shader is unavailable.");
          Material cover = new(opaqueShader) {
            name = "SON_Handoff_OpaqueScreen",
            // A dark opaque cover replaces the screen surface.
            color = new Color(0.025f, 0.035f, 0.045f, 1f),
            renderQueue = (int)RenderQueue.Geometry
          };
          // Sets the URP-specific color, opaque surface and depth-write properties only when the
          // shader has them.
          if (cover.HasProperty("_BaseColor")) cover.SetColor("_BaseColor", cover.color);
          if (cover.HasProperty("_Surface")) cover.SetFloat("_Surface", 0f); // Opaque
          if (cover.HasProperty("_ZWrite")) cover.SetFloat("_ZWrite", 1f);
          copiedRenderer.sharedMaterial = cover;
          // The runtime material is pushed to Restore, so Clear destroys it even if a later step
          // fails.
          Restore.Push(() => { if (cover != null) UnityEngine.Object.Destroy(cover); });
        } else {
          copiedRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
        }
      }
      // Measure the copied mesh set, then center and scale it.
      Il2CppArrayBase<MeshRenderer> renderers = visual.GetComponentsInChildren<MeshRenderer>();
      if (renderers.Length == 0) throw new InvalidOperationException("Native phone mesh is missing.");
      Bounds bounds = renderers[0].bounds;
      foreach (MeshRenderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
      // Example: a largest side of 0.34 gives a scale of 0.5, making the prop's largest side 0.17
      // units.
      float maximumDimension = Mathf.Max(bounds.size.x,
          Mathf.Max(bounds.size.y, bounds.size.z));
      if (maximumDimension <= 0f) throw new InvalidOperationException("Native phone mesh has empty bounds.");
      foreach (MeshRenderer renderer in renderers) renderer.transform.localPosition -= bounds.center;
      visual.transform.localScale = Vector3.one * (.17f / maximumDimension);
      return visual;
    } catch {
      UnityEngine.Object.Destroy(visual);
      throw;
    }
  }

  /// <summary>
  /// Stage timing uses scaled time, and entering Download shows the working line for its set
  /// duration.
  /// </summary>
  static void Next(Stage stage) {
    _stage = stage;
    _stageStarted = Time.time;
    if (stage == Stage.Download && _manny != null) {
      _workingLineVisible = true;
      _manny.DialogueHandler.ShowWorldspaceDialogue(ModText.T(WorkingLine), SonMannyHandoffRules.WorkingLineSeconds);
    }
  }
  /// <summary>
  /// Per-frame view update for the dock interaction. A failure cancels the sequence with feedback.
  /// </summary>
  internal static void LateUpdate() {
    try { _interaction?.LateUpdate(); }
    catch (Exception ex) { CancelWithFeedback("phone docking view", ex); }
  }

  /// <summary>
  /// Builds an in-memory conversation with one ENTRY node and one choice. The choice's GUID in
  /// _returnChoiceGuid is what lets ConsumeChoice claim it. Controls are captured and the stage
  /// moved to Explain before StartDialogue, so Update does not treat the opening dialogue as a
  /// foreign conversation.
  /// </summary>
  static void Explain() {
    if (_manny == null) throw new InvalidOperationException(ModText.T("Manny left the scene."));
    HideWorkingLine();
    _explanation = ScriptableObject.CreateInstance<Conversation>();
    _explanation.name = "SON_Manny_Explanation";
    _explanation.SetAllowExit(true);
    _explanation.NodeLinks = new Il2CppSystem.Collections.Generic.List<NodeLinkData>();
    _explanation.BranchNodeData = new Il2CppSystem.Collections.Generic.List<BranchNodeData>();
    _explanation.DialogueNodeData = new Il2CppSystem.Collections.Generic.List<DialogueNodeData>();
    _explanation.DialogueNodeData.Add(new DialogueNodeData {
      Guid = System.Guid.NewGuid().ToString(),
      DialogueNodeLabel = "ENTRY",
      DialogueText = ModText.T("The Network's a private group experimenting with new strains and production methods. We handle everything through the S.O.N. App. It's where you register your samples and get access to exclusive equipment, ingredients, and products you won't find anywhere else."),
      choices = new Il2CppReferenceArray<DialogueChoiceData>(1) {
        [0] = new DialogueChoiceData { Guid = _returnChoiceGuid = System.Guid.NewGuid().ToString(), ChoiceLabel = "SON_RETURN_PHONE", ChoiceText = ModText.T("Got it."), ShowWorldspaceDialogue = false }
      }
    });
    DialogueHandler handler = _manny.DialogueHandler;
    // Capture the player control state before the dialogue opens.
    CaptureDialogueControls();
    Next(Stage.Explain);
    handler.StartDialogue(_explanation, false, "ENTRY");
  }

  /// <summary>
  /// Reentrancy guard, plus a fast exit when nothing is owned. Each pass hides the line, ends any
  /// dialogue the sequence owns, releases dialogue controls and drains Restore. Only then does it
  /// restore the phone, combat and movement and return to Idle.
  /// </summary>
  internal static void Clear() {
    if (_cleaning) return;
    if (_stage == Stage.Idle && Restore.Count == 0 && DialogueRestore.Count == 0 &&
        _restorePhone == null && _restoreCombat == null && !_movementHeld) return;
    _cleaning = true;
    // Keep ownership until every remembered write has been drained; retry
    // briefly when a pass fails.
    _stage = Stage.Restoring;
    // Any pass that stops early leaves the sequence in Restoring with a retry one unscaled second
    // later.
    _retryCleanupAt = Time.unscaledTime + 1f;
    try {
      RestoreOne(HideWorkingLine);
      RestoreOne(() => { if (_sequenceHandler != null &&
          ((_explanation != null && DialogueHandler.ActiveDialogue == _explanation) ||
           (_movementHeld && _pendingDialogue != null &&
            DialogueHandler.ActiveDialogue == _pendingDialogue)))
        _sequenceHandler.EndDialogue(); });
      ReleaseDialogueControls();
      SonMannyHandoffRules.Drain(Restore, ReportRestorationFailure);
      // Something is still pending or a dialogue is still open. Returning here keeps Restoring,
      // and the phone stays owned until a later retry.
      if (Restore.Count != 0 || DialogueRestore.Count != 0 || _workingLineVisible ||
          (_explanation != null && DialogueHandler.ActiveDialogue == _explanation) ||
          (_movementHeld && _pendingDialogue != null &&
           DialogueHandler.ActiveDialogue == _pendingDialogue))
        return;
      if (_explanation != null) { UnityEngine.Object.Destroy(_explanation); _explanation = null; }
      _restoringPhone = true;
      try { _restorePhone?.Invoke(); _restorePhone = null; }
      finally { _restoringPhone = false; }
      try {
        _restoreCombat?.Invoke();
        ReleasePlayerMovement();
      }
      catch { KeepMannyDisarmed(); throw; }
      // Restore is the only transition back to Idle.
      _stage = Stage.Idle;
      _restoreCombat = null; _combat = null; _combatWeapon = null;
      _prop = null; _phone = null; _interaction = null;
      _returnChoiceGuid = null;
      _pendingDialogue = null;
      _sequenceHandler = null;
    } catch (Exception ex) {
      ReportRestorationFailure(ex);
    } finally {
      _cleaning = false;
    }
  }
  /// <summary>
  /// Runs Clear at once unless a Restoring retry is not yet due.
  /// </summary>
  internal static void RetryCleanup() {
    if (_stage != Stage.Restoring || Time.unscaledTime >= _retryCleanupAt) Clear();
  }
  static void RestoreOne(Action restore) {
    try { restore(); } catch (Exception ex) { ReportRestorationFailure(ex); }
  }
  /// <summary>
  /// Only the first failure is reported. The flag also stops PhoneReturned after the explanation
  /// ends.
  /// </summary>
  static void ReportRestorationFailure(Exception ex) {
    if (!_restorationFailed)
      SonProgressionHooks.Report("handoff restoration; phone remains owned until cleanup succeeds", ex);
    _restorationFailed = true;
  }
  // Each restore step is skipped while another dialogue owns the controls.
  static void CaptureDialogueControls() {
    PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
    PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
    bool canLook = camera.CanLook, canEquip = inventory.EquippingEnabled;
    bool overridden = camera.transformOverriden;
    bool cursorVisible = Cursor.visible;
    CursorLockMode cursorLock = Cursor.lockState;
    DialogueRestore.Push(() => {
      if (!OtherDialogueActive()) {
        Cursor.visible = cursorVisible;
        Cursor.lockState = cursorLock;
      }
    });
    DialogueRestore.Push(() => { if (inventory != null && !OtherDialogueActive()) inventory.SetEquippingEnabled(canEquip); });
    DialogueRestore.Push(() => { if (camera == null || OtherDialogueActive()) return;
      if (cursorLock == CursorLockMode.Locked) camera.LockMouse(true);
      else camera.FreeMouse(true);
    });
    DialogueRestore.Push(() => { if (camera != null && !OtherDialogueActive()) camera.SetCanLook(canLook); });
    DialogueRestore.Push(() => { if (camera != null && !OtherDialogueActive() && !overridden && camera.transformOverriden)
      camera.StopTransformOverride(0f, canLook, true); });
  }
  /// <summary>
  /// True when a conversation other than the explanation is open.
  /// </summary>
  internal static bool OtherDialogueActive() =>
      DialogueHandler.ActiveDialogue != null && DialogueHandler.ActiveDialogue != _explanation;
  /// <summary>
  /// True only for Manny's sequence handler while the built explanation is the active dialogue.
  /// </summary>
  internal static bool OwnsDialogue(DialogueHandler handler) =>
      _explanation != null && _sequenceHandler == handler &&
      DialogueHandler.ActiveDialogue == _explanation;
  // Releases the dialogue locks only; docking and phone restoration remain
  // in Clear.
  internal static void ReleaseDialogueControls() {
    SonMannyHandoffRules.Drain(DialogueRestore, ReportRestorationFailure);
    GuardPlayerMovement();
  }
  /// <summary>
  /// ModText.Is compares the shown text with the working line, and the flag is cleared either way.
  /// </summary>
  static void HideWorkingLine() {
    if (!_workingLineVisible) return;
    // Never hide a newer Manny line that replaced the working line.
    if (_sequenceHandler != null && _sequenceHandler.WorldspaceRend != null &&
        ModText.Is(_sequenceHandler.WorldspaceRend.ShownText, WorkingLine))
      _sequenceHandler.HideWorldspaceDialogue();
    _workingLineVisible = false;
  }
  /// <summary>
  /// Clears first, then detaches the listener and removes the choice, each step guarded separately.
  /// The snapshot and dock survive if a failed Clear still holds movement or the phone. Resetting
  /// the search timer lets the next EnsureDialogue look for the desk immediately.
  /// </summary>
  internal static void RemoveDialogue() {
    Clear();
    try {
      if (_controller != null && _choice != null) {
        RestoreOne(() => { if (_chosen != null) _choice.onChoosen.RemoveListener(_chosen); });
        RestoreOne(() => _controller.Choices.Remove(_choice));
      }
    }
    finally {
      if (!_movementHeld) _movementSnapshot = null;
      if (!OwnsPhone) SonPhoneDock.Clear();
      _choice = null; _chosen = null; _controller = null; _manny = null; _desk = null;
      _nextDeskSearch = 0f;
    }
  }
}
