/*
 * Checks every cell of a grid layout sized from the ghost's footprint by moving a cloned probe
 * through each pose. If no cell is blocked and the player can afford the whole grid, it places the
 * pieces in chunks across frames while PlacementHistory captures them. Begin runs this work as a
 * coroutine wrapped in Guard, which turns any exception into a log entry and a player message, and
 * then destroys the probe and calls PlacementHistory.Finish. When TryStart refuses, nothing
 * starts, and Begin still returns true.
 */
using System.Collections;
using UnityEngine;

namespace SmartBuild;

// Fans the ghost into a whole grid and builds it in one input, running as a coroutine.
internal static class GridPlacer
{
    /// <summary>
    /// Validation yields after every 200 cells, that is, after indexes 199, 399 and so on.
    /// </summary>
    private const int ValidatePerFrame = 200;

    public static bool Begin(Player player, Piece piece, GameObject ghost)
    {
        if (!PlacementHistory.TryStart(player, "Still placing the previous grid"))
            return true;

        var layout = GridState.LayoutFor(Footprint.Measure(ghost));
        var probe = GameApi.CloneGhost(player);
        probe.name = "SmartBuildProbe";
        probe.SetActive(true);

        Plugin.Instance.StartCoroutine(Guard(
            Run(player, piece, probe, ghost.transform.position, ghost.transform.rotation, layout, GridState.FollowTerrain),
            probe, player));
        return true;
    }

    /// <summary>
    /// Steps the inner enumerator by hand because C# forbids yield inside a try that has a catch.
    /// The finally runs when the inner enumerator ends, when it throws, or when this enumerator is
    /// disposed.
    /// </summary>
    private static IEnumerator Guard(IEnumerator inner, GameObject probe, Player player)
    {
        try
        {
            while (true)
            {
                bool moved;
                object current = null;
                try
                {
                    moved = inner.MoveNext();
                    if (moved) current = inner.Current;
                }
                catch (System.Exception ex)
                {
                    Plugin.LogOnce("placer", "Grid placement failed: " + ex);
                    GameApi.Message(player, "Grid placement failed, see the BepInEx log");
                    moved = false;
                }
                if (!moved) break;
                yield return current;
            }
        }
        finally
        {
            if (probe != null) Object.Destroy(probe);
            PlacementHistory.Finish();
        }
    }

    private static IEnumerator Run(Player player, Piece piece, GameObject probe,
        Vector3 anchor, Quaternion rot, GridLayout layout, bool followTerrain)
    {
        int total = layout.Count;

        // Ground height is sampled once at the anchor, and each cell's position is then adjusted
        // relative to it.
        float? anchorGround = followTerrain ? GameApi.GroundHeight(anchor) : null;
        int blocked = 0;
        for (int i = 0; i < total; i++)
        {
            layout.Pose(anchor, rot, i, out var p, out var r);
            if (anchorGround != null) p = GameApi.FollowTerrain(anchorGround.Value, p);
            probe.transform.SetPositionAndRotation(p, r);
            // Pushes the probe's new pose into the physics engine so the validator's queries see
            // it at this cell.
            Physics.SyncTransforms();
            if (!CellValidator.IsValid(player, piece, probe, p)) blocked++;

            if (i % ValidatePerFrame == ValidatePerFrame - 1) yield return null;
            if (player == null) yield break;
        }
        if (blocked > 0)
        {
            GameApi.Message(player, $"Grid blocked: {blocked} of {total} cells can't be placed");
            yield break;
        }

        // Read once here, so every chunk below uses the same free or paid decision.
        bool free = GameApi.IsFree(player, piece);
        if (!GridCost.CanAfford(player, piece, total))
        {
            // One summary message, not a shower of top-right errors.
            GameApi.Message(player, GridCost.Shortage(player, piece, total));
            yield break;
        }

        GridState.Reset();
        GridHold.Release();
        // The grid is taken in small chunks.
        PlacementHistory.BeginCapture(System.DateTime.UtcNow.Ticks);
        int perFrame = ModConfig.PlacePerFrame.Value;
        string stopped = null;
        bool cheated = player.NoCostCheat();
        // With total 25 and perFrame 10, the chunks cover cells 0–9, 10–19 and 20–24, where count
        // is 5.
        for (int i = 0; i < total && stopped == null; i += perFrame)
        {
            if (player == null || GameApi.IsDead(player))
            {
                stopped = $"Stopped after {PlacementHistory.Captured.Count} pieces";
                break;
            }

            int count = Mathf.Min(perFrame, total - i);
            if (!free)
            {
                if (!GridCost.CanAfford(player, piece, count))
                {
                    stopped = $"Stopped after {PlacementHistory.Captured.Count} pieces: {GridCost.Shortage(player, piece, count)}";
                    break;
                }
                // Resources are taken per chunk before placing, so a mid-way shortage leaves only
                // whole chunks placed.
                GameApi.ConsumeResources(player, piece, count);
            }
            PlacementHistory.EnterCaptureWindow();
            try
            {
                for (int j = i; j < i + count; j++)
                {
                    layout.Pose(anchor, rot, j, out var p, out var r);
                    if (anchorGround != null) p = GameApi.FollowTerrain(anchorGround.Value, p);
                    // The flag is true only for the grid's first cell.
                    GameApi.PlacePiece(player, piece, p, r, j == 0, cheated);
                }
            }
            finally
            {
                // Leaves the capture window even if PlacePiece throws.
                PlacementHistory.ExitCaptureWindow();
            }
            yield return null;
        }

        int captured = PlacementHistory.Captured.Count;
        PlacementHistory.EndCapture(!free);
        GameApi.Message(player, stopped ?? $"Placed {captured} pieces");
    }
}
