/*
 * Geometry for the pour view, in System.Numerics types: where the picked-up bottle goes, how far
 * it moves each frame, the box the tipping bottle sweeps, and the camera placement. Frame gathers
 * bounds, a table area and four extra points, then fits a camera tilted about X.
 */
using System.Numerics;

namespace BrateVo
{
    internal static class ReGenePourViewRules
    {
        internal const float StagingOffset = -.12f;
        internal const float MouthRadius = .055f;
        internal const float StagingForwardOffset = -.24f;
        internal const float CameraMargin = .06f;
        internal const float CameraLeftOffset = -.12f;

        internal static Vector3 PickupOffset(Vector3 mouth, Vector3 target)
        {
            // Only depth changes; mouth (0.1, 0.3, 0.4) with target Z 0.1 gives (0, 0, -0.3).
            return new(0, 0, target.Z - mouth.Z);
        }

        internal static Vector3 PickupStep(float remainingDepth, Vector3 gripRay, float clearance, float deltaTime)
        {
            // Returns no step for non-finite input, a non-positive frame time, or a near-zero Z,
            // which the division below would blow up.
            if (!float.IsFinite(remainingDepth) || !float.IsFinite(gripRay.X) || !float.IsFinite(gripRay.Y) ||
                !float.IsFinite(gripRay.Z) || !float.IsFinite(clearance) || !float.IsFinite(deltaTime) ||
                deltaTime <= 0 || Math.Abs(gripRay.Z) < .01f)
            {
                return Vector3.Zero;
            }

            // Cap the frame time and the 0.6m/s pace, and finish once within
            // tolerance rather than animating forever.
            float time = Math.Min(deltaTime, .05f);
            // Exponential approach: remaining 0.1 at dt 0.05 gives 0.1·(1−e^−0.6) ≈ 0.045, clamped
            // to 0.03.
            float toward = Math.Clamp(remainingDepth * (1 - MathF.Exp(-12 * time)), -.6f * time, .6f * time);
            if (Math.Abs(remainingDepth) < .00005f)
            {
                toward = remainingDepth;
            }

            // Moves along the grip ray until its Z equals toward; ray (0, −1, 2) with toward 0.03
            // gives (0, −0.015, 0.03).
            Vector3 ray = gripRay * (toward / gripRay.Z);
            if (ray.Y < 0)
            {
                // Never drop further than the remaining clearance.
                ray *= Math.Clamp(Math.Max(0, clearance) / -ray.Y, 0, 1);
            }
            return ray;
        }

        internal static Vector3[] TippingBounds(
            IEnumerable<Vector3> bottleBounds, Vector3 mouth, Vector3 target)
        {
            Vector3[] relative = bottleBounds.Select(p => p - mouth).ToArray();
            // Largest distance from the Z axis through the mouth.
            float radius = relative.Max(p => MathF.Sqrt(p.X * p.X + p.Y * p.Y));
            float front = relative.Min(p => p.Z), back = relative.Max(p => p.Z);
            // Bits 0, 1 and 2 of i choose the X, Y and Z side of the box's eight corners.
            return [.. Enumerable.Range(0, 8).Select(i => target + new Vector3(
                (i & 1) == 0 ? -radius : radius,
                (i & 2) == 0 ? .04f - radius : .18f + radius,
                (i & 4) == 0 ? front : back))];
        }

        internal static Vector3[] TableArea(Vector3 target, float floor)
        {
            // Four floor corners, X −0.16 to +0.23 and Z −0.32 to +0.1 around the target.
            return
            [
                new(target.X - .16f, floor, target.Z - .32f), new(target.X + .23f, floor, target.Z - .32f),
                new(target.X - .16f, floor, target.Z + .1f), new(target.X + .23f, floor, target.Z + .1f),
            ];
        }

        internal static View Frame(
            Vector3 target, IEnumerable<Vector3> bounds, float aspect)
        {
            List<Vector3> points = [.. bounds];
            if (points.Count == 0) throw new InvalidDataException(
                "Mary Jane has no pour-view bounds.");
            float floor = points.Min(p => p.Y);
            Vector3 focus = target + new Vector3(CameraLeftOffset, 0, 0);
            // Focus height sits halfway between the floor and 0.22 above the target.
            focus.Y = (floor + target.Y + .22f) * .5f;
            points.AddRange(TableArea(target, floor));
            // Adds four points at the target's depth, offset −0.3 or +0.14 in X and −0.12 or +0.32
            // in Y.
            for (int left = -1; left <= 1; left += 2)
                for (int fore = -1; fore <= 1; fore += 2)
                    points.Add(target + new Vector3(
                        left < 0 ? -.3f : .14f,
                        fore < 0 ? -.12f : .32f,
                        0));
            // 0.5235988 radians is 30°, the camera's tilt about X.
            Quaternion rotation = Quaternion.CreateFromAxisAngle(
                Vector3.UnitX, .5235988f);
            Quaternion inverse = Quaternion.Inverse(rotation);
            float distance = RefineryPourViewRules.FitDistance(
                points.Select(p =>
                {
                    // Points are expressed in the camera's tilted axes, relative to the focus.
                    Vector3 local = Vector3.Transform(p - focus, inverse);
                    return (local.X, local.Y, local.Z);
                }),
                aspect) + CameraMargin;
            // The camera sits that distance back from the focus, opposite the tilted +Z axis.
            return new(focus - Vector3.Transform(Vector3.UnitZ, rotation) * distance,
                distance);
        }

        internal readonly record struct View(Vector3 Position, float Distance);
    }
}
