/*
 * Pure geometry for a phone screen designed at 360 logical units wide. Physical sizes are divided
 * by the width scale before being compared with the fixed layout constants. The registration form
 * is centred inside the body, a background image is cropped to cover its view, and a scroll
 * position is chosen that keeps a focused field in sight.
 */
using System;

namespace BrateVo;

internal static class SonPhoneLayout
{
    internal const string IconResource = "StrainONator.SonAppIcon.png";
    internal const string BackgroundResource =
        "StrainONator.SonLoginBackground.png";
    internal const float ReferenceWidth = 360f;
    internal const float Header = 64f;
    internal const float SidePadding = 24f;
    internal const float BottomPadding = 16f;
    internal const float Brand = 32f;
    internal const float Wordmark = 30f;
    internal const float Kicker = 18f;
    internal const float IntroGap = 12f;
    internal const float Heading = 30f;
    internal const float FieldLabel = 22f;
    internal const float Field = 46f;
    internal const float FieldGap = 14f;
    internal const float Feedback = 40f;
    internal const float Primary = 48f;
    internal const float NoticeGap = 12f;
    internal const float Notice = 36f;
    internal const float RegistrationHeight = 408f;

    internal readonly record struct Frame(float Scale, float Height,
        float BodyBottom, float BodyHeight, float FormTop);

    internal static Frame Measure(
        float width, float height, bool registration,
        float extraFeedback = 0)
    {
        if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0
            || height <= 0 || !float.IsFinite(extraFeedback)
            || extraFeedback < 0)
            throw new ArgumentOutOfRangeException(nameof(width),
                "Phone dimensions must be positive and finite.");
        // For example, a width of 720 gives a scale of 2, so a height of 1600 becomes 800 logical
        // units.
        var scale = width / ReferenceWidth;
        var logicalHeight = height / scale;
        // The body offset is 12 for registration and 104 otherwise. It is returned as BodyBottom.
        var body = registration ? 12 : 104;
        var bodyHeight = Math.Max(0,
            logicalHeight - Header - body);
        // Continuing the example for registration: bodyHeight is 800-64-12 = 724, and
        // (724-408-0-16)/2 = 150 is clamped to 60. Short screens get at least 12.
        var formTop = Math.Clamp(
            (bodyHeight - RegistrationHeight - extraFeedback
                - BottomPadding) / 2,
            12, 60);
        return new Frame(
            scale, logicalHeight, body, bodyHeight, formTop);
    }

    internal readonly record struct Crop(
        float X, float Y, float Width, float Height);

    internal static Crop Cover(float imageWidth, float imageHeight,
        float viewWidth, float viewHeight)
    {
        foreach (var v in new[] { imageWidth, imageHeight, viewWidth,
            viewHeight })
            if (!float.IsFinite(v) || v <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageWidth));
        var sourceAspect = imageWidth / imageHeight;
        var targetAspect = viewWidth / viewHeight;
        // The result is a normalized crop. An image of 1000x500 (aspect 2) in a square view gives
        // width 0.5 and height 1, so X is 0.25 and Y is 0, which keeps the centre.
        var width = Math.Min(1f, targetAspect / sourceAspect);
        var height = Math.Min(1f, sourceAspect / targetAspect);
        return new Crop(
            (1 - width) / 2, (1 - height) / 2, width, height);
    }

    /// <summary>
    /// An empty string means the username is acceptable.
    /// </summary>
    internal static string RegistrationError(string username)
        => string.IsNullOrWhiteSpace(username)
            ? "Enter a username to continue." : "";

    /// <summary>Moves only the minimum needed to keep the focused field near
    /// the visible safe area.</summary>
    internal static float Reveal(
        float currentTop, float fieldTop, float fieldBottom,
        float viewportHeight, float contentHeight)
    {
        var maximum = contentHeight - viewportHeight;
        // When the content fits the viewport, there is nothing to scroll and the top position is
        // returned.
        if (maximum <= 0) return 1;
        const float Margin = 12;
        var desired = currentTop;
        // The view aligns to the field's top, with a 12-unit margin, when the field is above the
        // view or too tall to fit with padding. Otherwise it scrolls just enough to show the
        // bottom.
        if (fieldTop < currentTop + Margin
            || fieldBottom - fieldTop + SidePadding > viewportHeight)
            desired = fieldTop - Margin;
        else if (fieldBottom > currentTop + viewportHeight - Margin)
            desired = fieldBottom - viewportHeight + Margin;
        // The result is inverted, so 1 is the top and 0 is the bottom. For example, content 1000
        // and viewport 400 give a maximum of 600, and desired 300 yields 0.5.
        return 1 - Math.Clamp(desired / maximum, 0, 1);
    }
}
