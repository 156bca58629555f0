using UnityEngine;

namespace SmartBuild;

/// <summary>
/// One piece as a blueprint holds it. Category and Info are the optional extra values a
/// <c>.blueprint</c> line carries, null when it has none.
/// </summary>
internal readonly struct WorldPiece
{
    public readonly string Prefab;
    public readonly Vector3 Position;
    public readonly Quaternion Rotation;
    public readonly string Category;
    public readonly string Info;

    public WorldPiece(string prefab, Vector3 position, Quaternion rotation, string category, string info)
    {
        Prefab = prefab;
        Position = position;
        Rotation = rotation;
        Category = category;
        Info = info;
    }
}

/// <summary>
/// One prefab's measured box and snap points, in its own frame. The default is unmeasured:
/// a zero box and no snaps.
/// </summary>
internal readonly struct PieceBounds
{
    /// <summary>
    /// Corners in the prefab's own frame; Min and Max both zero is how the unmeasured default
    /// shows.
    /// </summary>
    public readonly Vector3 Min;
    public readonly Vector3 Max;
    /// <summary>
    /// Null, not empty, in the default value, so test it before looping.
    /// </summary>
    public readonly Vector3[] Snaps;

    public PieceBounds(Vector3 min, Vector3 max, Vector3[] snaps)
    {
        Min = min;
        Max = max;
        Snaps = snaps;
    }
}
