/*
 * Placement rules for the phone dock: a tolerance box and tilt limit for the phone's offset from
 * the socket, and a state machine that turns mouse edges into arm, drag and dock.
 */
using System;
using System.Numerics;

namespace BrateVo
{
    internal static class SonPhoneDockRules
    {
        internal const float HalfWidth = .035f, HalfLength = .06f, HeightTolerance = .018f;
        /// <summary>
        /// Non-finite input never fits; the box is ±0.035 across, ±0.018 in height and ±0.06
        /// lengthwise, with at most 10 degrees of tilt.
        /// </summary>
        internal static bool Fits(Vector3 offset, float angle) =>
            float.IsFinite(offset.X) && float.IsFinite(offset.Y) && float.IsFinite(offset.Z) && float.IsFinite(angle) &&
                angle >= 0f && angle <= 10f && MathF.Abs(offset.X) <= HalfWidth && MathF.Abs(offset.Y) <= HeightTolerance &&
                MathF.Abs(offset.Z) <= HalfLength;
        internal sealed class Placement
        {
            internal bool Armed { get; private set; }
            internal bool Dragging { get; private set; }
            internal bool Docked { get; private set; }
            internal bool Update(bool ready, bool down, bool held, bool up, bool fits)
            {
                if (Docked) return false;
                // Arming needs a ready call with the button fully idle, so a click held from
                // before cannot start a drag. Only a release that fits docks, and after that every
                // call returns false.
                if (!Armed) { if (ready && !held && !down && !up) Armed = true; return false; }
                if (down) Dragging = true;
                if (!Dragging) return false;
                if (up) { Dragging = false; if (fits) { Docked = true; return true; } }
                else if (!held) Dragging = false;  // release outside the port
                return false;
            }
        }
    }
}
