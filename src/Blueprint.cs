using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmartBuild;

/// <summary>
/// A named set of pieces, each posed in the blueprint's own frame: the origin piece stands at
/// zero, and the frame turns with that piece's yaw.
/// </summary>
internal sealed class Blueprint
{
    /// <summary>How near a point must lie to the bounds' faces to count as on them.</summary>
    internal const float EdgeTolerance = 0.05f;

    public string Name { get; }
    public List<WorldPiece> Items { get; }

    public Blueprint(string name, List<WorldPiece> items)
    {
        Name = name;
        Items = items;
    }

    /// <summary>
    /// A blueprint from pieces in the world. The first is the origin, so placing the blueprint
    /// puts that piece where the ghost is; only its yaw is taken out, so tilts are kept.
    /// </summary>
    public static Blueprint FromWorld(string name, IReadOnlyList<WorldPiece> pieces)
    {
        // Needs at least one piece; the first piece's position becomes zero.
        var origin = pieces[0].Position;
        // Only the yaw is inverted. An origin turned 90° and tilted keeps just its tilt once
        // stored.
        var toLocal = GridMath.Inverse(GridMath.Yaw(pieces[0].Rotation.eulerAngles.y));
        var items = new List<WorldPiece>(pieces.Count);
        foreach (var piece in pieces)
        {
            // Rotations get the same inverse yaw as positions, so the frame stays consistent when
            // PoseOf applies copyRot.
            items.Add(new WorldPiece(piece.Prefab, toLocal * (piece.Position - origin), toLocal * piece.Rotation,
                piece.Category, piece.Info));
        }
        return new Blueprint(name, items);
    }

    /// <summary>Where one item goes in a copy of the blueprint posed at copyPos/copyRot.</summary>
    public void PoseOf(int index, Vector3 copyPos, Quaternion copyRot, out Vector3 pos, out Quaternion rot)
    {
        var item = Items[index];
        // Example: copy at (10,0,0) with copyRot Quaternion.Euler(0,90,0) and item at (1,0,0)
        // gives pos (10,0,-1).
        pos = copyPos + copyRot * item.Position;
        rot = copyRot * item.Rotation;
    }

    /// <summary>How many of each prefab a number of copies takes.</summary>
    public Dictionary<string, int> PieceCounts(int copies)
    {
        var counts = new Dictionary<string, int>();
        foreach (var item in Items)
        {
            counts.TryGetValue(item.Prefab, out var count);
            // Each item adds the copy count, so a prefab used 3 times with copies 2 counts 6.
            counts[item.Prefab] = count + copies;
        }
        return counts;
    }

    /// <summary>The amounts summed per name, in the order the names were first seen.</summary>
    public static List<KeyValuePair<string, int>> CombineAmounts(IEnumerable<KeyValuePair<string, int>> pairs)
    {
        var combined = new List<KeyValuePair<string, int>>();
        var indexOf = new Dictionary<string, int>();
        foreach (var pair in pairs)
        {
            if (indexOf.TryGetValue(pair.Key, out var index))
            {
                // KeyValuePair is immutable, so the entry is replaced in place. Example:
                // (wood,2),(stone,1),(wood,3) gives (wood,5),(stone,1).
                combined[index] = new KeyValuePair<string, int>(pair.Key, combined[index].Value + pair.Value);
            }
            else
            {
                indexOf[pair.Key] = combined.Count;
                combined.Add(pair);
            }
        }
        return combined;
    }

    /// <summary>The box around every item's measured box, in the blueprint's frame.</summary>
    public (Vector3 min, Vector3 max) LocalBounds(Func<string, PieceBounds> lookup)
    {
        // With no items, min stays at MaxValue and max at MinValue, so the box comes back
        // inverted.
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        foreach (var item in Items)
        {
            var box = lookup(item.Prefab);
            // The bits of i pick min or max per axis; i = 5 (binary 101) is (max.x, min.y, max.z).
            // All eight corners are needed because a rotated box's extremes lie at its corners.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? box.Min.x : box.Max.x,
                    (i & 2) == 0 ? box.Min.y : box.Max.y,
                    (i & 4) == 0 ? box.Min.z : box.Max.z);
                var point = item.Position + item.Rotation * corner;
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
        }
        return (min, max);
    }

    /// <summary>
    /// The items' snap points that lie on the blueprint's outer bounds, in its frame. Points
    /// shared by neighbouring pieces are kept once.
    /// </summary>
    public List<Vector3> OuterSnapPoints(Func<string, PieceBounds> lookup)
    {
        var (min, max) = LocalBounds(lookup);
        var points = new List<Vector3>();
        var seen = new HashSet<(int, int, int)>();
        foreach (var item in Items)
        {
            var snaps = lookup(item.Prefab).Snaps;
            if (snaps == null)
            {
                continue;
            }
            foreach (var snap in snaps)
            {
                var point = item.Position + item.Rotation * snap;
                // Points are keyed by position rounded to the centimetre, so points that round to
                // the same key count as one.
                if (IsOuter(point, min, max) && seen.Add((Mathf.RoundToInt(point.x * 100f),
                        Mathf.RoundToInt(point.y * 100f), Mathf.RoundToInt(point.z * 100f))))
                {
                    points.Add(point);
                }
            }
        }
        return points;
    }

    /// <summary>
    /// The step from one copy to the next, found the way <see cref="Footprint.Measure"/> finds
    /// one piece's: across the outer snap points where they span an axis, else the bounds' size,
    /// so repeated copies meet edge to edge.
    /// </summary>
    public Steps FootprintSteps(Func<string, PieceBounds> lookup)
    {
        var snaps = OuterSnapPoints(lookup).ToArray();
        var (min, max) = LocalBounds(lookup);
        var size = max - min;
        return new Steps
        {
            X = Footprint.SnapSpan(snaps, 0) ?? new Vector3(size.x, 0f, 0f),
            Y = Footprint.SnapSpan(snaps, 1) ?? new Vector3(0f, size.y, 0f),
            Z = Footprint.SnapSpan(snaps, 2) ?? new Vector3(0f, 0f, size.z)
        };
    }

    /// <summary>Names where a point sits on each axis of the bounds, e.g. "snap x-high y-low z-mid".</summary>
    public static string SnapPointLabel(Vector3 point, Vector3 min, Vector3 max, float tolerance)
    {
        return "snap x-" + Side(point.x, min.x, max.x, tolerance) +
            " y-" + Side(point.y, min.y, max.y, tolerance) +
            " z-" + Side(point.z, min.z, max.z, tolerance);
    }

    /// <summary>The distinct prefabs, most used first; ties keep the order first seen.</summary>
    public IEnumerable<string> PrefabsByUsage()
    {
        var counts = PieceCounts(1);
        return Items.Select(item => item.Prefab).Distinct().OrderByDescending(prefab => counts[prefab]);
    }

    /// <summary>The item indices lowest first, so a piece is built after what it stands on.</summary>
    public List<int> PlacementOrder()
    {
        // OrderBy is stable, so pieces at equal height keep their blueprint order.
        return Enumerable.Range(0, Items.Count).OrderBy(index => Items[index].Position.y).ToList();
    }

    private static bool IsOuter(Vector3 point, Vector3 min, Vector3 max)
    {
        for (var axis = 0; axis < 3; axis++)
        {
            if (Side(point[axis], min[axis], max[axis], EdgeTolerance) != "mid")
            {
                return true;
            }
        }
        return false;
    }

    private static string Side(float value, float min, float max, float tolerance)
    {
        // Low is tested first, so in bounds thinner than twice the tolerance a point counts as
        // low. Example: min 0, max 0.08, value 0.04 gives "low".
        return value <= min + tolerance ? "low" : value >= max - tolerance ? "high" : "mid";
    }
}
