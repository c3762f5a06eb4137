/*
 * Rewrites the captions and text layout of the shared mixing window so they fit whichever station
 * opened it, then puts the stock values back afterward. A Harmony postfix calls Refresh after the
 * window opens, its contents change or its display mode updates. When a panel is first owned,
 * Refresh captures its captions and layout once, then picks replacement words from the station
 * type and the product in use. Maintain reapplies the title and action words while the owner stays
 * open. Restore undoes only the values that still show what was applied, then forgets the panel;
 * all state lives in static lists tied to the one owning panel.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UI = UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace BrateVo;

/// <summary>
/// Keeps the stock mixing window truthful for every station type.  The vanilla
/// template contains type-specific words such as "Mixing Station", "Mix" and
/// "Mixer".
/// </summary>
internal static class MixerPanelLabels
{
    /// <summary>
    /// These are filled only while a panel is owned and are cleared together by Restore, so no
    /// entry outlives its owner.
    /// </summary>
    private static readonly List<Caption> Captions = [];
    private static readonly List<TextStyle> Styles = [];
    private static readonly List<LegacyStyle> LegacyStyles = [];
    /// <summary>
    /// This is the panel the lists describe, and null means nothing is currently modified; Refresh
    /// compares against it to decide whether to capture anew.
    /// </summary>
    private static MixingStationInterface? _owner;

    /// <summary>
    /// Wraps either a TextMeshPro text or a legacy Text behind the same get and set surface; each
    /// constructor sets only one of the two references.
    /// </summary>
    private sealed class Caption
    {
        internal readonly TMP_Text? Tmp;
        internal readonly UI.Text? Legacy;
        internal readonly string Role;
        /// <summary>
        /// This is the text to restore, and it is replaced whenever the game has overwritten our
        /// value since the last Apply.
        /// </summary>
        internal string Original;
        /// <summary>
        /// Holds the last value written by Apply; it stays null until the first Apply, which skips
        /// the overwrite check.
        /// </summary>
        internal string? Applied;

        internal Caption(TMP_Text text, string role)
        {
            Tmp = text;
            Role = role;
            Original = text.text;
        }

        internal Caption(UI.Text text, string role)
        {
            Legacy = text;
            Role = role;
            Original = text.text;
        }

        internal bool Alive => Tmp != null || Legacy != null;

        internal string Value
        {
            get => Tmp != null ? Tmp.text : Legacy!.text;
            set
            {
                if (Tmp != null)
                    Tmp.text = value;
                else
                    Legacy!.text = value;
            }
        }

        /// <summary>
        /// A shown text that differs from the last applied one means the game wrote fresh stock
        /// text, which becomes the new Original. Example: Apply("A") over "Mixer"; the game then
        /// writes "Mixer 2"; the next Apply sees "Mixer 2" != "A" and keeps "Mixer 2" for Restore.
        /// </summary>
        internal void Apply(string value)
        {
            if (Applied != null && Value != Applied)
                Original = Value;
            // Equal values are not rewritten, so the text component is left untouched when nothing
            // changes.
            if (Value != value)
                Value = value;
            Applied = value;
        }

        internal void Restore()
        {
            // Original goes back only while our value is still shown, so text the game has since
            // replaced is left alone.
            if (Alive && Applied != null && Value == Applied)
                Value = Original;
        }

        /// <summary>
        /// Used for the begin button: any fresh game wording is captured first, so the translation
        /// starts from current stock text and not from an earlier translation.
        /// </summary>
        internal void Translate()
        {
            if (Applied != null && Value != Applied)
                Original = Value;
            Apply(ModText.T(Original));
        }
    }

    /// <summary>
    /// Snapshot of a TextMeshPro element's layout before Refresh forces it, plus flags that mark
    /// title and slot texts for different sizing.
    /// </summary>
    private sealed record TextStyle(TMP_Text Text, bool Auto, float Size,
                                    Vector2 Dimensions, bool Wrap, TextOverflowModes Overflow,
                                    TextAlignmentOptions Alignment, bool Title, bool Slot);

    /// <summary>
    /// Legacy counterpart in which Wrap and Overflow hold the horizontal and vertical overflow
    /// modes.
    /// </summary>
    private sealed record LegacyStyle(UI.Text Text, bool Auto, int Size, Vector2 Dimensions,
                                      HorizontalWrapMode Wrap, VerticalWrapMode Overflow,
                                      TextAnchor Alignment, bool Title, bool Slot);

    /// <summary>
    /// The tests run in order and the first match wins, and null means the station gets no custom
    /// heading. The last branch names the window from the station item's ID, with a fallback label.
    /// </summary>
    private static string? Title(MixingStationInterface panel)
    {
        if (NativeFiltration.IsFilter(panel.Station))
            return "Heisenberg-O-Nator";
        if (NativeGeneticsMixing.Chamber(panel.Station))
            return "Spore-O-Nator";
        if (MethMixerRegistration.IsStation(panel.Station))
            return "Crank-O-Nator";
        if (ReGeneRegistration.IsStation(panel.Station))
            return StationNames.ForItem(panel.Station!.ItemInstance!.Definition.ID, "Seed station");
        return null;
    }

    /// <summary>
    /// The Top/Title node or any "Mixing Station" text is the title, and an exact, trimmed,
    /// case-insensitive "Product" or "Mixer" gets its own role. Capture runs right after Restore,
    /// so matching sees stock wording, and any other text returns null and is not tracked.
    /// </summary>
    private static string? Role(Transform transform, string value)
    {
        if ((transform.name == "Title" && transform.parent?.name == "Top") ||
            string.Equals(value.Trim(), "Mixing Station", StringComparison.OrdinalIgnoreCase))
            return "Title";
        if (string.Equals(value.Trim(), "Product", StringComparison.OrdinalIgnoreCase))
            return "Product";
        if (string.Equals(value.Trim(), "Mixer", StringComparison.OrdinalIgnoreCase))
            return "Mixer";
        return null;
    }

    /// <summary>
    /// Text whose direct parent is one of these four slot nodes is resized as slot text.
    /// </summary>
    private static bool Slot(Transform transform) =>
        transform.parent?.name is "ProductSlot" or "IngredientSlot"
            or "PreviewSlot" or "OutputSlot";

    internal static void Refresh(MixingStationInterface panel)
    {
        bool spore = NativeGeneticsMixing.Chamber(panel.Station);
        bool refinery = NativeFiltration.IsFilter(panel.Station);
        // A temporary mushroom substitution must not leak into this station's
        // other generated windows when the player switches machines.
        if (!spore)
            SporeChamberPanel.Hide();
        if (!refinery)
            RefineryBeakerPanel.Hide();
        // The running operation's product takes precedence over the item sitting in the product
        // slot.
        string? item = panel.Station?.CurrentMixOperation?.ProductID ??
            panel.Station?.ProductSlot?.ItemInstance?.Definition.ID;
        string? title = Title(panel);
        // This is a plain mixing station with no seed or pseudo product, so any changes this panel
        // holds are given back and nothing else happens.
        if (title == null && !NativeGeneticsMixing.Handles(panel.Station) &&
            !NativeGeneticsMixing.Seed(item) && !NativeGeneticsMixing.Pseudo(item))
        {
            if (_owner == panel)
                Restore();
            return;
        }

        bool changed = _owner != panel;
        if (changed)
        {
            // The previous panel's lists are emptied before capturing, so captions from two panels
            // never mix.
            Restore();
            _owner = panel;
            foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                // Any text under the begin button is the action caption, whatever it says.
                string role = text.transform.IsChildOf(panel.BeginButton!.transform)
                    ? "Action" : Role(text.transform, text.text)!;
                if (role != null)
                    Captions.Add(new(text, role));
                bool slot = Slot(text.transform);
                // Only slot, title and instruction texts have their layout recorded, so only those
                // are forced and later restored.
                if (slot || role == "Title" || text == panel.InstructionLabel)
                    Styles.Add(new(text, text.enableAutoSizing, text.fontSize,
                                   text.rectTransform.sizeDelta,
                                   text.enableWordWrapping, text.overflowMode,
                                   text.alignment, role == "Title", slot));
            }

            foreach (UI.Text text in panel.GetComponentsInChildren<UI.Text>(true))
            {
                string role = text.transform.IsChildOf(panel.BeginButton!.transform)
                    ? "Action" : Role(text.transform, text.text)!;
                if (role != null)
                    Captions.Add(new(text, role));
                bool slot = Slot(text.transform);
                // Legacy texts record layout only for slot and title roles.
                if (slot || role == "Title")
                    LegacyStyles.Add(new(text, text.resizeTextForBestFit, text.fontSize,
                                         text.rectTransform.sizeDelta,
                                         text.horizontalOverflow, text.verticalOverflow,
                                         text.alignment, role == "Title", slot));
            }
        }

        // This loop runs on every call, so captions follow product changes while ownership stays
        // the same.
        foreach (Caption caption in Captions)
        {
            if (!caption.Alive)
                continue;
            if (caption.Role == "Action")
                caption.Translate();
            else
            {
                // Arms are tested top to bottom: refinery and spore stations override both labels
                // before the seed and pseudo cases are reached. Anything unmatched falls back to
                // Original, so a "Product" label on a station matching none of these keeps its
                // stock word.
                string value = caption.Role switch
                {
                    "Title" => title ?? caption.Original,
                    "Product" when refinery => ModText.T("Meth Base"),
                    "Mixer" when refinery => "Cellurator",
                    "Product" when spore => ModText.T("Left Syringe"),
                    "Mixer" when spore => ModText.T("Right Syringe"),
                    "Product" when NativeGeneticsMixing.Seed(item) => ModText.T("Seed"),
                    "Product" when NativeGeneticsMixing.Pseudo(item) => "Pseudo",
                    "Mixer" when NativeGeneticsMixing.Handles(panel.Station) => ModText.T("Mixer"),
                    _ => caption.Original
                };
                caption.Apply(value);
            }
        }

        // Layout is forced only on an ownership change, the same time the style lists are filled.
        if (changed)
            foreach (TextStyle style in Styles)
            {
                if (style.Text == null)
                    continue;
                style.Text.enableAutoSizing = false;
                style.Text.fontSize = style.Title ? StationTextRules.TitleSize : StationTextRules.BodySize;
                style.Text.enableWordWrapping = true;
                style.Text.overflowMode = TextOverflowModes.Ellipsis;
                if (style.Slot)
                {
                    // Slot text gets a fixed box of slot width by 44, centered.
                    style.Text.rectTransform.sizeDelta = new(StationTextRules.SlotWidth, 44);
                    style.Text.alignment = TextAlignmentOptions.Center;
                }
            }

        if (changed)
            foreach (LegacyStyle style in LegacyStyles)
            {
                if (style.Text == null)
                    continue;
                style.Text.resizeTextForBestFit = false;
                style.Text.fontSize = style.Title ? StationTextRules.TitleSize : StationTextRules.BodySize;
                style.Text.horizontalOverflow = HorizontalWrapMode.Wrap;
                style.Text.verticalOverflow = VerticalWrapMode.Truncate;
                if (style.Slot)
                {
                    style.Text.rectTransform.sizeDelta = new(StationTextRules.SlotWidth, 44);
                    style.Text.alignment = TextAnchor.MiddleCenter;
                }
            }

        // The generated extra panels refresh after the captions are settled; each one was hidden
        // above if its station type does not match.
        RefineryBeakerPanel.Refresh(panel);
        SporeChamberPanel.Refresh(panel);
    }

    /// <summary>
    /// Reapplies only the machine-specific title and the translated action
    /// caption; a panel without a machine title is refreshed in full.
    /// </summary>
    internal static void Maintain(MixingStationInterface panel)
    {
        // Only the owned panel is maintained, and calls for any other panel do nothing.
        if (_owner != panel)
            return;
        if (!panel.IsOpen)
        {
            // A closed owner gets its stock text and layout back.
            Restore();
            return;
        }

        string? title = Title(panel);
        if (title == null)
        {
            // Without a machine title, the seed and pseudo labels depend on the current product,
            // so the full pass runs instead.
            Refresh(panel);
            return;
        }
        foreach (Caption caption in Captions)
            if (caption.Alive && caption.Role == "Title")
                caption.Apply(title);
            else if (caption.Alive && caption.Role == "Action")
                caption.Translate();
    }

    /// <summary>
    /// Restores only when this panel is the owner, so another window cannot undo the current one's
    /// changes.
    /// </summary>
    internal static void Restore(MixingStationInterface panel)
    {
        if (_owner == panel)
            Restore();
    }

    /// <summary>
    /// Each property is reset only if it still holds the value Refresh forced, so changes the game
    /// made meanwhile survive. Example: a title forced to TitleSize and later resized by the game
    /// keeps the game's size.
    /// </summary>
    internal static void Restore()
    {
        foreach (Caption caption in Captions)
            caption.Restore();
        foreach (TextStyle style in Styles)
        {
            if (style.Text == null)
                continue;
            if (!style.Text.enableAutoSizing)
                style.Text.enableAutoSizing = style.Auto;
            if (style.Text.fontSize == (style.Title ? StationTextRules.TitleSize : StationTextRules.BodySize))
                style.Text.fontSize = style.Size;
            if (style.Text.enableWordWrapping)
                style.Text.enableWordWrapping = style.Wrap;
            if (style.Text.overflowMode == TextOverflowModes.Ellipsis)
                style.Text.overflowMode = style.Overflow;
            if (style.Slot && style.Text.rectTransform.sizeDelta == new Vector2(StationTextRules.SlotWidth, 44))
                style.Text.rectTransform.sizeDelta = style.Dimensions;
            if (style.Slot && style.Text.alignment == TextAlignmentOptions.Center)
                style.Text.alignment = style.Alignment;
        }
        foreach (LegacyStyle style in LegacyStyles)
        {
            if (style.Text == null)
                continue;
            if (!style.Text.resizeTextForBestFit)
                style.Text.resizeTextForBestFit = style.Auto;
            if (style.Text.fontSize == (style.Title ? StationTextRules.TitleSize : StationTextRules.BodySize))
                style.Text.fontSize = style.Size;
            if (style.Text.horizontalOverflow == HorizontalWrapMode.Wrap)
                style.Text.horizontalOverflow = style.Wrap;
            if (style.Text.verticalOverflow == VerticalWrapMode.Truncate)
                style.Text.verticalOverflow = style.Overflow;
            if (style.Slot && style.Text.rectTransform.sizeDelta == new Vector2(StationTextRules.SlotWidth, 44))
                style.Text.rectTransform.sizeDelta = style.Dimensions;
            if (style.Slot && style.Text.alignment == TextAnchor.MiddleCenter)
                style.Text.alignment = style.Alignment;
        }
        // Emptying the lists and nulling the owner makes the next Refresh treat any panel as new.
        Captions.Clear();
        Styles.Clear();
        LegacyStyles.Clear();
        _owner = null;
    }
}

/// <summary>
/// One postfix is registered on three window methods found by reflection, so labels are recomputed
/// after the window opens, its contents change or its display mode updates.
/// </summary>
[HarmonyPatch]
internal static class NativeMixerCaptionPatch
{
    [HarmonyTargetMethods]
    private static IEnumerable<System.Reflection.MethodBase?> Targets()
    {
        yield return AccessTools.Method(typeof(MixingStationInterface), nameof(MixingStationInterface.Open));
        yield return AccessTools.Method(typeof(MixingStationInterface), nameof(MixingStationInterface.StationContentsChanged));
        yield return AccessTools.Method(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateDisplayMode));
    }

    /// <summary>
    /// Last priority lets other postfixes on these methods run first, so this pass sees the text
    /// they leave.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(MixingStationInterface __instance) =>
        MixerPanelLabels.Refresh(__instance);
}
