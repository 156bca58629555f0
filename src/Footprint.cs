/*
 * Measures a placement ghost in its own frame: the lowest and highest extent of its meshes along
 * each axis, and one span vector per axis between its snap points. Measure takes the eight bounds
 * corners of each MeshFilter under the ghost through that child's matrix and back into the ghost's
 * local space. When no mesh is found, it uses a box from (-1, 0, -1) to (1, 1, 1). The snap points
 * come from the ghost's Piece, also in local space. SnapSpan turns them into a vector per axis,
 * and the measured width, height or depth along that axis is used when no span can be found.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SmartBuild
{
    internal struct Footprint
    {
        /// <summary>
        /// These hold the local extents. Width, Height and Depth are read from them.
        /// </summary>
        public float MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public Vector3 SpanX, SpanY, SpanZ;
        public int SnapCount;
        public Vector3[] Snaps;

        public float Width => MaxX - MinX;
        public float Height => MaxY - MinY;
        public float Depth => MaxZ - MinZ;

        /// <summary>
        /// Snap points that spread less than 0.1 along an axis give no span for that axis.
        /// </summary>
        private const float MinSnapSpan = 0.1f;

        /// <summary>
        /// Points within 0.05 of the lowest or highest value are averaged into that end.
        /// </summary>
        private const float SnapGroupTolerance = 0.05f;

        public static Footprint Measure(GameObject ghost)
        {
            // The minimums start at float.MaxValue and the maximums at float.MinValue, so the
            // first corner replaces both.
            var footprint = new Footprint
            {
                MinX = float.MaxValue, MaxX = float.MinValue,
                MinY = float.MaxValue, MaxY = float.MinValue,
                MinZ = float.MaxValue, MaxZ = float.MinValue,
            };
            bool measured = false;
            foreach (MeshFilter mesh in ghost.GetComponentsInChildren<MeshFilter>())
            {
                if (mesh.sharedMesh == null)
                {
                    continue;
                }
                Bounds bounds = mesh.sharedMesh.bounds;
                // The child's own matrix, so offset children land where their mesh draws.
                Matrix4x4 toWorld = mesh.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = ghost.transform.InverseTransformPoint(toWorld.MultiplyPoint3x4(corner));
                    footprint.MinX = Mathf.Min(footprint.MinX, local.x);
                    footprint.MaxX = Mathf.Max(footprint.MaxX, local.x);
                    footprint.MinY = Mathf.Min(footprint.MinY, local.y);
                    footprint.MaxY = Mathf.Max(footprint.MaxY, local.y);
                    footprint.MinZ = Mathf.Min(footprint.MinZ, local.z);
                    footprint.MaxZ = Mathf.Max(footprint.MaxZ, local.z);
                    measured = true;
                }
            }
            if (!measured)
            {
                // The whole struct is replaced here; the snap fields are filled in afterwards, so
                // the fallback keeps them.
                footprint = new Footprint { MinX = -1f, MaxX = 1f, MinY = 0f, MaxY = 1f, MinZ = -1f,
                    MaxZ = 1f };
            }
            Vector3[] snaps = SnapPoints(ghost);
            footprint.SnapCount = snaps.Length;
            footprint.Snaps = snaps;
            // With no usable span along x and a width of 4, SpanX becomes (4, 0, 0).
            footprint.SpanX = SnapSpan(snaps, 0) ?? new Vector3(footprint.Width, 0f, 0f);
            footprint.SpanY = SnapSpan(snaps, 1) ?? new Vector3(0f, footprint.Height, 0f);
            footprint.SpanZ = SnapSpan(snaps, 2) ?? new Vector3(0f, 0f, footprint.Depth);
            return footprint;
        }

        private static Vector3[] SnapPoints(GameObject ghost)
        {
            var list = new List<Transform>();
            // A ghost without a Piece gives an empty array, so SnapCount is 0 and every span falls
            // back to the measured size.
            Piece piece = ghost.GetComponent<Piece>();
            if (piece != null)
            {
                piece.GetSnapPoints(list);
            }
            var local = new Vector3[list.Count];
            for (int i = 0; i < local.Length; i++)
            {
                local[i] = ghost.transform.InverseTransformPoint(list[i].position);
            }
            return local;
        }

        /// <summary>
        /// The vector between the averaged points at the low and the high end of one axis, or null
        /// when there are fewer than two points or they lie too close together on that axis.
        /// </summary>
        internal static Vector3? SnapSpan(Vector3[] points, int axis)
        {
            if (points.Length < 2)
            {
                return null;
            }
            float low = float.MaxValue;
            float high = float.MinValue;
            foreach (Vector3 point in points)
            {
                low = Mathf.Min(low, point[axis]);
                high = Mathf.Max(high, point[axis]);
            }
            // Lows of 0 and highs of 0.08 are closer than 0.1, so the result is null.
            if (high - low < MinSnapSpan)
            {
                return null;
            }
            var lowPoint = Vector3.zero;
            var highPoint = Vector3.zero;
            int lowCount = 0;
            int highCount = 0;
            foreach (Vector3 point in points)
            {
                // A point is tested against both ends separately, so one point can fall into both
                // groups.
                if (point[axis] <= low + SnapGroupTolerance)
                {
                    lowPoint += point;
                    lowCount++;
                }
                if (point[axis] >= high - SnapGroupTolerance)
                {
                    highPoint += point;
                    highCount++;
                }
            }
            // Each group holds at least the points at the extreme value, so neither count is zero.
            // For example, (0,0,0), (0,1,0), (2,0,0) and (2,1,0) on axis 0 average to (0,0.5,0)
            // and (2,0.5,0), giving (2,0,0). When the two ends are offset from each other, the
            // result also has parts along the other axes.
            return highPoint / highCount - lowPoint / lowCount;
        }
    }
}
