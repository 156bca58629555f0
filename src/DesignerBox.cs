using System;
using System.Collections.Generic;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// The designer volume: a box given by its corner, its yaw and its size, and the geometry around it.
    /// </summary>
    internal sealed class DesignerBox
    {
        /// <summary>
        /// Points up to 0.05 outside any face still count as inside, so pieces lying flush with a
        /// wall are not lost to float error.
        /// </summary>
        public const float Tolerance = 0.05f;
        public static readonly Vector3 DefaultSize = new Vector3(8f, 4f, 8f);

        public Vector3 Corner;
        public float Yaw;

        public Vector3 Size;

        public DesignerBox(Vector3 corner, float yaw, Vector3 size)
        {
            Corner = corner;
            Yaw = yaw;
            Size = size;
        }

        public Quaternion Rotation => GridMath.Yaw(Yaw);

        /// <summary>
        /// Each axis grows by its delta times step and is kept within [1, max]. For example, size x
        /// 8 with dx 1, step 5 and max 10 gives 13, clamped to 10.
        /// </summary>
        public void Resize(int dx, int dy, int dz, float step, float max)
        {
            Size = new Vector3(
                Clamp(Size.x + dx * step, max),
                Clamp(Size.y + dy * step, max),
                Clamp(Size.z + dz * step, max));
        }

        /// <summary>
        /// Raising max to at least 1 keeps the upper bound from falling below the lower one when
        /// max is under 1.
        /// </summary>
        private static float Clamp(float value, float max) =>
            Mathf.Clamp(value, 1f, Mathf.Max(1f, max));

        /// <summary>
        /// Undoes the yaw about the corner, so inside points have local coordinates from 0 up to
        /// Size on each axis.
        /// </summary>
        public Vector3 ToLocal(Vector3 world) =>
            GridMath.Inverse(Rotation) * (world - Corner);

        public bool Contains(Vector3 world)
        {
            Vector3 local = ToLocal(world);
            return local.x >= -Tolerance && local.x <= Size.x + Tolerance
                && local.y >= -Tolerance && local.y <= Size.y + Tolerance
                && local.z >= -Tolerance && local.z <= Size.z + Tolerance;
        }

        /// <summary>
        /// Half the size is turned by the yaw and added to the corner, because the corner rather
        /// than the centre is the pivot.
        /// </summary>
        public Vector3 Center => Corner + Rotation * (Size * 0.5f);

        public Vector3[] Corners()
        {
            var result = new Vector3[8];
            Quaternion rotation = Rotation;
            // Bit 0 of i picks the far side in x, bit 1 in y and bit 2 in z, so index 0 is Corner
            // and index 7 is the opposite corner.
            for (int i = 0; i < 8; i++)
            {
                Vector3 local = new Vector3(
                    (i & 1) != 0 ? Size.x : 0f,
                    (i & 2) != 0 ? Size.y : 0f,
                    (i & 4) != 0 ? Size.z : 0f);
                result[i] = Corner + rotation * local;
            }
            return result;
        }

        /// <summary>
        /// The box corner for a ghost at <paramref name="pivot"/>: the lowest of the ghost's own points,
        /// measured in the box's frame, so the box starts where the ghost's parts actually are.
        /// </summary>
        public static Vector3 CornerFor(Vector3 pivot, float yaw, Quaternion rotation,
            IList<Vector3> localPoints)
        {
            // With no points there is nothing to measure, so the box starts at the pivot.
            if (localPoints == null || localPoints.Count == 0)
            {
                return pivot;
            }
            Quaternion box = GridMath.Yaw(yaw);
            Quaternion inverse = GridMath.Inverse(box);
            // Starting at MaxValue lets the first point set every component.
            var lowest = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            foreach (Vector3 point in localPoints)
            {
                // The point as the ghost places it, turned into the box's own frame.
                lowest = Vector3.Min(lowest, inverse * (rotation * point));
            }
            // The minimum is taken per axis in the box frame, so the result need not be one of the
            // points. Local (-1, 0, 2) and (3, -0.5, 1) give (-1, -0.5, 1).
            return pivot + box * lowest;
        }

        /// <summary>
        /// Merges the current selection with a new scan: ids the box found last time but that are no
        /// longer selected are excluded from then on. <paramref name="insideOrdered"/> comes first, in
        /// its own order.
        /// </summary>
        public static List<int> MergeSelection(IList<int> current, ICollection<int> boxLast,
            HashSet<int> excluded, IList<int> insideOrdered)
        {
            var held = new HashSet<int>(current);
            // Ids selected again are no longer excluded.
            excluded.RemoveWhere(held.Contains);
            // An id the box found last time that is no longer selected was deselected by hand, so
            // later scans must not pick it up again. The caller's excluded set is changed in
            // place.
            foreach (int id in boxLast)
            {
                if (!held.Contains(id))
                {
                    excluded.Add(id);
                }
            }
            var result = new List<int>();
            var seen = new HashSet<int>();
            // For example, current {1, 2, 5}, boxLast {1, 2, 3} and inside [2, 4, 3] exclude 3 and
            // give [2, 4], and then 5 is added to make [2, 4, 5].
            foreach (int id in insideOrdered)
            {
                if (!excluded.Contains(id) && seen.Add(id))
                {
                    result.Add(id);
                }
            }
            // Selected ids the scan did not find are kept at the end, unless the box found them last time.
            foreach (int id in current)
            {
                if (!boxLast.Contains(id) && seen.Add(id))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        /// <summary>
        /// Points on the box's faces, every <paramref name="spacing"/> along each axis plus the far
        /// edge, that lie within <paramref name="radius"/> of <paramref name="world"/>.
        /// </summary>
        public List<Vector3> SnapPointsNear(Vector3 world, float radius, float spacing)
        {
            var result = new List<Vector3>();
            // A spacing of zero would never end the tick loop, and a radius of zero or less cannot
            // reach any point.
            if (radius <= 0f || spacing <= 0f)
            {
                return result;
            }
            Vector3 local = ToLocal(world);
            // Ticks at every spacing step along the axis, plus the far wall.
            float[][] ticks =
            {
                Ticks(Size.x, spacing), Ticks(Size.y, spacing), Ticks(Size.z, spacing),
            };
            // Distances are compared squared, so no square root is needed.
            float reach = radius * radius;
            var added = new HashSet<long>();
            Quaternion rotation = Rotation;
            // For each axis, the two walls at right angles to it. The other two axes take turns as
            // across and beyond.
            for (int axis = 0; axis < 3; axis++)
            {
                int across = (axis + 1) % 3;
                int beyond = (axis + 2) % 3;
                int far = ticks[axis].Length - 1;
                for (int wall = 0; wall <= 1; wall++)
                {
                    int plane = wall == 0 ? 0 : far;
                    // With a single tick the far wall is the near wall, so it is skipped.
                    if (wall == 1 && far == 0)
                    {
                        break;
                    }
                    float dPlane = local[axis] - ticks[axis][plane];
                    // The partial sums only grow, so a wall or row already out of reach is dropped
                    // early.
                    if (dPlane * dPlane > reach)
                    {
                        continue;
                    }
                    for (int u = 0; u < ticks[across].Length; u++)
                    {
                        float dU = local[across] - ticks[across][u];
                        if (dPlane * dPlane + dU * dU > reach)
                        {
                            continue;
                        }
                        for (int v = 0; v < ticks[beyond].Length; v++)
                        {
                            float dV = local[beyond] - ticks[beyond][v];
                            if (dPlane * dPlane + dU * dU + dV * dV > reach)
                            {
                                continue;
                            }
                            int[] index = new int[3];
                            index[axis] = plane;
                            index[across] = u;
                            index[beyond] = v;
                            // Each index gets 20 bits of the key. Edge and corner points shared by
                            // two or three walls are then added only once.
                            if (!added.Add(((long)index[0] << 40) | ((long)index[1] << 20) | (uint)index[2]))
                            {
                                continue;
                            }
                            // Ticks are in the box frame and are turned and moved into the world
                            // here.
                            var facePoint = new Vector3(ticks[0][index[0]], ticks[1][index[1]], ticks[2][index[2]]);
                            result.Add(Corner + rotation * facePoint);
                        }
                    }
                }
            }
            return result;
        }

        private static float[] Ticks(float length, float spacing)
        {
            var result = new List<float>();
            // The small margin stops a tick that lies almost on the far wall from repeating it.
            // Length 8 with spacing 3 gives 0, 3, 6, 8, and length 6 gives 0, 3, 6.
            for (int step = 0; step * spacing < length - 0.0001f; step++)
            {
                result.Add(step * spacing);
            }
            result.Add(length);
            return result.ToArray();
        }

        /// <summary>
        /// The candidate nearest to <paramref name="point"/> within <paramref name="maxDistance"/>, or
        /// the point itself when none is that close.
        /// </summary>
        public static Vector3 SnapTo(Vector3 point, IList<Vector3> candidates, float maxDistance)
        {
            Vector3 best = point;
            // A candidate at exactly maxDistance still counts. With no candidate in reach, the
            // point comes back unchanged.
            float bestDistance = maxDistance * maxDistance;
            bool found = false;
            foreach (Vector3 candidate in candidates)
            {
                float distance = (candidate - point).sqrMagnitude;
                if (distance > bestDistance)
                {
                    continue;
                }
                // Among candidates at equal distance, the first one wins.
                if (!found || distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                    found = true;
                }
            }
            return best;
        }

        /// <summary>
        /// Indices of the given centres, nearest the box corner first, ties by index.
        /// </summary>
        public List<int> OriginOrder(IList<Vector3> centres)
        {
            var order = new List<int>(centres.Count);
            for (int i = 0; i < centres.Count; i++)
            {
                order.Add(i);
            }
            Vector3 origin = Corner;
            // List.Sort is not stable, so ties are ordered by index to keep the result the same on
            // every call.
            order.Sort((a, b) =>
            {
                int compare = (centres[a] - origin).sqrMagnitude.CompareTo((centres[b] - origin).sqrMagnitude);
                return compare != 0 ? compare : a.CompareTo(b);
            });
            return order;
        }
    }
}
