using System;
using UnityEngine;

namespace SmartBuild
{
    // Pure arithmetic shared by the controllers. Nothing here reads game state.
    internal static class GridMath
    {
        // The number of cells of a grid, from the absolute counts.
        public static int CellCount(int cols, int rows, int layers)
        {
            // Signs carry direction only; -3 columns, 2 rows and 1 layer give 6 cells.
            return Math.Abs(cols) * Math.Abs(rows) * Math.Abs(layers);
        }

        // Steps a signed count that skips zero by a delta, clamped to ±max.
        public static int StepSigned(int value, int delta, int max)
        {
            // Shifts toward zero to get a plain count, steps, then shifts back so zero is never
            // returned. With value 3, delta 2 and max 4 this gives 2, then 4, then 5, clamped to
            // 4.
            var magnitude = value > 0 ? value - 1 : value + 1;
            magnitude += delta;
            return ClampInt(magnitude >= 0 ? magnitude + 1 : magnitude - 1, -max, max);
        }

        // The brick's span plus a fixed world gap along its own axis.
        public static Vector3 Step(Vector3 span, float gap)
        {
            // A near-zero span is returned unchanged, since it has no direction to add the gap
            // along. Span (2,0,0) with gap 0.5 gives (2.5,0,0); a negative gap shortens it.
            return span.sqrMagnitude < 0.000001f ? span : span + span.normalized * gap;
        }

        // Rotations about the vertical, horizontal and viewing axes, and their combination as yaw, then pitch,
        // then roll.
        public static Quaternion Yaw(float degrees)
        {
            // Half-angle form: 90 degrees gives (0, 0.7071, 0, 0.7071).
            var half = degrees * Mathf.Deg2Rad * 0.5f;
            return new Quaternion(0f, Mathf.Sin(half), 0f, Mathf.Cos(half));
        }

        public static Quaternion Pitch(float degrees)
        {
            var half = degrees * Mathf.Deg2Rad * 0.5f;
            return new Quaternion(Mathf.Sin(half), 0f, 0f, Mathf.Cos(half));
        }

        public static Quaternion Roll(float degrees)
        {
            var half = degrees * Mathf.Deg2Rad * 0.5f;
            return new Quaternion(0f, 0f, Mathf.Sin(half), Mathf.Cos(half));
        }

        public static Quaternion Turn(Vector3 pitchYawRoll)
        {
            // Applied to a vector, roll acts first and yaw last.
            return Yaw(pitchYawRoll.y) * Pitch(pitchYawRoll.x) * Roll(pitchYawRoll.z);
        }

        // The conjugate, which is the inverse of a unit rotation.
        public static Quaternion Inverse(Quaternion q)
        {
            // Only valid for unit quaternions.
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        // Renormalized, falling back to identity for a degenerate quaternion.
        public static Quaternion Normalized(Quaternion q)
        {
            var length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (length < 0.000001f)
            {
                return Quaternion.identity;
            }
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        // How far the held grid moves for one step, measured along the builder's view: forward runs along
        // whichever of the grid's flattened depth or width axes, either way, points most along the camera's
        // heading; right runs across it, and up along the world's vertical.
        public static Vector3 NudgeOffset(Vector3 cameraForward, Quaternion heldRotation, int right, int forward, int up,
            float step)
        {
            // Height is dropped so looking up or down does not change the choice; looking straight
            // down leaves every dot near zero and depth wins.
            var view = new Vector3(cameraForward.x, 0f, cameraForward.z);
            var depth = Flat(heldRotation * Vector3.forward);
            var width = Flat(heldRotation * Vector3.right);
            var candidates = new[] { depth, -depth, width, -width };
            var along = Vector3.forward;
            var best = float.NegativeInfinity;
            foreach (var axis in candidates)
            {
                if (axis == Vector3.zero)
                {
                    continue;
                }
                var length = Vector3.Dot(axis, view);
                // The small margin keeps the earlier candidate on a tie, so the order depth,
                // -depth, width, -width decides.
                if (length > best + 0.00001f)
                {
                    best = length;
                    along = axis;
                }
            }
            // Along turned a quarter clockwise seen from above: along (0,0,1) gives across
            // (1,0,0).
            var across = new Vector3(along.z, 0f, -along.x);
            return (along * forward + across * right + Vector3.up * up) * step;
        }

        // The heading of a direction with its height dropped, or zero while it faces straight up or down.
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            var length = Mathf.Sqrt(v.x * v.x + v.z * v.z);
            return length < 0.0001f ? Vector3.zero : v / length;
        }

        // Where the origin lies as a fraction of the way from min to max, clamped to 0..1; the middle when the
        // range is empty.
        public static float PivotFraction(float min, float max)
        {
            var span = max - min;
            if (span < 0.0001f)
            {
                return 0.5f;
            }
            // Min -1 and max 3 put the origin a quarter of the way along, giving 0.25.
            var fraction = -min / span;
            return fraction < 0f ? 0f : fraction > 1f ? 1f : fraction;
        }

        public static int ClampInt(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        // Keeps a spacing value inside the ±max range.
        public static float ClampGap(float value, float max)
        {
            return value < -max ? -max : value > max ? max : value;
        }

        // Clamps a spacing value to ±max and rounds it to three decimals.
        public static float SnapClamp(float value, float max)
        {
            return (float)Math.Round(Mathf.Clamp(value, -max, max), 3);
        }
    }
}
