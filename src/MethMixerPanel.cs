/*
 * Replaces the game's mixing-station panel with a custom slot layout whenever the opened station
 * is one registered by MethMixerRegistration. The Harmony patches at the end route the native
 * Open, Close, display-mode, begin, refresh and input methods into MethMixerPanel, or skip them
 * for owned stations. MethMixerPanel keeps one open panel in static fields. Open calls Hide first
 * and then builds the UI, ShowSlots rebuilds the slot widgets for either the station or the
 * processor view, and Refresh pulls locks, order numbers, button text and effect previews from the
 * runtime. Hide restores every object it deactivated and resets all fields.
 */
using HarmonyLib;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

namespace BrateVo;
/// <summary>
/// Static state describes only the panel currently shown, so a second station opening replaces the
/// first through Hide.
/// </summary>
internal static class MethMixerPanel
{
    private static MixingStationInterface _panel;
    private static MethMixerRuntime _runtime;
    private static GameObject _root;
    private static Button _processorButton;
    private static Button _actionButton;
    /// <summary>
    /// Slots and Labels are parallel lists indexed by visible position, and _visibleSlots maps each
    /// visible position to a real slot index, with 19 standing for the station's own output slot.
    /// </summary>
    private static readonly System.Collections.Generic.List<ItemSlotUI> Slots = new();
    private static readonly System.Collections.Generic.List<TMP_Text> Labels = new();
    private static int[] _visibleSlots = System.Array.Empty<int>();
    private static bool _processorView;
    private static Il2CppSystem.Collections.Generic.List<ItemSlot> _primary;
    private static Il2CppSystem.Collections.Generic.List<ItemSlot> _secondary;
    /// <summary>
    /// Maps each object this panel deactivated to its original activeSelf. Hide uses it to
    /// reactivate only what was active before.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<GameObject, bool> Hidden = new();
    /// <summary>
    /// Original shade size and position and the native begin button position, saved so Hide can put
    /// them back.
    /// </summary>
    private static RectTransform _shade;
    private static Vector2 _shadeSize;
    private static Vector2 _shadePosition;
    private static Vector2 _beginPosition;
    private static string _buttonLabel;
    private static Il2CppTMPro.TMP_Text _effectsPreview;
    private static Il2CppTMPro.TMP_Text _effectsPreviewRight;
    private static MethMixerPreview _preview;
    /// <summary>
    /// Ownership is decided by the station, not the interface, so every patch below can share this
    /// one check.
    /// </summary>
    internal static bool Owns(MixingStationInterface panel) => MethMixerRegistration.IsStation(panel.Station);
    /// <summary>
    /// Does nothing for stations the mod does not own, so the native panel is left untouched for
    /// those.
    /// </summary>
    internal static void Open(MixingStationInterface panel)
    {
        if (!Owns(panel)) return;
        Hide();
        _panel = panel;
        _runtime = MethMixerRuntime.Get(panel.Station);
        try
        {
            // Paired with Edit(false) in Hide's "editing" step.
            _runtime.Edit(true);
            _root = new GameObject("MethMixer_NativeSlots");
            RectTransform root = _root.AddComponent<RectTransform>();
            root.SetParent(panel.MainSlotContainer, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(.5f, .5f);
            // A 660x320 centred container holding every custom slot and both effects labels, so
            // destroying it removes them together.
            root.sizeDelta = new(660, 320);
            _shade = panel.MainSlotContainer.Find("Shade")?.GetComponent<RectTransform>();
            if (_shade != null) { _shadeSize = _shade.sizeDelta; _shadePosition = _shade.anchoredPosition;
                // The shade is widened to 660 and made 108 taller, and is moved down by half of
                // that, 54, to make room for the effects labels.
                _shade.sizeDelta = new(660, _shadeSize.y + 108); _shade.anchoredPosition = _shadePosition + new Vector2(0, -54); }
            MixerPanelLabels.Refresh(panel);
            foreach (string name in new[] { "Plus", "Arrow" })
            {
                var old = panel.MainSlotContainer.Find(name);
                if (old != null) HideObject(old.gameObject);
            }
            // Native slot widgets are hidden rather than destroyed, and HideObject records their
            // state so Hide can bring them back.
            HideObject(panel.ProductSlotUI.gameObject);
            HideObject(panel.IngredientSlotUI.gameObject);
            HideObject(panel.PreviewSlotUI.gameObject);
            HideObject(panel.OutputSlotUI.gameObject);
            var manager = Singleton<ItemUIManager>.Instance;
            // The manager's original primary and secondary lists are kept so Hide can restore the
            // native quick-move pairing.
            _primary = manager.PrimarySlots;
            _secondary = manager.SecondarySlots;
            _processorButton = Object.Instantiate(panel.BeginButton, panel.BeginButton.transform.parent, false);
            _processorButton.name = "MethMixer_ProcessorView";
            // A fresh click event replaces the one cloned from the begin button, so the native
            // begin handler does not also fire.
            _processorButton.onClick = new Button.ButtonClickedEvent();
            _processorButton.onClick.AddListener((System.Action)(() => ShowSlots(!_processorView)));
            var processorRect = _processorButton.GetComponent<RectTransform>();
            _beginPosition = panel.BeginButton.GetComponent<RectTransform>().anchoredPosition;
            // Cloned from the processor button, which already has its own event, and again given a
            // new event so clicking it calls only Begin.
            _actionButton = Object.Instantiate(_processorButton, panel.BeginButton.transform.parent, false);
            _actionButton.name = "MethMixer_Finish";
            _actionButton.onClick = new Button.ButtonClickedEvent();
            _actionButton.onClick.AddListener((System.Action)(() => Begin(panel)));
            // Both buttons sit 110 below the old begin position, the action button 105 to the left
            // and the processor button 160 to the right.
            _actionButton.GetComponent<RectTransform>().anchoredPosition = _beginPosition + new Vector2(-105, -110);
            _actionButton.GetComponent<RectTransform>().sizeDelta = new(150, 40);
            HideObject(panel.BeginButton.gameObject);
            processorRect.anchoredPosition = _beginPosition + new Vector2(160, -110);
            processorRect.sizeDelta = new(190, 40);
            // Prompt and spacer children are switched off, and layout groups and size fitters are
            // disabled, so the fixed sizes set here are not recomputed.
            foreach (var button in new[] { _processorButton, _actionButton })
            {
                foreach (string path in new[] { "Container/EmbeddedInputPrompt1", "Container/Spacer" })
                { var extra = button.transform.Find(path); if (extra != null) extra.gameObject.SetActive(false); }
                foreach (var layout in button.GetComponentsInChildren<HorizontalLayoutGroup>(true)) layout.enabled = false;
                foreach (var fitter in button.GetComponentsInChildren<ContentSizeFitter>(true)) fitter.enabled = false;
                var label = ButtonText(button);
                if (label != null)
                {
                    label.rectTransform.anchorMin = label.rectTransform.anchorMax = label.rectTransform.pivot = new Vector2(.5f, .5f);
                    label.rectTransform.anchoredPosition = Vector2.zero;
                    // Label widths leave 6 px each side inside the 150 px action button and the
                    // 190 px processor button.
                    label.rectTransform.sizeDelta = new(button == _actionButton ? 138 : 178, 32);
                    label.fontSize = 16;
                    label.enableAutoSizing = false;
                    label.enableWordWrapping = false;
                    label.alignment = TextAlignmentOptions.Center;
                }
                button.gameObject.SetActive(true);
            }
            _processorButton.gameObject.SetActive(true);
            // The native begin label is kept so Hide can restore it.
            _buttonLabel = ButtonText(panel.BeginButton)?.text;
            // Two preview columns, 160 to either side of centre, filled with the Left and Right
            // text from MethMixerPreview.
            _effectsPreview = CreateEffectsLabel(panel, -160);
            _effectsPreviewRight = CreateEffectsLabel(panel, 160);
            _preview = new();
            ShowSlots(false);
            // Marks the panel dirty so the first Refresh also hides the native preview icons.
            _dirty = true;
            Refresh(_runtime);
        }
        catch { Hide(); throw; }
    }
    private static void ShowSlots(bool processor)
    {
        // Does nothing without a live panel, or while naming is active, so the view cannot change
        // mid-naming.
        if (_runtime == null || !_panel || !_root || MethMixerNaming.Active) return;
        var manager = Singleton<ItemUIManager>.Instance;
        // Ends any drag that started from a widget about to be destroyed.
        if (Slots.Any(s => s == manager.draggedSlot)) manager.EndDrag();
        foreach (var old in Slots) { old.ClearSlot(); old.gameObject.SetActive(false); Object.Destroy(old.gameObject); }
        Slots.Clear(); Labels.Clear(); _processorView = processor;
        _visibleSlots = MethMixerRules.VisibleSlots(processor);
        // The model is told which view is shown before slots are rebuilt.
        _runtime.Model.SetProcessorEditing(processor);
        var enabled = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        var template = _panel.ProductSlotUI.GetComponent<RectTransform>();
        for (int visible = 0; visible < _visibleSlots.Length; visible++)
        {
            int realIndex = _visibleSlots[visible];
            // Index 19 binds to the station's output slot, and every other index binds to the
            // runtime's own slot list.
            var slot = realIndex == 19 ? _runtime.Station.OutputSlot : _runtime.Slots[realIndex];
            var ui = Object.Instantiate(manager.ItemSlotUIPrefab, _root.transform, false);
            ui.name = "MethMixerSlot_" + realIndex;
            ui.Rect = ui.GetComponent<RectTransform>();
            ui.Rect.anchorMin = ui.Rect.anchorMax = ui.Rect.pivot = new Vector2(.5f, .5f);
            ui.Rect.sizeDelta = processor ? new(58, 58) : template.sizeDelta;
            ui.Rect.localScale = processor ? Vector3.one : template.localScale;
            // Processor view is an 8-column grid, 80 apart starting at x -280 with rows 85 apart
            // from y 30, so visible 9 lands at (-200, -55). Station view centres a single row 150
            // apart, so three slots sit at -150, 0 and 150.
            ui.Rect.anchoredPosition = processor
                ? new(-280 + visible % 8 * 80, 30 - visible / 8 * 85)
                : new((visible - (_visibleSlots.Length - 1) / 2f) * 150, 10);
            var label = Object.Instantiate(_panel.ProductSlotUI.transform.Find("Label"), ui.transform, false).GetComponent<TMP_Text>();
            label.fontSize = processor ? 12 : 16;
            label.enableAutoSizing = false;
            label.enableWordWrapping = true;
            label.alignment = TextAlignmentOptions.Center;
            label.rectTransform.sizeDelta = new(processor ? 70 : 130, processor ? 18 : 40);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = label.rectTransform.pivot = new Vector2(.5f, .5f);
            label.rectTransform.anchoredPosition = new(0, processor ? -43 : -60);
            // Only indices 0, 1 and 19 get fixed captions, and Refresh fills indices 3 to 18 with
            // their processing order.
            label.text = realIndex switch
            {
                0 => ModText.T("Base Pseudo"),
                1 => "Glucos",
                19 => ModText.T("Finished Output"),
                _ => ""
            };
            ui.AssignSlot(slot);
            ui.gameObject.SetActive(true);
            Slots.Add(ui); Labels.Add(label); enabled.Add(slot);
        }
        // Quick-move links the player's primary slots with exactly the slots now shown.
        manager.EnableQuickMove(_primary, enabled);
        _dirty = true;
        Refresh(_runtime);
    }
    /// <summary>
    /// Prefers the named text child and otherwise takes the first TMP_Text found, inactive ones
    /// included.
    /// </summary>
    private static TMP_Text ButtonText(Button button)
        => button.transform.Find("Container/Text (TMP)")?.GetComponent<TMP_Text>()
           ?? button.GetComponentInChildren<TMP_Text>(true);
    private static TMP_Text CreateEffectsLabel(MixingStationInterface panel, float x)
    {
        var label = Object.Instantiate(panel.PreviewPropertiesLabel, _root.transform, false);
        label.name = "MethMixer_EffectsPreview"; label.rectTransform.anchorMin = label.rectTransform.anchorMax = label.rectTransform.pivot = new Vector2(.5f, .5f);
        label.rectTransform.anchoredPosition = new(x, -159); label.rectTransform.sizeDelta = new(300, 92);
        label.fontSize = 14; label.enableAutoSizing = false; label.enableWordWrapping = true; label.alignment = TextAlignmentOptions.TopLeft;
        // Not a raycast target, so the preview text never blocks clicks on the slots beneath it.
        label.raycastTarget = false;
        label.gameObject.SetActive(true);
        return label;
    }
    /// <summary>
    /// TryAdd keeps the first recorded state, so hiding an object again cannot overwrite its
    /// original state with false.
    /// </summary>
    private static void HideObject(GameObject go) { Hidden.TryAdd(go, go.activeSelf); go.SetActive(false); }
    internal static void HideBeginButton(MixingStationInterface panel) => HideObject(panel.BeginButton.gameObject);
    private static bool _dirty;
    /// <summary>
    /// Calls for any runtime other than the one shown are ignored.
    /// </summary>
    internal static void Dirty(MethMixerRuntime runtime)
    {
        if (ReferenceEquals(_runtime, runtime)) _dirty = true;
    }
    internal static void Refresh(MethMixerRuntime runtime)
    {
        // Only the runtime currently shown updates the panel, and only while the native interface
        // reports itself open.
        if (!ReferenceEquals(_runtime, runtime) || !_panel || !_panel.IsOpen) return;
        var batch = runtime.Save.Batch;
        for (int visible = 0; visible < Slots.Count; visible++)
        {
            int index = _visibleSlots[visible];
            var slot = index == 19 ? runtime.Station.OutputSlot : runtime.Slots[index];
            // The output slot shows a lock only for full or removal locks, because its add lock is
            // ignored.
            Slots[visible].SetLockVisible(slot.IsLocked || slot.IsRemovalLocked || index != 19 && slot.IsAddLocked);
            if (index >= 3 && index < 19)
            {
                // Slots 3 to 18 show their 1-based position in Order. With Order [7, 4], slot 7
                // shows "1", slot 4 shows "2", and slots not in Order stay blank.
                int step = runtime.Save.Order.IndexOf(index);
                Labels[visible].text = step < 0 ? "" : (step + 1).ToString();
            }
        }
        if (_processorButton)
        {
            _processorButton.interactable = !MethMixerNaming.Active;
            var text = ButtonText(_processorButton);
            // The button names the view it switches to, and the station view shows how many of the
            // 16 processor steps are in Order.
            if (text) text.text = _processorView ? ModText.T("Station") : ModText.F($"Processor ({runtime.Save.Order.Count}/{16})");
        }
        var actionText = _actionButton == null ? null : ButtonText(_actionButton);
        // Reads "Finished" when no batch exists and "Continue" once one does, matching the two
        // paths in Begin.
        if (actionText) actionText.text = batch == null ? ModText.T("Finished") : ModText.T("Continue");
        var status = runtime.Status();
        // The native button stays hidden but still has its state set. The visible action button
        // takes the same Ready flag below.
        _panel.BeginButton.interactable = status.Ready;
        _panel.InstructionLabel.text = status.Detail; _panel.InstructionLabel.fontSize = 16;
        _panel.InstructionLabel.enableAutoSizing = false; _panel.InstructionLabel.enableWordWrapping = true;
        HideBeginButton(_panel);
        if (_actionButton != null) _actionButton.interactable = status.Ready;
        if (_effectsPreview && _effectsPreviewRight && _preview != null)
        {
            var text = _preview.Refresh(_panel, runtime);
            _effectsPreview.text = text.Left;
            _effectsPreviewRight.text = text.Right;
        }
        // Native preview icons are hidden once per dirty mark rather than on every refresh.
        if (!_dirty) return; _dirty = false;
        _panel.UnknownOutputIcon.gameObject.SetActive(false); _panel.PreviewIcon.gameObject.SetActive(false);
    }
    /// <summary>
    /// Switches back to the station view first, then starts naming for a new batch or continues the
    /// existing one.
    /// </summary>
    internal static void Begin(MixingStationInterface panel)
    {
        try
        {
            var runtime = MethMixerRuntime.Get(panel.Station);
            ShowSlots(false);
            if (runtime.Save.Batch == null) MethMixerNaming.Begin(panel, runtime);
            else runtime.Continue();
        }
        catch (System.Exception ex) { panel.InstructionLabel.text = ex.Message; BrateVoMod.Log.Warning("Crank-O-Nator interaction: " + ex); }
    }
    /// <summary>
    /// Tears down only if the runtime being detached is the one shown.
    /// </summary>
    internal static void Detach(MethMixerRuntime runtime) { if (ReferenceEquals(_runtime, runtime)) Hide(); }
    internal static void Hide()
    {
        // _runtime is cleared before cleanup, so Dirty, Refresh and ShowSlots become no-ops while
        // objects are destroyed, and token keeps the runtime for the steps that need it.
        var token = _runtime; _runtime = null;
        // Cleanup is given as named steps, each reported through this callback with its step name
        // and message.
        RefineryRules.Recover((step, ex) => BrateVoMod.Log.Warning("Crank-O-Nator UI cleanup " + step + ": " + ex.Message),
            ("drag", () => { var manager = Singleton<ItemUIManager>.Instance; if (manager != null && Slots.Any(s => s == manager.draggedSlot)) manager.EndDrag(); }),
            ("quick move", () => { var manager = Singleton<ItemUIManager>.Instance;
                // Removes this runtime's slots from the manager's secondary list and restores the
                // original quick-move pairing captured in Open.
                if (token != null && manager?.SecondarySlots != null && token.Slots.Any(manager.SecondarySlots.Contains))
                { foreach (var item in token.Slots) manager.SecondarySlots.Remove(item); if (_primary != null && _secondary != null) manager.EnableQuickMove(_primary, _secondary); } }),
            ("slots", () => { foreach (var slot in Slots) if (slot != null) slot.ClearSlot(); }),
            ("visuals", () => { if (_root) { _root.SetActive(false); Object.Destroy(_root); } }),
            ("processor button", () => { if (_processorButton != null) { _processorButton.gameObject.SetActive(false); Object.Destroy(_processorButton.gameObject); } }),
            ("action button", () => { if (_actionButton != null) { _actionButton.gameObject.SetActive(false); Object.Destroy(_actionButton.gameObject); } }),
            ("processor view", () => token?.Model.SetProcessorEditing(false)),
            ("editing", () => token?.Edit(false)));
        // Restores each hidden object that still exists to the active state it had before.
        foreach (var pair in Hidden) if (pair.Key) pair.Key.SetActive(pair.Value);
        if (_panel && _buttonLabel != null) { var text = ButtonText(_panel.BeginButton); if (text) text.text = _buttonLabel; }
        // The begin position is restored only when Open got far enough to create the processor
        // button.
        if (_panel && _processorButton != null) _panel.BeginButton.GetComponent<RectTransform>().anchoredPosition = _beginPosition;
        if (_shade) { _shade.sizeDelta = _shadeSize; _shade.anchoredPosition = _shadePosition; }
        // Every field is reset so the next Open starts from an empty state.
        _shade = null; Slots.Clear(); Labels.Clear(); Hidden.Clear(); _secondary = null; _primary = null;
        _panel = null; _root = null; _buttonLabel = null; _visibleSlots = System.Array.Empty<int>();
        _processorButton = null; _actionButton = null; _processorView = false;
        _effectsPreviewRight = null; _effectsPreview = null; _preview = null;
    }
}

/// <summary>
/// Runs after the native Open, so the custom UI is built on top of the native panel.
/// </summary>
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Open))]
internal static class MethMixerOpenPatch
{
    [HarmonyPostfix] private static void Postfix(MixingStationInterface __instance)
        => MethMixerPanel.Open(__instance);
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Close))]
internal static class MethMixerClosePatch
{
    /// <summary>
    /// Runs before the native Close, so naming is cleared and the custom objects are removed while
    /// the native ones are still reachable.
    /// </summary>
    [HarmonyPrefix] private static void Prefix(MixingStationInterface __instance)
    {
        if (!MethMixerPanel.Owns(__instance)) return;
        MethMixerNaming.Clear(); MethMixerPanel.Hide();
    }
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateDisplayMode))]
internal static class MethMixerDisplayPatch
{
    /// <summary>
    /// Replaces the native display-mode switch for owned stations: the main container stays
    /// visible, the output widget stays hidden, and the begin button stays hidden.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(MixingStationInterface __instance)
    {
        if (!MethMixerPanel.Owns(__instance)) return true;
        __instance.MainSlotContainer.gameObject.SetActive(true);
        __instance.OutputSlotUI.gameObject.SetActive(false);
        MethMixerPanel.HideBeginButton(__instance);
        return false;
    }
}

[HarmonyPatch]
internal static class MethMixerBeginPatch
{
    /// <summary>
    /// One prefix covers all three native begin entry points.
    /// </summary>
    [HarmonyTargetMethods] private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
        => new[] { "BeginButtonPressed", "BeginTask", "BeginMix" }.Select(name => AccessTools.Method(typeof(MixingStationInterface), name));
    /// <summary>
    /// Very high priority makes this prefix run ahead of other prefixes, and returning false skips
    /// the native begin for owned stations.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(MixingStationInterface __instance)
    {
        if (!MethMixerPanel.Owns(__instance)) return true;
        MethMixerPanel.Begin(__instance);
        return false;
    }
}

[HarmonyPatch]
internal static class MethMixerRefreshPatch
{
    /// <summary>
    /// Native preview, instruction, button and unknown-mix updates are skipped for owned stations,
    /// because Refresh drives those elements instead.
    /// </summary>
    [HarmonyTargetMethods] private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
        => new[] { "UpdatePreview", "UpdateInstruction", "UpdateBeginButton",
                   "CheckForUnknownMix", "MixNamed" }.Select(name => AccessTools.Method(typeof(MixingStationInterface), name));
    [HarmonyPrefix] private static bool Prefix(MixingStationInterface __instance) => !MethMixerPanel.Owns(__instance);
}
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateInput))]
internal static class MethMixerNamingInputPatch
{
    /// <summary>
    /// Native input handling is suppressed only while naming is active on an owned station.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(MixingStationInterface __instance)
        => !MethMixerPanel.Owns(__instance) || !MethMixerNaming.Active;
}

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.CanStartMix))]
internal static class MethMixerNativeMixPatch
{
    /// <summary>
    /// Registered stations always report that no native mix can start, so mixing there goes only
    /// through Begin.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(MixingStation __instance, ref bool __result)
    {
        if (!MethMixerRegistration.IsStation(__instance)) return true;
        __result = false;
        return false;
    }
}
