/*
 * Replaces the slot layout of a mixing station panel with its own slot widgets and two cloned
 * buttons, but only when the station is registered as a ReGene station. Open hides the native
 * pieces, recording their prior state. It clones the begin button into a view toggle and an action
 * button, then builds slots through ShowSlots. Refresh repaints locks, labels, button text and the
 * instruction line, and clears the native preview widgets only while _dirty is set. Hide tears
 * everything down in named steps and restores the native UI. All state is static, so one panel is
 * handled at a time, and the Harmony patches below route the station's lifecycle calls here.
 */
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrateVo;

internal static class ReGenePanel
{
    /// <summary>
    /// Parallel to Labels and _visibleSlots: Refresh assumes Slots[i], Labels[i] and
    /// _visibleSlots[i] all describe the same visible position.
    /// </summary>
    private static readonly List<ItemSlotUI> Slots = new();
    private static readonly List<TMP_Text> Labels = new();
    /// <summary>
    /// Maps each visible position to a protocol slot index; ReGeneProtocol.Output stands for the
    /// station's own output slot.
    /// </summary>
    private static int[] _visibleSlots = [];
    /// <summary>
    /// Holds each hidden object's activeSelf from before hiding. TryAdd keeps the first value, so
    /// hiding an object twice cannot record false and leave it hidden after Hide.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> Hidden = new();
    private static MixingStationInterface? _panel;
    private static ReGeneRuntime? _runtime;
    private static GameObject? _root;
    private static Button? _processorButton, _actionButton;
    private static bool _processorView;
    private static Il2CppSystem.Collections.Generic.List<ItemSlot>? _primary, _secondary;
    private static RectTransform? _shade;
    private static Vector2 _shadeSize, _beginPosition;
    private static string? _buttonLabel;
    /// <summary>
    /// Set whenever the layout or state changes; Refresh clears the native preview widgets once per
    /// set and then resets it.
    /// </summary>
    private static bool _dirty;

    internal static bool Owns(MixingStationInterface panel) => ReGeneRegistration.IsStation(panel.Station);

    internal static void Open(MixingStationInterface panel)
    {
        // Hide runs first so any earlier session, possibly on another station, is torn down before
        // the static fields are overwritten.
        if (!Owns(panel)) return;
        Hide();
        _panel = panel;
        _runtime = ReGeneRuntime.Get(panel.Station);
        // If any step of the build throws, the catch calls Hide to undo the partly built UI and
        // then rethrows.
        try
        {
            // Editing mode is switched off again by the "editing" step in Hide.
            _runtime.Edit(true);
            _root = new GameObject("ReGene_NativeSlots");
            var rect = _root.AddComponent<RectTransform>();
            rect.SetParent(panel.MainSlotContainer, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(660, 320);
            _shade = panel.MainSlotContainer.Find("Shade")?.GetComponent<RectTransform>();
            // The shade is widened to the 660 width of the new root; the original size is kept so
            // Hide can restore it.
            if (_shade != null) { _shadeSize = _shade.sizeDelta; _shade.sizeDelta = new Vector2(660, _shadeSize.y); }
            MixerPanelLabels.Refresh(panel);
            foreach (var item in new[] { "Plus", "Arrow" }) { var t = panel.MainSlotContainer.Find(item); if (t != null) HideObject(t.gameObject); }
            HideObject(panel.ProductSlotUI.gameObject); HideObject(panel.IngredientSlotUI.gameObject);
            HideObject(panel.PreviewSlotUI.gameObject); HideObject(panel.OutputSlotUI.gameObject);
            var manager = Singleton<ItemUIManager>.Instance;
            _primary = manager.PrimarySlots; _secondary = manager.SecondarySlots;
            _processorButton = UnityEngine.Object.Instantiate(panel.BeginButton, panel.BeginButton.transform.parent, false);
            _processorButton.name = "ReGene_ProcessorView";
            // A fresh event replaces the click event copied by Instantiate, so the clone carries
            // only the listener added here.
            _processorButton.onClick = new Button.ButtonClickedEvent();
            _processorButton.onClick.AddListener(new System.Action(() => ShowSlots(!_processorView)));
            var processorRect = _processorButton.GetComponent<RectTransform>();
            _beginPosition = panel.BeginButton.GetComponent<RectTransform>().anchoredPosition;
            // Cloned from the already adjusted processor button, and its event is replaced again
            // so it holds only the Begin listener.
            _actionButton = UnityEngine.Object.Instantiate(_processorButton, panel.BeginButton.transform.parent, false);
            _actionButton.name = "ReGene_Finish";
            _actionButton.onClick = new Button.ButtonClickedEvent();
            _actionButton.onClick.AddListener(new System.Action(() => Begin(panel)));
            // The action button sits 105 left of the native begin position and the toggle sits 160
            // right of it, flanking the now hidden begin button.
            _actionButton.GetComponent<RectTransform>().anchoredPosition = _beginPosition + new Vector2(-105, 0);
            _actionButton.GetComponent<RectTransform>().sizeDelta = new Vector2(150, 40);
            HideObject(panel.BeginButton.gameObject);
            processorRect.anchoredPosition = _beginPosition + new Vector2(160, 0);
            processorRect.sizeDelta = new Vector2(190, 40);
            foreach (var button in new[] { _processorButton, _actionButton })
            {
                foreach (var path in new[] { "Container/EmbeddedInputPrompt1", "Container/Spacer" })
                { var o = button.transform.Find(path); if (o != null) o.gameObject.SetActive(false); }
                // Layout groups and size fitters are disabled so they cannot override the sizes
                // set by hand below.
                foreach (var group in button.GetComponentsInChildren<HorizontalLayoutGroup>(true)) group.enabled = false;
                foreach (var fitter in button.GetComponentsInChildren<ContentSizeFitter>(true)) fitter.enabled = false;
                var text = ButtonText(button);
                if (text != null)
                {
                    text.rectTransform.pivot = text.rectTransform.anchorMax = text.rectTransform.anchorMin = new Vector2(.5f, .5f);
                    text.rectTransform.anchoredPosition = Vector2.zero;
                    // Text boxes are 12 narrower than their buttons (150 and 190), giving a small
                    // margin.
                    text.rectTransform.sizeDelta = new Vector2(button == _actionButton ? 138 : 178, 32);
                    text.fontSize = 16; text.enableAutoSizing = false; text.enableWordWrapping = false; text.alignment = TextAlignmentOptions.Center;
                }
                button.gameObject.SetActive(true);
            }
            _processorButton.gameObject.SetActive(true);
            // The native begin button's text is saved so Hide can put it back.
            _buttonLabel = ButtonText(panel.BeginButton)?.text;
            ShowSlots(false);
            _dirty = true; Refresh(_runtime);
        }
        catch { Hide(); throw; }
    }

    /// <summary>
    /// Destroys and rebuilds every slot widget for either the station view or the processor view.
    /// It also tells the model which view is being edited and re-registers quick-move for the new
    /// slots. It does nothing while naming is active.
    /// </summary>
    private static void ShowSlots(bool processor)
    {
        if (_runtime is null || _panel == null || _root == null || ReGeneNaming.Active) return;
        var manager = Singleton<ItemUIManager>.Instance;
        // A drag that started on a widget about to be destroyed is ended first.
        if (Slots.Any(s => s == manager.draggedSlot)) manager.EndDrag();
        // Each widget is cleared before destruction so it no longer holds its ItemSlot.
        foreach (var old in Slots) { old.ClearSlot(); old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
        Slots.Clear(); Labels.Clear();
        _processorView = processor;
        _visibleSlots = ReGenePresentationRules.VisibleSlots(processor);
        _runtime.Model.SetProcessorEditing(processor);
        var slotList = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        var nativeRect = _panel.ProductSlotUI.GetComponent<RectTransform>();
        for (var visible = 0; visible < _visibleSlots.Length; visible++)
        {
            var index = _visibleSlots[visible];
            // The output index resolves to the station's OutputSlot; every other index selects
            // from the runtime's slots.
            var slot = index == ReGeneProtocol.Output ? _runtime.Station.OutputSlot : _runtime.Slots[index];
            var ui = UnityEngine.Object.Instantiate(manager.ItemSlotUIPrefab, _root.transform, false);
            ui.name = "ReGeneSlot_" + index;
            ui.Rect = ui.GetComponent<RectTransform>();
            ui.Rect.pivot = ui.Rect.anchorMin = ui.Rect.anchorMax = new Vector2(.5f, .5f);
            ui.Rect.sizeDelta = processor ? new Vector2(58, 58) : nativeRect.sizeDelta;
            ui.transform.localScale = processor ? Vector3.one : nativeRect.localScale;
            // Processor view uses an 8-column grid, 80 apart from x=-280, with rows 85 apart from
            // y=30. For example, visible 9 lands in column 1, row 1, at (-200, -55). Station view
            // is one row, 150 apart from x=-225, so visible 2 lands at (75, 10).
            ui.Rect.anchoredPosition = processor
                ? new Vector2(-280 + (visible % 8) * 80, 30 - visible / 8 * 85)
                : new Vector2(-225 + visible * 150, 10);
            // Each label is a copy of the native product slot's label, so it keeps that font and
            // style.
            var labelTransform = UnityEngine.Object.Instantiate(_panel.ProductSlotUI.transform.Find("Label"), ui.transform, false);
            var label = labelTransform.GetComponent<TMP_Text>();
            label.fontSize = processor ? 12 : 16; label.enableAutoSizing = false; label.enableWordWrapping = true;
            label.alignment = TextAlignmentOptions.Center;
            label.rectTransform.sizeDelta = new Vector2(processor ? 70 : 130, processor ? 18 : 40);
            label.rectTransform.pivot = label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, .5f);
            label.rectTransform.anchoredPosition = new Vector2(0, processor ? -43 : -60);
            // Processor cells fall to the default and start blank; Refresh fills them with order
            // numbers.
            label.text = index switch
            { ReGeneProtocol.Seed => ModText.T("Seed"), ReGeneProtocol.Vial => ModText.T("Empty Vial"),
              ReGeneProtocol.Reagent => _runtime.RequiredReagentName, ReGeneProtocol.Output => ModText.T("Finished Output"), _ => "" };
            ui.AssignSlot(slot); ui.gameObject.SetActive(true); Slots.Add(ui); Labels.Add(label); slotList.Add(slot);
        }
        // Quick-move pairs the player's primary slots with exactly the slots built in this pass.
        manager.EnableQuickMove(_primary!, slotList);
        _dirty = true; Refresh(_runtime);
    }

    /// <summary>
    /// Tries the expected child path first, then falls back to the first TMP_Text anywhere below
    /// the button, including inactive ones.
    /// </summary>
    private static TMP_Text? ButtonText(Button button) => button.transform.Find("Container/Text (TMP)")?.GetComponent<TMP_Text>()
        ?? button.GetComponentInChildren<TMP_Text>(true);

    private static void HideObject(GameObject go)
    {
        Hidden.TryAdd(go, go.activeSelf);
        go.SetActive(false);
    }

    internal static void HideBeginButton(MixingStationInterface panel) => HideObject(panel.BeginButton.gameObject);
    /// <summary>
    /// Marks the state dirty only for the runtime currently shown; calls for any other runtime are
    /// ignored.
    /// </summary>
    internal static void Dirty(ReGeneRuntime runtime) { if (ReferenceEquals(_runtime, runtime)) _dirty = true; }

    internal static void Refresh(ReGeneRuntime runtime)
    {
        // Stale runtimes and closed panels are ignored, so this is a no-op after Hide has nulled
        // _runtime.
        if (!ReferenceEquals(_runtime, runtime) || _panel == null || !_panel.IsOpen) return;
        var batch = runtime.Save.Batch;
        for (var i = 0; i < Slots.Count; i++)
        {
            var slotIndex = _visibleSlots[i];
            var slot = slotIndex == ReGeneProtocol.Output ? runtime.Station.OutputSlot : runtime.Slots[slotIndex];
            // The output slot shows a lock only for a full or removal lock; an add-lock counts for
            // every other slot.
            Slots[i].SetLockVisible(slot.IsLocked || slot.IsRemovalLocked || slotIndex != ReGeneProtocol.Output && slot.IsAddLocked);
            // Before a batch exists the label names the reagent required; during a batch it names
            // the reagent in use.
            if (slotIndex == ReGeneProtocol.Reagent) Labels[i].text = batch is null ? runtime.RequiredReagentName : runtime.ReagentName;
            // Indices 3 to 18 are the 16 processor cells. Each shows its 1-based position in
            // Save.Order, so a slot first in the order shows "1"; a slot not in the order shows
            // nothing.
            if (slotIndex is >= 3 and < 19)
            { var order = runtime.Save.Order.IndexOf(slotIndex); Labels[i].text = order < 0 ? "" : (order + 1).ToString(); }
        }
        if (_processorButton != null)
        {
            _processorButton.interactable = !ReGeneNaming.Active;
            var text = ButtonText(_processorButton);
            if (text != null) text.text = _processorView
                ? ModText.T("Station")
                : ModText.F($"Processor ({runtime.Save.Order.Count}/16)");
        }
        var actionLabel = _actionButton == null ? null : ButtonText(_actionButton);
        if (actionLabel != null)
            actionLabel.text = batch is null ? ModText.T("Finished") : ModText.T("Continue");
        // Starting is blocked by a runtime fault, a save in progress, active naming or a pending
        // cancellation.
        var begin = !ReGeneRuntime.Faulted && !ReGeneRuntime.Saving && !ReGeneNaming.Active && !runtime.CancellationPending;
        string message;
        if (batch is null)
        {
            // With no batch, Plan serves as the validity check. Its exception message becomes the
            // instruction text and disables starting.
            try { runtime.Plan(); message = ""; } catch (Exception e) { begin = false; message = e.Message; }
        }
        else
        {
            // During a batch, only the four interactive phases can be advanced by the player.
            begin = begin && batch.Phase is ReGenePhase.Pour or ReGenePhase.Draw or ReGenePhase.Transfer or ReGenePhase.Inject;
            message = batch.Phase switch
            {
                ReGenePhase.Processing => TimeSpan.FromSeconds(Math.Ceiling(batch.Duration - batch.Elapsed)).ToString(@"mm\:ss"),
                ReGenePhase.Collect => ModText.T("Collect the liquid prototype."),
                ReGenePhase.Pour => runtime.ReagentName,
                ReGenePhase.Draw => ModText.T("Draw the reaction mixture"),
                ReGenePhase.Transfer => ModText.T("Transfer syringe"),
                ReGenePhase.Inject => ModText.T("Inject mixture"),
                _ => ModText.T("Processing"),
            };
            // Before processing, a reservation notice takes precedence. Otherwise, a batch without
            // recorded inputs shows the older-batch text, and any other batch keeps its phase
            // message.
            if (ReGeneStateRules.BeforeProcessing(batch))
                message = runtime.ReservationNotice ?? (batch.Inputs is null
                    ? ModText.T("Older batch: exact refund unavailable. Continue to finish.")
                    : message);
        }
        _panel.BeginButton.interactable = begin;
        _panel.InstructionLabel.text = message;
        // The native begin button is hidden again on every refresh.
        HideBeginButton(_panel);
        if (_actionButton != null) _actionButton.interactable = begin;
        // The native preview, icons and property labels are cleared only once per dirty flag, not
        // on every refresh.
        if (!_dirty) return;
        _dirty = false;
        _panel.UnknownOutputIcon.gameObject.SetActive(false);
        _panel.PreviewIcon.gameObject.SetActive(false);
        _panel.PreviewLabel.text = ""; _panel.PreviewPropertiesLabel.text = ""; _panel.ProductPropertiesLabel.text = "";
    }

    /// <summary>
    /// Resets to the station view, then starts naming when no batch exists or continues the session
    /// when one does. Failures are shown in the instruction label and logged instead of propagating
    /// to the button or patch caller.
    /// </summary>
    internal static void Begin(MixingStationInterface panel)
    {
        try
        {
            var runtime = ReGeneRuntime.Get(panel.Station);
            ShowSlots(false);
            if (runtime.Save.Batch is null) ReGeneNaming.Begin(panel, runtime);
            else ReGeneSession.Start(runtime, panel);
        }
        catch (Exception e)
        {
            panel.InstructionLabel.text = e.Message; BrateVoMod.Log.Warning("MarryJane-O-Nator interaction: " + e);
        }
    }

    internal static void Detach(ReGeneRuntime runtime) { if (ReferenceEquals(_runtime, runtime)) Hide(); }

    internal static void Hide()
    {
        // _runtime is nulled before cleanup so Refresh and Dirty calls made during teardown return
        // early.
        var detached = _runtime;
        _runtime = null;
        Action<string, Exception> report = (step, e) =>
            BrateVoMod.Log.Warning("MarryJane-O-Nator UI cleanup " + step + ": " + e.Message);
        // Each cleanup step is passed under a name that report puts in its warning.
        RefineryRules.Recover(report,
            ("drag", () =>
            {
                var manager = Singleton<ItemUIManager>.Instance;
                if (manager != null && Slots.Any(s => s == manager.draggedSlot)) manager.EndDrag();
            }),
            ("quick move", () =>
            {
                var manager = Singleton<ItemUIManager>.Instance;
                // The runtime's slots are removed from the manager's secondary list only if some
                // are present, and quick-move is then restored with the lists captured at Open.
                if (detached is not null && manager?.SecondarySlots is not null
                    && detached.Slots.Any(s => manager.SecondarySlots.Contains(s)))
                {
                    foreach (var slot in detached.Slots) manager.SecondarySlots.Remove(slot);
                    if (_primary is not null && _secondary is not null) manager.EnableQuickMove(_primary, _secondary);
                }
            }),
            ("slots", () =>
            {
                foreach (var slot in Slots) if (slot != null) slot.ClearSlot();
            }),
            ("visuals", () =>
            {
                if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            }),
            ("processor button", () =>
            {
                if (_processorButton != null) { _processorButton.gameObject.SetActive(false); UnityEngine.Object.Destroy(_processorButton.gameObject); }
            }),
            ("action button", () =>
            {
                if (_actionButton != null) { _actionButton.gameObject.SetActive(false); UnityEngine.Object.Destroy(_actionButton.gameObject); }
            }),
            ("processor view", () => detached?.Model.SetProcessorEditing(false)),
            ("editing", () => detached?.Edit(false)));
        // Restores every hidden object to the active state recorded when it was first hidden.
        foreach (var (go, wasActive) in Hidden) if (go != null) go.SetActive(wasActive);
        if (_panel != null && _buttonLabel is not null)
        { var text = ButtonText(_panel.BeginButton); if (text != null) text.text = _buttonLabel; }
        // The begin position is restored only if the processor button exists, because
        // _beginPosition is captured just after that button is created.
        if (_panel != null && _processorButton != null)
            _panel.BeginButton.GetComponent<RectTransform>().anchoredPosition = _beginPosition;
        if (_shade != null) _shade.sizeDelta = _shadeSize;
        // All static state is reset so a later Open starts from scratch.
        _shade = null; Slots.Clear(); Labels.Clear(); Hidden.Clear();
        _secondary = _primary = null; _panel = null; _root = null; _buttonLabel = null;
        _visibleSlots = []; _processorButton = null; _actionButton = null; _processorView = false;
    }
}

/// <summary>
/// For owned stations, the native display-mode logic is skipped. The slot container stays visible
/// while the native output slot and begin button stay hidden.
/// </summary>
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateDisplayMode))]
internal static class ReGenePanelDisplayModePatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance)
    {
        if (!ReGenePanel.Owns(__instance)) return true;
        __instance.MainSlotContainer.gameObject.SetActive(true);
        __instance.OutputSlotUI.gameObject.SetActive(false);
        ReGenePanel.HideBeginButton(__instance);
        return false;
    }
}

/// <summary>
/// Runs after the native Open, so the replacement is built on top of the fully opened native panel.
/// </summary>
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Open))]
internal static class ReGenePanelOpenPatch
{
    [HarmonyPostfix]
    private static void Postfix(MixingStationInterface __instance) => ReGenePanel.Open(__instance);
}

/// <summary>
/// Runs before the native Close, clearing any naming state and restoring the native UI while the
/// panel is still intact.
/// </summary>
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Close))]
internal static class ReGenePanelClosePatch
{
    [HarmonyPrefix]
    private static void Prefix(MixingStationInterface __instance)
    {
        if (!ReGenePanel.Owns(__instance)) return;
        ReGeneNaming.Clear();
        ReGenePanel.Hide();
    }
}

/// <summary>
/// Every native begin entry point on an owned station is redirected to ReGenePanel.Begin. The
/// prefix runs first and skips the original method.
/// </summary>
[HarmonyPatch]
internal static class ReGenePanelBeginPatch
{
    [HarmonyTargetMethods]
    private static IEnumerable<System.Reflection.MethodBase> Targets()
    {
        foreach (var name in new[] { "BeginButtonPressed", "BeginTask", "BeginMix" })
            yield return AccessTools.Method(typeof(MixingStationInterface), name);
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(MixingStationInterface __instance)
    {
        if (!ReGenePanel.Owns(__instance)) return true;
        ReGenePanel.Begin(__instance);
        return false;
    }
}

/// <summary>
/// Stops the native preview, instruction, begin-button, unknown-mix and naming updates for owned
/// stations, so they cannot overwrite what Refresh draws.
/// </summary>
[HarmonyPatch]
internal static class ReGenePanelNativeRefreshPatch
{
    [HarmonyTargetMethods]
    private static IEnumerable<System.Reflection.MethodBase> Targets()
    {
        foreach (var name in new[] { "UpdatePreview", "UpdateInstruction", "UpdateBeginButton",
            "CheckForUnknownMix", "MixNamed" })
            yield return AccessTools.Method(typeof(MixingStationInterface), name);
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(MixingStationInterface __instance) => !ReGenePanel.Owns(__instance);
}

/// <summary>
/// Blocks native panel input on an owned station while naming is active.
/// </summary>
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateInput))]
internal static class ReGeneNamingInputPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance)
        => !ReGenePanel.Owns(__instance) || !ReGeneNaming.Active;
}

/// <summary>
/// Registered stations always report that a native mix cannot start, so mixing goes only through
/// the ReGene flow.
/// </summary>
[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.CanStartMix))]
internal static class ReGeneDisableNativeMixPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(MixingStation __instance, ref bool __result)
    {
        if (!ReGeneRegistration.IsStation(__instance)) return true;
        __result = false;
        return false;
    }
}
