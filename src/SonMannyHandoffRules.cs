/*
 * Engine-independent rules and geometry for Manny's desk handoff, built on System.Numerics
 * vectors. They cover the tolerance for aligning to the desk, smoothstep easing, parsing generic
 * choice labels, clamping an arm's reach, running queued cleanup actions so failures can be
 * retried, and planning where the phone and cable go on a tabletop and how they move. Most
 * geometry methods reject non-finite or out-of-range input by returning a neutral value or
 * throwing, rather than producing NaN positions.
 */
using System.Numerics;

namespace BrateVo;

internal static class SonMannyHandoffRules
{
   internal const float WorkingLineSeconds = 5.5f;
   /// <summary>
   /// AlignmentProgress reaches 1 once this many seconds have elapsed.
   /// </summary>
   internal const float AlignmentSeconds = .65f;

   internal static bool CanAlignToDesk(Vector3 position, Vector3 anchor)
   {
      Vector3 delta = position - anchor;
      // The position must be within 0.2 vertically, within 0.5 horizontally (0.25 is compared
      // against the squared distance) and no more than 0.15 below the anchor on Z; for example, a
      // delta of (0.3, 0, 0.3) gives 0.18 and passes, while (0.4, 0, 0.4) gives 0.32 and fails.
      return float.IsFinite(delta.X) && float.IsFinite(delta.Y) && float.IsFinite(delta.Z) &&
         MathF.Abs(delta.Y) <= .2f && delta.X * delta.X + delta.Z * delta.Z <= .25f && delta.Z >= -.15f;
   }

   internal static float AlignmentProgress(float elapsed)
   {
      if (!float.IsFinite(elapsed)) return 0;
      float progress = Math.Clamp(elapsed / AlignmentSeconds, 0, 1);
      // Smoothstep 3p² − 2p³ starts and ends with zero slope; at elapsed 0.325 the progress is
      // 0.5, and the eased value is 0.5 × 0.5 × 2 = 0.5.
      return progress * progress * (3 - 2 * progress);
   }

   internal static int GenericChoiceIndex(string? label)
   {
      if (label is null || !label.StartsWith("GENERIC_CHOICE_", StringComparison.Ordinal)) return -1;
      ReadOnlySpan<char> digits = label.AsSpan("GENERIC_CHOICE_".Length);
      // Empty suffixes, suffixes longer than six digits and leading zeros are rejected, so each
      // index has exactly one spelling and always fits in an int: "GENERIC_CHOICE_12" gives 12,
      // while "GENERIC_CHOICE_012" gives -1.
      if (digits.Length is 0 or > 6 || (digits.Length > 1 && digits[0] == '0')) return -1;
      int index = 0;
      foreach (char digit in digits)
      {
         if (digit is < '0' or > '9') return -1;
         index = index * 10 + digit - '0';
      }
      return index;
   }

   internal static (Vector3 Target, float Stretch) Reach(Vector3 shoulder, Vector3 target, float upper, float lower)
   {
      Vector3 offset = target - shoulder;
      float distance = offset.Length();
      float limb = upper + lower;
      // Limbs outside 0.1 to 0.6, non-finite input and a target sitting on the shoulder all return
      // the shoulder with zero stretch.
      if (!float.IsFinite(distance) || !float.IsFinite(limb) || upper is < .1f or > .6f || lower is < .1f or > .6f || distance < .001f)
         return (shoulder, 0);

      float geometricMinimum = MathF.Abs(upper - lower) + .025f;
      float compliantMinimum = limb * .94f;
      // The reach is clamped between the shortest fold (|upper − lower| + 0.025) and 94% of full
      // length, so the arm never locks straight; with upper = lower = 0.3, a distance of 0.7
      // clamps to 0.564.
      float clamped = Math.Clamp(distance, geometricMinimum, compliantMinimum);
      // Stretch is 1 up to 0.94 × limb and falls to 0 at 1.12 × limb; with limb 0.6, a distance of
      // 0.6 gives (0.672 − 0.6) / 0.108 ≈ 0.67.
      float stretch = Math.Clamp((limb * 1.12f - distance) / (limb * .18f), 0, 1);
      return (shoulder + offset / distance * clamped, stretch);
   }

   internal static void Drain(Stack<Action> actions, Action<Exception> failed)
   {
      List<Action> retained = [];
      // Only the count present on entry is run, so actions pushed during the loop stay queued for
      // a later Drain instead of running now.
      for (int pending = actions.Count, drained = 0; drained < pending; drained++)
      {
         Action action = actions.Pop();
         try { action(); }
         catch (Exception error) { retained.Add(action); failed(error); }
      }
      // Failed actions are pushed back in reverse of the order they were popped, so they return to
      // their original stack order: if A was on top of B and both fail, A ends up on top again.
      for (int index = retained.Count - 1; index >= 0; index--) actions.Push(retained[index]);
   }
}

internal static class SonMannyCableGeometry
{
   internal sealed record Layout(
      Vector3 Phone, Vector3 Rest, Vector3 Guide, Vector3 AnchorProbe, float Side);

   internal static Layout Plan(Vector3 min, Vector3 max, Vector3 computer)
   {
      Vector3 size = max - min;
      if (!Finite(min) || !Finite(max) || !Finite(computer) ||
          size.X is < 1.2f or > 3f || size.Z is < .65f or > 1.6f || size.Y is < .02f or > .4f)
         throw new ArgumentException("The native tabletop bounds are invalid.");

      Vector3 center = (min + max) * .5f;
      // Side is +1 when the computer's X is at or right of the table's center, otherwise -1; the
      // phone is placed opposite the computer and the cable items toward it.
      float side = computer.X >= center.X ? 1 : -1;
      // Example: bounds from (0, 1, 0) to (2, 1.05, 1) with the computer at X 1.5 give side 1, the
      // phone at (0.72, 1.0578, 0.86) and the rest point at (0.9, 1.0578, 0.9).
      Vector3 phone = new(center.X - side * size.X * .14f, max.Y + .0078f, center.Z + size.Z * .36f);
      Vector3 rest = new(phone.X + side * .18f, max.Y + .0078f, center.Z + size.Z * .4f);
      Vector3 guide = new(center.X + side * .2f, max.Y + .01f, center.Z + size.Z * .34f);
      Vector3 probe = new(center.X + side * .28f, max.Y + .045f, center.Z + size.Z * .28f);
      return new(phone, rest, guide, probe, side);
   }

   // Derive the endpoint from its native socket and return-cable anchor, never placement order.
   internal static int NativeEnd(Vector3 first, Vector3 last, Vector3 plug, Vector3 anchor, Vector3 destination)
   {
      if (!Finite(first) || !Finite(last) || !Finite(plug) || !Finite(anchor) || !Finite(destination) ||
          Vector3.Distance(first, last) < .12f || Vector3.Distance(plug, destination) > .45f) return -1;
      bool firstNative = Vector3.Distance(first, plug) <= .035f && Vector3.Distance(last, anchor) <= .2f;
      bool lastNative = Vector3.Distance(last, plug) <= .035f && Vector3.Distance(first, anchor) <= .2f;
      // The result is 0 when the first point sits on the plug and the last is near the anchor, 1
      // for the mirror case, and -1 when both or neither fit, so an ambiguous cable is never
      // guessed.
      return firstNative == lastNative ? -1 : firstNative ? 0 : 1;
   }

   internal static Vector3 TipAt(Vector3 rest, Vector3 destination, float t)
   {
      t = Math.Clamp(t, 0, 1);
      // The tip moves in a straight line and is lifted by a sine arc that is zero at both ends and
      // peaks 0.035 up at t = 0.5.
      return Vector3.Lerp(rest, destination, t) + Vector3.UnitY * (MathF.Sin(t * MathF.PI) * .035f);
   }

   internal static Vector3 Route(Vector3 anchor, Vector3 guide, Vector3 end, Vector3 forward, float t)
   {
      t = Math.Clamp(t, 0, 1);
      // The first 40% of t runs straight from anchor to guide; the rest is a cubic Bézier from the
      // guide to the end.
      if (t <= .4f) return Vector3.Lerp(anchor, guide, t / .4f);

      Vector3 outward = new(guide.X - anchor.X, 0, guide.Z - anchor.Z);
      // If the guide is directly above the anchor there is no horizontal direction to normalize,
      // so -forward is used instead.
      outward = outward.LengthSquared() < .000001f ? -forward : Vector3.Normalize(outward);
      Vector3 first = guide + outward * .08f;
      // Placing the last control point behind the end along forward makes the cable arrive aligned
      // with the socket's forward direction.
      Vector3 second = end - forward * .06f;
      float u = (t - .4f) / .6f;
      float inverse = 1 - u;
      return guide * (inverse * inverse * inverse) + first * (3 * inverse * inverse * u) +
         second * (3 * inverse * u * u) + end * (u * u * u);
   }

   private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
