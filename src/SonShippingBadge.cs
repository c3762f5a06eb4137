/*
 * Harmony postfixes on conversation UI creation and on opening a conversation both call Refresh
 * with force, which restyles the shipping contact's row. Static fields track a single conversation
 * and entry, the label and background found there, and their original colour and text, so Restore
 * can put them back. Release restores the row and then forgets it. Clear also resets the one-time
 * warning flag.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Text = UnityEngine.UI.Text;
using Image = UnityEngine.UI.Image;
using MessageConversation = Il2CppScheduleOne.Messaging.MSGConversation;

namespace BrateVo;

[HarmonyPatch(typeof(MessageConversation), nameof(MessageConversation.CreateUI))]
internal static class SonShippingBadgeCreatedPatch
{
    [HarmonyPostfix]
    private static void Postfix(MessageConversation __instance) =>
        SonShippingBadge.Refresh(__instance, true);
}

[HarmonyPatch(typeof(MessageConversation), nameof(MessageConversation.SetOpen))]
internal static class SonShippingBadgeOpenPatch
{
    [HarmonyPostfix]
    private static void Postfix(MessageConversation __instance) =>
        SonShippingBadge.Refresh(__instance, true);
}

internal static class SonShippingBadge
{
    private static readonly Color Orange = new(1f, 0.45f, 0f, 1f);
    private static MessageConversation? _owner;
    private static RectTransform? _entry;
    private static Image? _background;
    private static Text? _label;
    private static Color _originalColor;
    private static string? _originalText;
    private static bool _applied;
    private static bool _warned;

    /// <summary>
    /// Compares the sender's NPC id to the contact id using ordinal rules; a missing sender never
    /// matches.
    /// </summary>
    private static bool Owns(MessageConversation conversation) =>
        string.Equals(conversation._sender?._npcId, SonShippingContact.ContactId, StringComparison.Ordinal);

    // The shipping contact's row wears an orange "S" badge in place of its initial.
    internal static void Refresh(MessageConversation conversation, bool force)
    {
        try
        {
            if (conversation == null || !Owns(conversation)) return;
            var entry = conversation.entry;
            if (entry == null) { Release(); return; }
            // Without force, the call returns when the badge is already applied to this same
            // conversation and entry.
            if (!force && _applied && _owner == conversation && _entry == entry) return;
            // Moving to another conversation, or to a rebuilt entry, restores the old row first.
            if (_owner != conversation || _entry != entry) Release();
            _owner = conversation;
            _entry = entry;
            if (_label == null || _background == null)
            {
                // Takes the first Text, inactive ones included, whose parent has an Image and
                // whose text is at most two characters.
                foreach (var text in entry.GetComponentsInChildren<Text>(true))
                {
                    var image = text.transform.parent != null ? text.transform.parent.GetComponent<Image>() : null;
                    if (image == null || text.text == null || text.text.Length > 2) continue;
                    _label = text;
                    _background = image;
                    break;
                }
                // When nothing matches, the owner stays recorded but no badge is applied.
                if (_label == null || _background == null) return;
                _originalColor = _background.color;
                _originalText = _label.text;
            }
            _background.color = Orange;
            _label.text = "S";
            _applied = true;
        }
        catch (Exception e)
        {
            // Logs only the first failure until Clear resets the flag.
            if (!_warned) BrateVoMod.Log.Warning("Shipping badge: " + e.Message);
            _warned = true;
        }
    }

    private static void Restore()
    {
        if (!_applied) return;
        // Reverts only when the row still shows orange and "S", so a row that something else has
        // changed is left alone.
        if (_background != null && _label != null && _background.color == Orange && _label.text == "S")
        {
            _background.color = _originalColor;
            _label.text = _originalText!;
        }
        _applied = false;
    }

    private static void Release()
    {
        Restore();
        _owner = null;
        _entry = null;
        _background = null;
        _label = null;
        _originalText = null;
    }

    internal static void Clear()
    {
        try { Release(); }
        catch (Exception e) { if (!_warned) BrateVoMod.Log.Warning("Shipping badge cleanup: " + e.Message); }
        finally
        {
            // The fields are reset even when Release throws.
            _owner = null;
            _entry = null;
            _background = null;
            _label = null;
            _originalText = null;
            _applied = false;
            _warned = false;
        }
    }
}
