/*
 * Makes console commands in the Console contact's incoming phone messages clickable. Update tracks
 * the left mouse button: on press it runs Find and stores the hit, and on release it runs Find
 * again. A command runs only when both hits name the same bubble and link, the pointer moved at
 * most 10 pixels, and the text moved at most one unit. Find raycasts the UI, then lays out the
 * bubble's plain text again with a TextGenerator to turn each link's character range into
 * rectangles it can test. Activate copies the command to the clipboard and submits its tokens to
 * the game console.
 */
using System;
using S1API.Console;
using S1API.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateVo;

internal static class SonConsoleCommandLinks {
    /// <summary>
    /// Origin is the text's world position at hit time, so a scroll between press and release can
    /// be detected.
    /// </summary>
    private sealed record Hit(MessageBubble Bubble, SonConsoleLink Link, Vector3 Origin);
    private static Hit _pressed;
    private static Vector2 _pressPosition;

    internal static void Activate(SonConsoleLink link) {
        // The clipboard is written before submission, so it holds the command even if submitting
        // throws.
        GUIUtility.systemCopyBuffer = link.Command;
        var parsed = new Il2CppSystem.Collections.Generic.List<string>();
        // Splitting drops empty entries, so "give  x 2" becomes the three tokens give, x and 2.
        foreach (string part in link.Command.Split(' ', StringSplitOptions.RemoveEmptyEntries)) parsed.Add(part);
        Il2CppScheduleOne.Console.SubmitCommand(parsed);
    }

    private static Hit Find(Vector2 position, EventSystem events) {
        MSGConversation conversation = PlayerSingleton<MessagesApp>.Instance?.currentConversation;
        // Only an open conversation owned by the Console contact can contain links.
        if (conversation is null || !conversation.IsOpen || !SonConsoleContact.Owns(conversation)) return null;
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        events.RaycastAll(new PointerEventData(events) { position = position }, hits);
        if (hits.Count == 0) return null;
        // Only the topmost raycast result is considered.
        GameObject target = hits[0].gameObject;
        if (target == null) return null;
        MessageBubble bubble = target.GetComponentInParent<MessageBubble>();
        // Only left-aligned bubbles with a text component that sit inside this conversation's
        // bubble container qualify.
        if (bubble == null || bubble.alignment != MessageBubble.Alignment.Left || bubble.content == null
            || conversation.bubbleContainer == null || !bubble.transform.IsChildOf(conversation.bubbleContainer)) return null;
        // Link Start and Length are used below as indices into the plain body text, not into the
        // raw bubble text.
        SonConsoleLink[] links = SonConsoleRules.PhoneLinks(bubble.text);
        if (links.Length == 0) return null;

        Text text = bubble.content;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                text.rectTransform, position, hits[0].module?.eventCamera, out var local)) return null;
        TextGenerationSettings settings = text.GetGenerationSettings(text.rectTransform.rect.size);
        // Rich text is turned off so generator character indices line up one to one with the plain
        // body.
        settings.richText = false;
        var generator = new TextGenerator();
        try {
            string body = SonConsoleRules.PlainPhoneText(bubble.text);
            if (!generator.Populate(body, settings)) return null;
            var characters = generator.GetCharactersArray();
            var lines = generator.GetLinesArray();
            // Generator output is in pixels; dividing by pixelsPerUnit gives local units, so a
            // cursor x of 40 at scale 2 maps to 20.
            float scale = text.pixelsPerUnit;
            if (scale <= 0f || lines.Length == 0) return null;
            foreach (SonConsoleLink link in links)
            for (int i = link.Start; i < link.Start + link.Length && i < characters.Length; i++) {
                // Whitespace is skipped so gaps between words never count as a hit.
                if (char.IsWhiteSpace(body[i])) continue;
                int line = 0;
                while (line + 1 < lines.Length && lines[line + 1].startCharIdx <= i) line++;
                var c = characters[i];
                // The line's bottom edge is topY minus its height, which gives the rectangle's
                // lower y.
                var rect = new Rect(c.cursorPos.x / scale, (lines[line].topY - lines[line].height) / scale,
                    c.charWidth / scale, lines[line].height / scale);
                if (rect.Contains(local)) return new Hit(bubble, link, text.rectTransform.position);
            }
            return null;
        } finally {
            // The generator is disposed on every exit path, including the early returns.
            generator.System_IDisposable_Dispose();
        }
    }

    // A click is a press and release on the same command of the same bubble, without dragging or scrolling between.
    internal static void Update() {
        EventSystem events = EventSystem.current;
        if (events == null) { _pressed = null; return; }
        Vector2 position = Input.mousePosition;
        if (Input.GetMouseButtonDown(0)) {
            _pressPosition = position;
            _pressed = Find(position, events);
            return;
        }
        if (!Input.GetMouseButtonUp(0) || _pressed is null) return;
        Hit pressed = _pressed;
        _pressed = null;
        // 100 is 10 pixels squared: a move of (6,8) gives 100 and still counts, while (8,8) gives
        // 128 and is rejected.
        if ((position - _pressPosition).sqrMagnitude > 100f) return;
        Hit released = Find(position, events);
        if (released is null || released.Bubble != pressed.Bubble || released.Link != pressed.Link
            || Vector3.Distance(released.Origin, pressed.Origin) > 1f) return;
        Activate(released.Link);
    }

    /// <summary>
    /// Drops any press in progress so a later release cannot activate it.
    /// </summary>
    internal static void Clear() { _pressed = null; }
}
