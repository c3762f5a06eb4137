using System;
using System.Globalization;

namespace BrateVo;

/// <summary>The mod's texts in the language that the Language setting names; Spanish from SpanishText.</summary>
internal static class ModText
{
    /// <summary>
    /// Outside Spanish, and for null, the text is returned unchanged. A missing Spanish entry also
    /// falls back to the given text.
    /// </summary>
    internal static string T(string text, string context = null)
    {
        if (text == null || ModConfig.Settings.Language != ModLanguage.Spanish) return text;
        // A "context|text" key is tried first, so the same text can translate differently by
        // context.
        if (context != null && SpanishText.Entries.TryGetValue(context + "|" + text, out string qualified))
            return qualified;
        return SpanishText.Entries.TryGetValue(text, out string spanish) ? spanish : text;
    }

    /// <summary>
    /// The format string is translated before arguments are inserted, so a Spanish entry must keep
    /// the same {0}, {1} placeholders. The invariant culture means numbers always use '.'.
    /// </summary>
    internal static string F(FormattableString text) =>
        string.Format(CultureInfo.InvariantCulture, T(text.Format), text.GetArguments());

    // A text shown earlier may have been written in either language.
    internal static bool Is(string shown, string text) =>
        shown != null && (shown == text ||
            SpanishText.Entries.TryGetValue(text, out string spanish) && shown == spanish);
}
