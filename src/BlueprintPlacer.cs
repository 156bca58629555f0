/*
 * Arms one saved blueprint and, on a click, places every copy of it that the grid layout asks for.
 * Begin takes a snapshot of the armed blueprint and the ghost's pose, then runs Run as a coroutine
 * inside Guard, which always pairs PlacementHistory.TryStart with PlacementHistory.Finish. Run
 * goes through three steps in order. It first checks every pose of every copy against the world,
 * then checks the cost of all copies, and only then places the blueprint copy by copy, charging
 * each copy just before it is placed. If either check fails, nothing is placed, charged or
 * recorded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// Arms placement of a saved blueprint and places every copy of it the
    /// current grid layout asks for when clicked.
    /// </summary>
    internal static class BlueprintPlacer
    {
        /// <summary>
        /// Validation gives up a frame when the running check count, after its increment, leaves 49
        /// modulo 50. That happens after checks 49, 99, 149 and so on.
        /// </summary>
        private const int ValidatePerFrame = 50;

        /// <summary>
        /// The saved blueprint armed for placement, or null.
        /// </summary>
        public static Blueprint Active { get; private set; }

        /// <summary>
        /// Begin reads this at click time and passes that blueprint to Run. Arming a different
        /// blueprint mid-placement does not change the run already in progress.
        /// </summary>
        public static void Arm(Blueprint blueprint)
        {
            Active = blueprint;
        }

        /// <summary>
        /// With nothing armed, Begin returns false and the click is not taken.
        /// </summary>
        public static void Disarm()
        {
            Active = null;
        }

        /// <summary>
        /// Resolves every distinct prefab once and measures a ghost clone of
        /// each.
        /// </summary>
        public static bool TryMeasure(Player player, Blueprint blueprint, out Dictionary<string, Piece> pieces, out Dictionary<string, PieceBounds> bounds, out string missing)
        {
            // The out values are always assigned, even when it fails. On failure, missing names
            // the first prefab that has no scene prefab or no Piece, and the dictionaries hold
            // only what was resolved before it.
            pieces = new Dictionary<string, Piece>();
            bounds = new Dictionary<string, PieceBounds>();
            missing = null;

            foreach (var item in blueprint.Items)
            {
                // Duplicate prefabs are skipped, so a blueprint with forty walls resolves and
                // measures the wall prefab once.
                if (pieces.ContainsKey(item.Prefab))
                {
                    continue;
                }

                var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item.Prefab) : null;
                var piece = source != null ? source.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    missing = item.Prefab;
                    return false;
                }

                pieces[item.Prefab] = piece;
                // The clone is destroyed in the finally, so it is removed even when
                // Footprint.Measure throws.
                var clone = GameApi.CloneGhost(source, player);
                try
                {
                    var footprint = Footprint.Measure(clone);
                    bounds[item.Prefab] = new PieceBounds(
                        new Vector3(footprint.MinX, footprint.MinY, footprint.MinZ),
                        new Vector3(footprint.MaxX, footprint.MaxY, footprint.MaxZ),
                        footprint.Snaps);
                }
                finally
                {
                    UnityEngine.Object.Destroy(clone);
                }
            }

            return true;
        }

        /// <summary>The grid layout for the blueprint, stepped and bounded by
        /// its measured footprint.</summary>
        public static GridLayout RepeatsFor(Blueprint blueprint, Dictionary<string, PieceBounds> bounds)
        {
            // A prefab missing from bounds gives a default PieceBounds instead of throwing. Steps
            // and local bounds are packed into a Footprint for GridState.LayoutFor, and Snaps is
            // left unset.
            System.Func<string, PieceBounds> lookup = prefab => bounds.TryGetValue(prefab, out var b) ? b : default;
            var steps = blueprint.FootprintSteps(lookup);
            var (min, max) = blueprint.LocalBounds(lookup);

            return GridState.LayoutFor(new Footprint
            {
                SpanX = steps.X,
                SpanY = steps.Y,
                SpanZ = steps.Z,
                MinX = min.x,
                MaxX = max.x,
                MinY = min.y,
                MaxY = max.y,
                MinZ = min.z,
                MaxZ = max.z
            });
        }

        /// <summary>
        /// The rotation one unit of the blueprint was laid with (tilt is
        /// already in the rotation, so back it out before reducing to yaw).
        /// </summary>
        public static Quaternion AnchorRotation(GameObject ghost)
        {
            // Right-multiplying by the inverse tilt removes the tilt, the remaining yaw angle is
            // rebuilt, and the tilt is applied again. For example, a ghost at Yaw(90)·Tilt reduces
            // to Yaw(90), which gives back Yaw(90)·Tilt.
            return GridMath.Yaw(
                       (ghost.transform.rotation * GridMath.Inverse(GridState.TiltRotation))
                       .eulerAngles.y)
                   * GridState.TiltRotation;
        }

        /// <summary>
        /// Places the armed blueprint around the ghost's world pose. Every
        /// pose is validated against the real world before a single piece is
        /// consumed or instantiated, which keeps an unpaid or blocked
        /// blueprint from half-placing.
        /// </summary>
        /// <returns>Whether the click was taken by a blueprint.</returns>
        public static bool Begin(Player player, GameObject ghost)
        {
            var blueprint = Active;
            if (blueprint == null)
            {
                return false;
            }

            // While a previous placement is still running, the click is still reported as taken,
            // so it does not fall through to normal building.
            if (!PlacementHistory.TryStart(player, "Still placing the previous blueprint"))
            {
                return true;
            }

            // The anchor position, the rotation and GridState.FollowTerrain are fixed at click
            // time. Moving the ghost or changing settings while the coroutine runs does not affect
            // this placement.
            var anchor = ghost.transform.position;
            var rot = AnchorRotation(ghost);
            Plugin.Instance.StartCoroutine(Guard(Run(player, blueprint, anchor, rot, GridState.FollowTerrain), player));
            return true;
        }

        /// <summary>
        /// Guard drives the inner enumerator by hand so that its MoveNext can sit inside a try with
        /// a catch. An exception is logged once, reported to the player and ends the loop, and the
        /// outer finally then calls PlacementHistory.Finish.
        /// </summary>
        private static IEnumerator Guard(IEnumerator inner, Player player)
        {
            try
            {
                while (true)
                {
                    bool advanced;
                    try
                    {
                        advanced = inner.MoveNext();
                    }
                    catch (System.Exception e)
                    {
                        Plugin.LogOnce("blueprint-place", "Blueprint placement failed: " + e);
                        GameApi.Message(player, "Blueprint placement failed, see the BepInEx log");
                        advanced = false;
                    }

                    if (!advanced)
                    {
                        break;
                    }
                    // Passes on whatever Run yielded, so Unity waits exactly as Run asked.
                    yield return inner.Current;
                }
            }
            finally
            {
                PlacementHistory.Finish();
            }
        }

        private static IEnumerator Run(Player player, Blueprint blueprint, Vector3 anchor, Quaternion rot, bool followTerrain)
        {
            // Measuring runs again on every click. A prefab that can no longer be resolved stops
            // the run before any probe is made.
            if (!TryMeasure(player, blueprint, out var pieces, out var bounds, out var missing))
            {
                GameApi.Message(player, "Missing piece: " + missing + " (this blueprint needs a mod that isn't loaded)");
                yield break;
            }

            // One active ghost clone per distinct prefab, moved to each pose in
            // turn and checked by the placement rules.
            var probes = new Dictionary<string, GameObject>();
            // The probes are made active so the placement rules see them as real objects. The
            // finally at the end destroys them on every exit, including each yield break.
            try
            {
                foreach (var prefabName in pieces.Keys)
                {
                    var clone = GameApi.CloneGhost(ZNetScene.instance.GetPrefab(prefabName), player);
                    clone.name = "SmartBuildBlueprintProbe";
                    clone.SetActive(true);
                    probes[prefabName] = clone;
                }

                // Example: a 3 by 2 layout has 6 copies, and with a 20-item blueprint that gives
                // 120 poses to validate. perCopyCounts holds the count of each prefab in one copy,
                // and order holds item indices used by both loops.
                var repeats = RepeatsFor(blueprint, bounds);

                var copies = repeats.Count;
                var itemsPerCopy = blueprint.Items.Count;
                var total = copies * itemsPerCopy;

                var perCopyCounts = blueprint.PieceCounts(1);

                var order = blueprint.PlacementOrder();

                // One ground height captured up front, so every copy is
                // shifted relative to the anchor's.
                float? anchorGround = followTerrain ? GameApi.GroundHeight(anchor) : null;

                // Validation keeps going after the first failure so that the message can give the
                // full number of blocked pieces.
                var blocked = 0;
                var checkedCount = 0;
                for (var copy = 0; copy < copies; copy++)
                {
                    // Each copy's pose comes from the layout. With terrain following on, the copy
                    // is moved up or down by the terrain shift measured against anchorGround;
                    // otherwise the shift is 0.
                    repeats.Pose(anchor, rot, copy, out var copyPos, out var copyRot);
                    var shift = anchorGround.HasValue
                        ? GameApi.TerrainShift(anchorGround.Value, copyPos) : 0f;

                    for (var orderIndex = 0; orderIndex < itemsPerCopy; orderIndex++)
                    {
                        var index = order[orderIndex];
                        var prefab = blueprint.Items[index].Prefab;
                        blueprint.PoseOf(index, copyPos, copyRot, out var pos, out var orientation);
                        pos.y += shift;

                        var probe = probes[prefab];
                        probe.transform.SetPositionAndRotation(pos, orientation);
                        // Moving a transform does not update the physics scene until it is synced.
                        // Syncing here makes sure IsValid's physics queries see the probe at its
                        // new pose.
                        Physics.SyncTransforms();
                        if (!CellValidator.IsValid(player, pieces[prefab], probe, pos))
                        {
                            blocked++;
                        }

                        if (++checkedCount % ValidatePerFrame == ValidatePerFrame - 1)
                        {
                            yield return null;
                        }

                        // A player destroyed during a yielded frame ends the run here, before
                        // anything is charged or placed.
                        if (player == null)
                        {
                            yield break;
                        }
                    }
                }

                // A single blocked pose cancels the whole click, which is why nothing is charged
                // and no capture is begun.
                if (blocked > 0)
                {
                    GameApi.Message(player, "Blocked: " + blocked + " of " + total + " pieces can't be placed here");
                    yield break;
                }

                // Each prefab is first checked against its count across all copies. After that,
                // the combined total from GridCost.Combined is checked, so a failure is reported
                // before any resource is taken.
                var totalCounts = blueprint.PieceCounts(copies);
                foreach (var count in totalCounts)
                {
                    if (!GridCost.CanAfford(player, pieces[count.Key], count.Value))
                    {
                        GameApi.Message(player, GridCost.Shortage(player, pieces[count.Key], count.Value));
                        yield break;
                    }
                }

                var shortage = GridCost.CombinedShortage(player, pieces[blueprint.Items[0].Prefab], GridCost.Combined(player, blueprint, pieces, totalCounts));
                if (shortage != null)
                {
                    GameApi.Message(player, shortage);
                    yield break;
                }

                // Recorded only if every unit fits and the resources check
                // passes.
                GridState.Reset();

                // Capture begins only after every check has passed, so a refused click leaves no
                // history entry. The no-cost cheat state is read once, and that value is used for
                // the whole run.
                PlacementHistory.BeginCapture(System.DateTime.UtcNow.Ticks);
                var cheated = player.NoCostCheat();
                var anyCharged = false;
                string stopped = null;
                var placedSinceYield = 0;
                var perFrame = ModConfig.PlacePerFrame.Value;

                // Because the coroutine yields between copies, the player can die or resources can
                // change. For that reason each copy checks again whether the player can afford it,
                // and charges just before it is placed. A run that stops partway has then paid
                // only for the copies it placed.
                for (var copy = 0; copy < copies && stopped == null; copy++)
                {
                    if (player == null || GameApi.IsDead(player))
                    {
                        stopped = "Stopped after " + PlacementHistory.Captured.Count + " pieces";
                        break;
                    }

                    repeats.Pose(anchor, rot, copy, out var copyPos, out var copyRot);

                    foreach (var count in perCopyCounts)
                    {
                        if (!GridCost.CanAfford(player, pieces[count.Key], count.Value))
                        {
                            stopped = "Stopped after " + PlacementHistory.Captured.Count +
                                      " pieces: " + GridCost.Shortage(player, pieces[count.Key], count.Value);
                            break;
                        }
                    }

                    if (stopped != null)
                    {
                        break;
                    }

                    foreach (var count in perCopyCounts)
                    {
                        // Pieces that GameApi.IsFree reports as free are not charged. anyCharged
                        // records whether anything was actually consumed, and is passed on to
                        // EndCapture.
                        if (!GameApi.IsFree(player, pieces[count.Key]))
                        {
                            GameApi.ConsumeResources(player, pieces[count.Key], count.Value);
                            anyCharged = true;
                        }
                    }

                    var copyShift = anchorGround.HasValue
                        ? GameApi.TerrainShift(anchorGround.Value, copyPos) : 0f;

                    PlacementHistory.EnterCaptureWindow();
                    try
                    {
                        for (var orderIndex = 0; orderIndex < itemsPerCopy; orderIndex++)
                        {
                            var index = order[orderIndex];
                            var prefab = blueprint.Items[index].Prefab;
                            blueprint.PoseOf(index, copyPos, copyRot, out var pos, out var orientation);
                            pos.y += copyShift;

                            // The flag is true only for the very first piece of the whole run,
                            // that is, copy 0 at order index 0.
                            GameApi.PlacePiece(player, pieces[prefab], pos, orientation, copy == 0 && orderIndex == 0, cheated);
                            placedSinceYield++;
                        }
                    }
                    finally
                    {
                        // Every exit of the copy's window goes through here,
                        // including a game call that throws.
                        PlacementHistory.ExitCaptureWindow();
                    }

                    // The count is checked only between copies, so a whole copy is always placed
                    // within one frame. With 30 per frame and 20 items per copy, for example, it
                    // yields after copy 2, at 40 pieces, and the counter starts again from 0.
                    if (placedSinceYield >= perFrame)
                    {
                        placedSinceYield = 0;
                        yield return null;
                    }
                }

                // The count is read before EndCapture so the message reports what this run placed.
                // The blueprint stays armed, so the next click places it again.
                int captured = PlacementHistory.Captured.Count;
                PlacementHistory.EndCapture(anyCharged);

                GameApi.Message(player, stopped ??
                    "Placed " + copies + "x '" + blueprint.Name + "' (" + captured + " pieces) - still armed, click to place another");
            }
            finally
            {
                // Runs on every exit, whether the run was blocked, could not be afforded, was
                // stopped or finished, so no probe is left in the world.
                foreach (var probe in probes.Values)
                {
                    if (probe != null)
                    {
                        UnityEngine.Object.Destroy(probe);
                    }
                }
            }
        }
    }
}
