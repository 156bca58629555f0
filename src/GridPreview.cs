/*
 * Builds and draws the on-screen preview for grid and blueprint placement. Update does the world
 * side. In grid mode it clones the player's placement ghost once per extra cell, poses each clone
 * from the shared layout, and checks the clones at intervals, counting blocked cells. With a
 * blueprint armed it measures the blueprint once, hides the game's ghost and poses one clone per
 * item per copy. Draw does the GUI side from the state Update leaves in Foot, Step, Layout,
 * Blocked and OutlineMode: wireframes, axis arrows, the designer box, and a readout that shows for
 * a short hold after any grid value changes. All drawing shares one lazily created 1x1 line
 * texture.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SmartBuild
{
    /// <summary>
    /// Draws the placement preview.
    ///
    /// The placement ghost is not moved to each cell. The ghost is cloned once per extra
    /// cell, and each clone is posed and checked on its own. Large grids show an outline
    /// instead of clones. An armed blueprint is previewed the same way, one clone per item
    /// per copy.
    /// </summary>
    internal static class GridPreview
    {
        /// <summary>
        /// Minimum seconds between full validation passes. Between passes the clones keep their
        /// last tint and Blocked keeps its last count.
        /// </summary>
        private const float ValidateInterval = 0.1f;
        /// <summary>
        /// Time.time at which the next validation pass may run; each pass sets it ValidateInterval
        /// ahead.
        /// </summary>
        private static float _nextValidate;
        /// <summary>
        /// Instance ID of the ghost the grid clones were last built from. A different ID means a
        /// new ghost, so the clones are destroyed and rebuilt from it.
        /// </summary>
        private static int _sourceGhostId;
        /// <summary>
        /// Time.time of the next affordability check; checks run at most once per 0.25 seconds.
        /// </summary>
        private static float _nextAffordCheck;
        /// <summary>
        /// Measured from the current ghost on each grid-mode Update; Draw reads it for the outline
        /// boxes and the arrow height.
        /// </summary>
        public static Footprint Foot;
        public static int Blocked;       // -1 = not validated (preview above PreviewMaxCells)
        public static bool OutlineMode;  // large grid: show the volume outline instead of clones
        public static Steps Step;        // centre pitch (repeat + gap) per axis computed
        public static GridLayout Layout; // cell offsets and rotations computed

        /// <summary>
        /// The grid's extra cells. Cell 0 is the game's own ghost, so this list holds Cells - 1
        /// clones, and clone i stands at layout index i + 1.
        /// </summary>
        private static readonly List<GameObject> Clones = new List<GameObject>();
        private static bool _affordable = true;           // does the player stock the whole grid's cost?
        private static Texture2D _line;
        /// <summary>
        /// Whether the game's own ghost failed the last check. It is kept between passes so the
        /// ghost can be re-tinted on every Update.
        /// </summary>
        private static bool _anchorBlocked;

        /// <summary>
        /// The blueprint whose pieces and bounds are held in _bpPieces and _bpBounds; null until a
        /// measurement succeeds.
        /// </summary>
        private static Blueprint _bpMeasured;
        private static Blueprint _bpMissing;        // armed but a piece is missing: reported once, placing reports again
        private static Dictionary<string, Piece> _bpPieces;
        private static Dictionary<string, PieceBounds> _bpBounds;
        /// <summary>
        /// Local bounds of one blueprint copy, used for the outline boxes and to lift the axis
        /// arrows above the copy's top.
        /// </summary>
        private static Vector3 _bpMin;
        private static Vector3 _bpMax;
        /// <summary>
        /// ID of the ghost whose renderers were last switched off, so the GetComponentsInChildren
        /// walk runs once per ghost rather than on every call.
        /// </summary>
        private static int _bpHiddenGhostId;
        /// <summary>
        /// Most copies DrawBlueprint outlines; when there are more, the readout says so.
        /// </summary>
        private const int BlueprintOutlineCap = 300;
        private static readonly List<GameObject> BpClones = new List<GameObject>();
        /// <summary>
        /// Blueprint and item count the BpClones were built for. A change in either forces a
        /// rebuild, because clone i's prefab depends on i % item count.
        /// </summary>
        private static Blueprint _bpClonesFor;
        private static int _bpItemsPerCopy;
        /// <summary>
        /// Number of blueprint clones actually posed, so DrawBlueprint can skip outlining copies
        /// that already show as ghosts.
        /// </summary>
        private static int _bpGhostedItems;

        /// <summary>
        /// Time of the last change to any grid value; ShowReadout measures the hold from it.
        /// </summary>
        private static float _lastValueChangeTime = -ReadoutHoldSeconds;
        private const float ReadoutHoldSeconds = 1.5f;

        /// <summary>
        /// Copies of the GridState values seen at the last Draw; NoteValueSnapshot compares against
        /// them to detect a change.
        /// </summary>
        private static bool _snapshotInit;
        private static int _sCols;
        private static int _sLayers;
        private static int _sRows;
        private static Vector3 _sColumnTurn;
        private static Vector3 _sRowTurn;
        private static Vector3 _sLayerTurn;
        private static Vector3 _sTilt;
        private static float _sGapX;
        private static float _sGapY;
        private static float _sGapZ;
        private static float _sStaggerX;
        private static float _sStaggerY;
        private static float _sStaggerZ;
        private static float _sStaggerLayerZ;
        private static float _sStaggerColumnY;
        private static float _sStaggerRowY;
        private static bool _sFollowTerrain;
        private static bool _sTiltMode;

        /// <summary>Records the latest grid values each frame; true the frame they change.</summary>
        private static bool NoteValueSnapshot()
        {
            // Before the first call nothing is recorded, so the first call always counts as a
            // change and shows the readout. Floats and vectors are compared exactly, so any
            // nonzero step registers.
            bool changed = !_snapshotInit ||
                _sCols != GridState.Cols ||
                _sLayers != GridState.Layers ||
                _sRows != GridState.Rows ||
                _sGapX != GridState.GapX || _sGapY != GridState.GapY || _sGapZ != GridState.GapZ ||
                _sColumnTurn != GridState.ColumnTurn || _sRowTurn != GridState.RowTurn || _sLayerTurn != GridState.LayerTurn ||
                _sTilt != GridState.Tilt || _sTiltMode != GridState.TiltMode ||
                _sStaggerX != GridState.StaggerX || _sStaggerY != GridState.StaggerY || _sStaggerZ != GridState.StaggerZ ||
                _sStaggerLayerZ != GridState.StaggerLayerZ ||
                _sStaggerColumnY != GridState.StaggerColumnY || _sStaggerRowY != GridState.StaggerRowY ||
                _sFollowTerrain != GridState.FollowTerrain;
            // Every value is copied after the comparison, so the next call compares against this
            // call's values. A change is therefore reported only on the call where it first
            // appears.
            _snapshotInit = true;
            _sCols = GridState.Cols; _sLayers = GridState.Layers; _sRows = GridState.Rows;
            _sGapX = GridState.GapX; _sGapY = GridState.GapY; _sGapZ = GridState.GapZ;
            _sColumnTurn = GridState.ColumnTurn; _sRowTurn = GridState.RowTurn; _sLayerTurn = GridState.LayerTurn;
            _sTilt = GridState.Tilt; _sTiltMode = GridState.TiltMode;
            _sStaggerX = GridState.StaggerX; _sStaggerY = GridState.StaggerY; _sStaggerZ = GridState.StaggerZ;
            _sStaggerLayerZ = GridState.StaggerLayerZ; _sStaggerColumnY = GridState.StaggerColumnY; _sStaggerRowY = GridState.StaggerRowY;
            _sFollowTerrain = GridState.FollowTerrain;
            return changed;
        }

        /// <summary>The rotation-axis part of the readout: the rotation key and the axis it turns.</summary>
        private static string RotationAxisText()
        {
            // ", pinned" is appended only when RotationAxisChoice has a value, that is, when the
            // axis was chosen rather than left to the default.
            return "  |  " + KeyName(ModConfig.KeyRotation.Value) + ": " +
                GridState.AxisLabel(GridState.RotationAxis) +
                (GridState.RotationAxisChoice.HasValue ? ", pinned" : "");
        }

        private static string TurnText()
        {
            // Empty when nothing is turned or tilted, so the readout drops the whole section
            // instead of printing an empty list.
            if (!GridState.HasTurn && !GridState.HasTilt) return "";
            // Each of the four sources adds one entry per nonzero Euler component. For example, a
            // ColumnTurn of (0, 15, 0) adds only "columns yaw 15°".
            var parts = new List<string>();
            Part(parts, GridState.ColumnTurn, "columns");
            Part(parts, GridState.RowTurn, "rows");
            Part(parts, GridState.LayerTurn, "layers");
            Part(parts, GridState.Tilt, "whole grid");
            return "  |  rotation: " + string.Join(", ", parts);
        }

        /// <summary>The stagger part of the readout and the help text. Empty when no offset is set.</summary>
        private static string StaggerText()
        {
            // Returns nothing when no offset is set, so the readout has no empty "stagger:" label.
            if (!GridState.HasStagger) return "";
            var parts = new List<string>();
            // Each label pairs an offset with the cells it shifts, and only nonzero offsets
            // appear. For example, a StaggerX of 0.5 gives "rows along X 0.5 m".
            Along(parts, GridState.StaggerX, "rows along X");
            Along(parts, GridState.StaggerRowY, "rows up");
            Along(parts, GridState.StaggerZ, "columns along Z");
            Along(parts, GridState.StaggerColumnY, "columns up");
            Along(parts, GridState.StaggerY, "layers along X");
            Along(parts, GridState.StaggerLayerZ, "layers along Z");
            return "  |  stagger: " + string.Join(", ", parts);
        }

        /// <summary>
        /// True for ReadoutHoldSeconds (1.5 s) after the last value change, so the readout shows
        /// while values are being adjusted and then goes away.
        /// </summary>
        private static bool ShowReadout => Time.time - _lastValueChangeTime <= ReadoutHoldSeconds;

        /// <summary>
        /// Euler components map to yaw (y), pitch (x) and roll (z), with at most two decimals, so
        /// 12.345 prints as "12.35°".
        /// </summary>
        private static void Part(List<string> parts, Vector3 turn, string what)
        {
            if (turn.y != 0f) parts.Add(what + " yaw " + turn.y.ToString("0.##") + "°");
            if (turn.x != 0f) parts.Add(what + " pitch " + turn.x.ToString("0.##") + "°");
            if (turn.z != 0f) parts.Add(what + " roll " + turn.z.ToString("0.##") + "°");
        }

        private static void Along(List<string> parts, float value, string what)
        {
            if (value != 0f) parts.Add(what + " " + value.ToString("0.##") + " m");
        }

        /// <summary>
        /// The pieces of the armed blueprint, keyed by prefab name. Null while no armed
        /// blueprint has been measured yet.
        /// </summary>
        public static Dictionary<string, Piece> ArmedBlueprintPieces =>
            ReferenceEquals(_bpMeasured, BlueprintPlacer.Active) ? _bpPieces : null;

        /// <summary>
        /// Uses the same guard as ArmedBlueprintPieces, so bounds are returned only for the
        /// blueprint they were measured from.
        /// </summary>
        public static Dictionary<string, PieceBounds> ArmedBlueprintBounds =>
            ReferenceEquals(_bpMeasured, BlueprintPlacer.Active) ? _bpBounds : null;

        /// <summary>
        /// An armed blueprint takes over the whole update. Otherwise the grid clones are sized,
        /// posed and checked from time to time against the player's current ghost.
        /// </summary>
        public static void Update(Player player)
        {
            if (BlueprintPlacer.Active != null) { UpdateBlueprint(player); return; }
            // Leaving blueprint mode clears its clones and forgets any blueprint reported as
            // missing a piece, so arming that blueprint again measures it and reports again.
            HideBlueprintClones();
            _bpMissing = null;

            GameObject ghost = player.m_placementGhost;
            Piece source = ghost != null ? ghost.GetComponent<Piece>() : null;
            // With no ghost, a ghost without a Piece, or grid mode off, there is nothing to
            // repeat. The clones go and the counters reset, so Draw shows nothing stale.
            if (ghost == null || source == null || !GridState.IsGrid)
            {
                Hide();
                Blocked = 0;
                _anchorBlocked = false;
                OutlineMode = false;
                return;
            }

            // Measured on every call, so the spacing follows the current piece; Step and Layout
            // are derived from it.
            Foot = Footprint.Measure(ghost);
            Step = GridState.StepsFor(Foot);
            Layout = GridState.LayoutFor(Foot);

            // Between checks _affordable keeps its last result; false turns the readout red.
            if (Time.time >= _nextAffordCheck)
            {
                _nextAffordCheck = Time.time + 0.25f;
                _affordable = GridCost.CanAfford(player, source, GridState.Cells);
            }

            // Above PreviewMaxCells the outline replaces the clones.
            OutlineMode = GridState.Cells > ModConfig.PreviewMaxCells.Value;
            // Outline mode skips both cloning and validation. Blocked is set to -1 so the readout
            // says cells are checked on placement.
            if (OutlineMode)
            {
                Hide();
                Blocked = -1;
                _anchorBlocked = false;
                return;
            }

            // A new ghost ID means the piece changed. The old clones are destroyed before
            // EnsureClones runs, so none remain from the previous piece, and the new spacing is
            // logged once.
            if (ghost.GetInstanceID() != _sourceGhostId)
            {
                Hide();
                _sourceGhostId = ghost.GetInstanceID();
                Plugin.Log.LogInfo("Grid spacing for " + ghost.name +
                                   ": X " + Foot.SpanX.ToString("F2") +
                                   ", Y " + Foot.SpanY.ToString("F2") +
                                   ", Z " + Foot.SpanZ.ToString("F2") +
                                   " (mesh " + Foot.Width.ToString("F2") +
                                   " x " + Foot.Height.ToString("F2") +
                                   " x " + Foot.Depth.ToString("F2") +
                                   ", " + Foot.SnapCount + " snap points)");
            }

            // One fewer than Cells, because the game's ghost already stands in cell 0.
            EnsureClones(player, GridState.Cells - 1);

            Vector3 anchor = ghost.transform.position;
            Quaternion rot = ghost.transform.rotation;

            // Blocked is reset only on a validation call, so between passes it keeps the last
            // tally for the readout.
            bool revalidate = Time.time >= _nextValidate;
            if (revalidate)
            {
                _nextValidate = Time.time + ValidateInterval;
                Blocked = 0;
            }

            // Ground height under the anchor, taken once per frame; each clone follows the terrain relative to it.
            float? anchorGround = GridState.FollowTerrain ? GameApi.GroundHeight(anchor) : null;

            // One transform write per clone per frame.
            for (int i = 0; i < Clones.Count; i++)
            {
                // Index i + 1 skips cell 0, which the anchor ghost holds. The pose combines the
                // anchor's position and rotation with that cell's offset and turn.
                Layout.Pose(anchor, rot, i + 1, out Vector3 pos, out Quaternion q);
                if (anchorGround.HasValue) pos = GameApi.FollowTerrain(anchorGround.Value, pos);
                Clones[i].transform.SetPositionAndRotation(pos, q);
            }

            if (revalidate)
            {
                // Push the moved clones into the physics scene before checking them.
                Physics.SyncTransforms();

                // The anchor is checked with the game's own ghost, then each clone at its own
                // position. Every failure adds one to Blocked, so a 6-cell grid with two failing
                // cells reads "2 blocked".
                _anchorBlocked = !CellValidator.IsValid(player, source, ghost, anchor);
                if (_anchorBlocked) Blocked++;

                foreach (GameObject clone in Clones)
                {
                    // Highlight is set only during a pass, so a clone's tint lasts until the next
                    // pass.
                    bool ok = CellValidator.IsValid(player, source, clone, clone.transform.position);
                    GameApi.Highlight(clone, ok);
                    if (!ok) Blocked++;
                }
            }

            // The game tints its own ghost every frame, so a blocked anchor is marked again here.
            if (_anchorBlocked) GameApi.Highlight(ghost, false);
        }

        /// <summary>
        /// Measures a newly armed blueprint once, hides the game's ghost, and poses one clone per
        /// item of each copy, with at most PreviewMaxCells clones.
        /// </summary>
        private static void UpdateBlueprint(Player player)
        {
            HideGridClones();
            Blueprint bp = BlueprintPlacer.Active;

            // A newly armed blueprint is measured once.
            if (!ReferenceEquals(bp, _bpMeasured))
            {
                // A blueprint already reported as missing a piece is neither measured nor reported
                // again while it stays armed.
                if (ReferenceEquals(bp, _bpMissing)) return;
                // Cleared first, so a failed measurement leaves ArmedBlueprintPieces and
                // ArmedBlueprintBounds returning null.
                _bpMeasured = null;
                if (BlueprintPlacer.TryMeasure(player, bp, out _bpPieces, out _bpBounds, out string missing))
                {
                    // Prefabs without measured bounds contribute default bounds. Min and max span
                    // the box one copy occupies in the blueprint's local space.
                    var (min, max) = bp.LocalBounds(prefab => _bpBounds.TryGetValue(prefab, out PieceBounds b) ? b : default);
                    _bpMin = min; _bpMax = max;
                    _bpMeasured = bp;
                }
                else
                {
                    GameApi.Message(player, "Missing piece: " + missing + " (this blueprint needs a mod that isn't loaded)");
                    _bpMissing = bp;
                    HideBlueprintClones();
                    return;
                }
            }

            GameObject ghost = player.m_placementGhost;
            // Without a ghost there is nothing to pose. The ghosted count is zeroed so it no
            // longer describes clones posed for an earlier ghost.
            if (ghost == null) { _bpGhostedItems = 0; return; }

            // The game's own ghost is hidden; the blueprint clones show the preview instead.
            if (ghost.GetInstanceID() != _bpHiddenGhostId)
            {
                _bpHiddenGhostId = ghost.GetInstanceID();
                foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>()) r.enabled = false;
            }

            // Copies come from the grid settings applied to the blueprint's bounds. For example,
            // 10 copies of a 7-item blueprint want 70 clones; with PreviewMaxCells at 50, clones
            // cover copies 0 to 6 whole plus one item of copy 7.
            GridLayout repeats = BlueprintPlacer.RepeatsFor(bp, _bpBounds);
            int itemsPerCopy = bp.Items.Count;
            int count = Mathf.Min(repeats.Count * itemsPerCopy, ModConfig.PreviewMaxCells.Value);
            EnsureBlueprintClones(player, bp, itemsPerCopy, count);
            // Can be lower than count when a prefab can't be found, because EnsureBlueprintClones
            // stops at the first missing one.
            _bpGhostedItems = BpClones.Count;

            Vector3 anchor = ghost.transform.position;
            Quaternion ghostRot = BlueprintPlacer.AnchorRotation(ghost);

            float? anchorGround = GridState.FollowTerrain ? GameApi.GroundHeight(anchor) : null;
            int shiftedCopy = -1;
            float copyShift = 0f;
            for (int i = 0; i < BpClones.Count; i++)
            {
                // Clones are stored copy by copy. With 7 items per copy, clone 16 is item 2 of
                // copy 2.
                int copy = i / itemsPerCopy, item = i % itemsPerCopy;
                // Each copy is first posed from the anchor, then each item is placed inside that
                // copy by its pose in the blueprint.
                repeats.Pose(anchor, ghostRot, copy, out Vector3 copyPos, out Quaternion copyRot);
                bp.PoseOf(item, copyPos, copyRot, out Vector3 pos, out Quaternion q);
                if (anchorGround.HasValue)
                {
                    // Clones of one copy are consecutive, so the shift is measured at the copy's
                    // origin only when the copy index changes, then reused for the copy's
                    // remaining items.
                    if (copy != shiftedCopy) { shiftedCopy = copy; copyShift = GameApi.TerrainShift(anchorGround.Value, copyPos); }
                    pos.y += copyShift;                 // every item of a copy shares that copy's lift
                }
                BpClones[i].transform.SetPositionAndRotation(pos, q);
            }
        }

        /// <summary>Blueprint cell ghosts: created lazily, rebuilt when the blueprint or its item count changes.</summary>
        private static void EnsureBlueprintClones(Player player, Blueprint blueprint, int itemsPerCopy, int count)
        {
            // Switching blueprint or item count discards every clone, since the prefab order built
            // for the old layout no longer matches.
            if (!ReferenceEquals(_bpClonesFor, blueprint) || _bpItemsPerCopy != itemsPerCopy)
            {
                HideBlueprintClones();
                _bpClonesFor = blueprint;
                _bpItemsPerCopy = itemsPerCopy;
            }
            // Unity reports destroyed objects as null; those entries are dropped before the count
            // is compared.
            for (int i = BpClones.Count - 1; i >= 0; i--) if (BpClones[i] == null) BpClones.RemoveAt(i);
            while (BpClones.Count < count)
            {
                // Clone n takes item n % itemsPerCopy, the same item UpdateBlueprint poses it as.
                string prefab = blueprint.Items[BpClones.Count % itemsPerCopy].Prefab;
                GameObject original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                // An unknown prefab, or no ZNetScene, stops creation and leaves fewer clones than
                // asked; the next call tries again.
                if (original == null) break;
                GameObject clone = GameApi.CloneGhost(original, player);
                clone.name = "SmartBuildBlueprintGhost";
                clone.SetActive(true);
                BpClones.Add(clone);
            }
            // Extra clones are removed from the end, so earlier copies keep theirs when the count
            // shrinks.
            while (BpClones.Count > count)
            {
                Object.Destroy(BpClones[BpClones.Count - 1]);
                BpClones.RemoveAt(BpClones.Count - 1);
            }
        }

        private static void HideBlueprintClones()
        {
            // Quick exit when nothing is built, since Update calls this on every grid-mode call.
            if (BpClones.Count == 0 && _bpClonesFor == null) return;
            foreach (var g in BpClones) if (g != null) Object.Destroy(g);
            BpClones.Clear();
            _bpClonesFor = null; _bpItemsPerCopy = 0; _bpGhostedItems = 0;
        }

        private static void EnsureClones(Player player, int count)
        {
            // Clones destroyed elsewhere show as null and are dropped, so the loops below top the
            // list back up to count.
            for (int i = Clones.Count - 1; i >= 0; i--) if (Clones[i] == null) Clones.RemoveAt(i);

            // New clones come from the player's current ghost, which matches the piece, because
            // Update clears the list whenever the ghost changes.
            while (Clones.Count < count)
            {
                GameObject clone = GameApi.CloneGhost(player);
                clone.name = "SmartBuildGhost";
                clone.SetActive(true);
                Clones.Add(clone);
            }
            while (Clones.Count > count)
            {
                Object.Destroy(Clones[Clones.Count - 1]);
                Clones.RemoveAt(Clones.Count - 1);
            }
        }

        public static void Hide()
        {
            HideGridClones();
            HideBlueprintClones();
        }

        private static void HideGridClones()
        {
            foreach (var g in Clones) if (g != null) Object.Destroy(g);
            Clones.Clear();
        }

        /// <summary>
        /// Draws the designer box, outlines, axis arrows and readout from the state Update left
        /// behind. The readout is hidden first and only DrawText shows it again.
        /// </summary>
        public static void Draw(Player player)
        {
            SetReadoutActive(false);        // no screen readout from last frame lingers while grid mode is off
            // Without the smart hammer in place mode nothing is drawn, and the readout stays
            // hidden from the line above.
            if (player == null || !SmartHammer.Equipped(player) || !player.InPlaceMode()) return;

            // A value change restarts the readout's hold.
            if (NoteValueSnapshot()) _lastValueChangeTime = Time.time;

            bool hudShown = ModConfig.ShowHud.Value;
            if (hudShown && ModConfig.ShowControlsHint.Value && !ControlPanel.IsOpen) DrawControls();
            DrawDesigner();

            // While a grid tool key is held, the world axes show even on a single piece, so there is a reference
            // for which way which key turns it; releasing the key puts the single-piece display back.
            bool arrowsHeld = Plugin.AxisKeyHeld() ||
                              Keys.Held(ModConfig.GapModifier.Value) || Keys.Held(ModConfig.KeyRotation.Value) || Keys.Held(ModConfig.KeyStagger.Value);

            if (BlueprintPlacer.Active != null)
            {
                // The blueprint path draws its own outlines, arrows and readout, so the grid ones
                // are skipped.
                DrawBlueprint(player);
                return;
            }
            // Single-piece placement with no grid tool key held and Hold off has nothing more to
            // draw.
            if (!GridState.IsGrid && !arrowsHeld && !GridHold.Frozen) return;

            // The outline needs Layout, which is set only after Update has measured a ghost in
            // grid mode.
            if (OutlineMode && Layout != null && player.m_placementGhost != null)
                DrawOutline(player.m_placementGhost);

            // The axes sit above the whole grid's top when there is one; under a single piece they show only while a grid tool key is held.
            if (GridState.IsGrid)
                DrawAxisArrows(player.m_placementGhost, Foot.MaxY + Mathf.Max(0f, Step.Y.y * (GridState.Layers - 1)));
            else if (arrowsHeld && player.m_placementGhost != null)
                DrawAxisArrows(player.m_placementGhost, Footprint.Measure(player.m_placementGhost).MaxY);

            // The readout shows only with the HUD on and within the hold after a value change.
            if (!hudShown || !ShowReadout) return;

            // Blocked -1 means outline mode skipped validation, so the text names when the check
            // happens rather than a count.
            string watched = Blocked < 0 ? "blocked cells checked on placement" : Blocked + " blocked";
            // The readout turns red when any cell is blocked or the grid can't be afforded.
            DrawText((GridHold.Frozen ? "HELD  |  " : "") + (GridState.TiltMode ? "TILT MODE  |  " : "") + "X " + GridState.Cols + "  Y " + GridState.Layers + "  Z " + GridState.Rows
                + "  |  gap " + GridState.GapX.ToString("0.##") + " / " + GridState.GapY.ToString("0.##") + " / " + GridState.GapZ.ToString("0.##") + " m"
                + RotationAxisText() + TurnText()
                + (GridState.FollowTerrain ? "  |  follows terrain" : "")
                + StaggerText()
                + "  |  " + GridState.Cells + " pieces  |  " + watched,
                Blocked > 0 || !_affordable);
        }

        // The readout is a single Jotunn text element, created once and reused.
        private static Text _readoutText;

        /// <summary>Creates the readout text through Jotunn's GUIManager once it and CustomGUIFront exist.</summary>
        private static void EnsureReadoutText()
        {
            // Waits until Jotunn's GUIManager and its CustomGUIFront canvas exist; DrawText calls
            // this again each time until they do.
            if (_readoutText != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            // Anchored at 0.5, 0.18 of the canvas, centred horizontally and low on the screen, in
            // ValheimOrange with a black outline.
            GameObject go = GUIManager.Instance.CreateText("", GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.18f), new Vector2(0.5f, 0.18f), Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, 14, GUIManager.Instance.ValheimOrange,
                true, Color.black, 1000f, 26f, false);
            go.name = "SmartBuildReadout";
            _readoutText = go.GetComponent<Text>();
            // Overflow lets the long one-line readout run past the element's width instead of
            // wrapping.
            _readoutText.alignment = TextAnchor.MiddleCenter;
            _readoutText.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Created inactive, so nothing shows until DrawText fills in text.
            go.SetActive(false);
        }

        private static void SetReadoutActive(bool active)
        {
            if (_readoutText != null) _readoutText.gameObject.SetActive(active);
        }

        private static void DrawText(string text, bool bad)
        {
            EnsureReadoutText();
            // Still null while Jotunn's GUI isn't ready; the text is then skipped for this call.
            if (_readoutText == null) return;
            _readoutText.text = text;
            // BadColor on trouble, otherwise the GUIManager's orange.
            _readoutText.color = bad ? BadColor : GUIManager.Instance.ValheimOrange;
            _readoutText.gameObject.SetActive(true);
        }

        /// <summary>Big-grid outline: a wireframe box over the grid volume, built from the ghost's bounds.</summary>
        private static void DrawOutline(GameObject ghost)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // The 1x1 white texture is tinted by GUI.color in DrawLine, so one texture serves
            // every line colour. Each drawing entry point creates it if it is missing.
            if (_line == null)
            {
                _line = new Texture2D(1, 1);
                _line.SetPixel(0, 0, Color.white);
                _line.Apply();
            }

            // With turns or stagger the grid is no plain box: outline the corner cells instead.
            if (GridState.HasTurn || GridState.HasStagger)
            {
                // Counts are taken as magnitudes because a negative count runs the grid the other
                // way. Cell indices run column first, then row, then layer.
                int cols = System.Math.Abs(GridState.Cols), rows = System.Math.Abs(GridState.Rows), layers = System.Math.Abs(GridState.Layers);
                int lastColumn = cols - 1;              // the last column, along X
                int lastRow = (rows - 1) * cols;        // the last row, along Z
                // For 4 columns, 3 rows and 2 layers, the corners are cells 0, 3, 8 and 11 in the
                // bottom layer and 12, 15, 20 and 23 on top.
                int lastLayer = (layers - 1) * cols * rows; // the same cell in the top layer
                foreach (int layerOffset in layers > 1 ? new[] { 0, lastLayer } : new[] { 0 })
                    foreach (int cell in new[] { 0, lastColumn, lastRow, lastRow + lastColumn })
                        DrawCellBox(cam, ghost, layerOffset + cell);
                return;
            }

            // Distance from the first to the last cell centre. 5 columns give 4 steps and -3
            // columns give -2 steps, since the sign is taken off before multiplying.
            Vector3 columnSpan = Step.X * (GridState.Cols - System.Math.Sign(GridState.Cols));
            Vector3 layerSpan = Step.Y * (GridState.Layers - System.Math.Sign(GridState.Layers));
            Vector3 rowSpan = Step.Z * (GridState.Rows - System.Math.Sign(GridState.Rows));

            // For a negative count the box's minimum moves back by the span, so the box starts at
            // the furthest cell; -3 columns shift it two steps back.
            Vector3 cornerMin = new Vector3(Foot.MinX, Foot.MinY, Foot.MinZ)
                + (GridState.Cols  < 0 ? columnSpan : Vector3.zero)
                + (GridState.Layers < 0 ? layerSpan  : Vector3.zero)
                + (GridState.Rows  < 0 ? rowSpan    : Vector3.zero);
            // Adding the span's magnitude to the piece size gives the full edge: one piece width
            // plus the distance between the outer cell centres.
            Vector3 extentX = new Vector3(Foot.Width, 0f, 0f)  + (GridState.Cols  < 0 ? -columnSpan : columnSpan);
            Vector3 extentY = new Vector3(0f, Foot.Height, 0f) + (GridState.Layers < 0 ? -layerSpan  : layerSpan);
            Vector3 extentZ = new Vector3(0f, 0f, Foot.Depth)  + (GridState.Rows  < 0 ? -rowSpan    : rowSpan);

            // Bit 0 of i selects the X extent, bit 1 Y and bit 2 Z, so corners 0 and 7 are
            // opposite.
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = ghost.transform.TransformPoint(
                    cornerMin + extentX * (i & 1) + extentY * ((i >> 1) & 1) + extentZ * ((i >> 2) & 1));

            // Edges connect corners differing in exactly one bit.
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit <= 4; bit <<= 1)
                    if ((i & bit) == 0) DrawLine(cam, corners[i], corners[i | bit]);
        }

        /// <summary>Blueprint screen feedback: outline boxes for the copies past the ghosted ones (up to the cap), axis arrows and the readout.</summary>
        private static void DrawBlueprint(Player player)
        {
            Blueprint bp = BlueprintPlacer.Active;
            bool hudShown = ModConfig.ShowHud.Value;
            GameObject ghost = player.m_placementGhost;
            int copies = 0;
            // Outlines and arrows need a measured blueprint and a ghost; without them the readout
            // still shows, with zero copies.
            if (_bpMeasured != null && ghost != null)
            {
                GridLayout repeats = BlueprintPlacer.RepeatsFor(bp, _bpBounds);
                copies = repeats.Count;
                // At least 1, so an empty blueprint can't cause a division by zero.
                int previewItems = Mathf.Max(1, bp.Items.Count);
                // Counts whole copies already shown as clones; a partly ghosted copy still gets an
                // outline. 50 clones of a 7-item blueprint give 7, so outlines start at copy 7.
                int ghostedCopies = Mathf.Min(_bpGhostedItems / previewItems, copies);
                // Copies past BlueprintOutlineCap get no outline.
                int drawn = Mathf.Min(copies, BlueprintOutlineCap);
                Quaternion ghostRot = BlueprintPlacer.AnchorRotation(ghost);
                DrawBlueprintOutline(ghost.transform.position, ghostRot, repeats, ghostedCopies, drawn);

                // Axis arrows above the blueprint's top.
                DrawAxisArrows(ghost, _bpMax.y, ghostRot);
            }
            if (!hudShown || !ShowReadout) return;

            // Counts every copy, not only the ones previewed.
            int items = copies * bp.Items.Count;
            string suffix = copies > BlueprintOutlineCap ? " (preview shows the first " + BlueprintOutlineCap + ")" : "";
            DrawText((GridState.TiltMode ? "TILT MODE  |  " : "") + "Blueprint '" + bp.Name + "'  |  X " + GridState.Cols + "  Y " + GridState.Layers + "  Z " + GridState.Rows
                + "  |  gap " + GridState.GapX.ToString("0.##") + " / " + GridState.GapY.ToString("0.##") + " / " + GridState.GapZ.ToString("0.##") + " m"
                + RotationAxisText() + TurnText()
                + (GridState.FollowTerrain ? "  |  follows terrain" : "")
                + StaggerText()
                + "  |  " + copies + (copies == 1 ? " copy" : " copies") + ", " + items + " pieces" + suffix
                + "  |  click to place, " + ModConfig.KeyPanel.Value + " to manage",
                false);
        }

        /// <summary>Wireframe over each repeated copy of a blueprint: corners of its whole bounds after the repeat, then the anchor's rotation.</summary>
        private static void DrawBlueprintOutline(Vector3 anchor, Quaternion anchorRot, GridLayout repeats, int from, int to)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            if (_line == null)
            {
                _line = new Texture2D(1, 1);
                _line.SetPixel(0, 0, Color.white);
                _line.Apply();
            }
            Vector3 min = _bpMin, max = _bpMax;
            for (int c = from; c < to; c++)
            {
                // Each corner passes through the copy's repeat rotation and offset, then the
                // anchor's rotation, and is then moved to the anchor.
                repeats.Cell(c, out Vector3 offset, out Quaternion repeatRot);
                Vector3[] corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick max over min for X, Y and Z, the same corner order
                    // the edge loop expects.
                    Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                    corners[i] = anchor + anchorRot * (offset + repeatRot * corner);
                }
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit <= 4; bit <<= 1)
                        if ((i & bit) == 0) DrawLine(cam, corners[i], corners[i | bit]);
            }
        }

        /// <summary>Wireframe box for one cell of the grid: the ghost's bounds, rotated with the cell's rotation.</summary>
        private static void DrawCellBox(Camera cam, GameObject ghost, int index)
        {
            // Cell gives this cell's offset and rotation relative to the ghost. The piece bounds
            // are turned by that rotation, shifted by the offset, and taken to world space by the
            // ghost's transform.
            Layout.Cell(index, out Vector3 offset, out Quaternion rot);

            Vector3 cornerMin = new Vector3(Foot.MinX, Foot.MinY, Foot.MinZ);
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = cornerMin + new Vector3(Foot.Width * (i & 1), Foot.Height * ((i >> 1) & 1), Foot.Depth * ((i >> 2) & 1));
                corners[i] = ghost.transform.TransformPoint(offset + rot * c);
            }

            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit <= 4; bit <<= 1)
                    if ((i & bit) == 0) DrawLine(cam, corners[i], corners[i | bit]);
        }

        /// <summary>
        /// The cheat-sheet, one entry per line; every key label goes through <see cref="KeyName"/>,
        /// so the sheet says whatever is bound.
        /// </summary>
        internal static string[] LegendLines()
        {
            string upDown = KeyName(ModConfig.KeyUp.Value) + " / " + KeyName(ModConfig.KeyDown.Value);
            // With the default Up and Down arrows, the first line names them and the mouse wheel;
            // any other binding is spelled out.
            bool upDownArrows = ModConfig.KeyUp.Value == KeyCode.UpArrow && ModConfig.KeyDown.Value == KeyCode.DownArrow;
            bool nudgeArrows = ModConfig.KeyNudgeForward.Value == KeyCode.UpArrow && ModConfig.KeyNudgeBack.Value == KeyCode.DownArrow
                && ModConfig.KeyNudgeLeft.Value == KeyCode.LeftArrow && ModConfig.KeyNudgeRight.Value == KeyCode.RightArrow;
            // When the four horizontal nudge keys are the arrow keys they shorten to "Arrow keys".
            // Raise and lower are always listed by name.
            string nudgeKeys = (nudgeArrows ? "Arrow keys" :
                KeyName(ModConfig.KeyNudgeForward.Value) + " / " + KeyName(ModConfig.KeyNudgeBack.Value) + " / " +
                KeyName(ModConfig.KeyNudgeLeft.Value) + " / " + KeyName(ModConfig.KeyNudgeRight.Value))
                + " / " + KeyName(ModConfig.KeyNudgeRaise.Value) + " / " + KeyName(ModConfig.KeyNudgeLower.Value);
            return new[]
            {
                (upDownArrows ? "Up / Down = the Up and Down arrow keys, or the mouse wheel" : upDown + " (or the mouse wheel) change the held setting"),
                KeyName(ModConfig.AxisX.Value) + " + " + upDown + "    width (X)",
                KeyName(ModConfig.AxisX.Value) + " + " + KeyName(ModConfig.AxisZ.Value) + " + " + upDown + "    height (Y)",
                KeyName(ModConfig.AxisZ.Value) + " + " + upDown + "    depth (Z)",
                KeyName(ModConfig.GapModifier.Value) + " + width/depth/height keys    gap",
                KeyName(ModConfig.KeyStagger.Value) + " + " + KeyName(ModConfig.AxisX.Value) + " / " + KeyName(ModConfig.AxisZ.Value) + " / both    stagger along X / Z / up (Y), whichever way the grid runs",
                KeyName(ModConfig.KeyRotation.Value) + " + " + upDown + "    rotate each piece a bit more than the last: yaw (about green Y), pieces still meet flush",
                KeyName(ModConfig.KeyRotation.Value) + " + " + KeyName(ModConfig.AxisX.Value) + " / " + KeyName(ModConfig.AxisZ.Value) + " + " + upDown + "    pitch (about red X) / roll (about blue Z), along whichever way the grid runs",
                KeyName(ModConfig.KeyRotationAxis.Value) + "    choose which axis " + KeyName(ModConfig.KeyRotation.Value) + " turns: auto (whichever way the grid runs), columns (X), rows (Z), layers (Y)",
                KeyName(ModConfig.GridModifier.Value) + " (tap)    switch R between turning each piece and tilting the whole grid (first piece included)",
                KeyName(ModConfig.KeyHold.Value) + "    Hold (freeze / release)",
                "While held: " + nudgeKeys + "    nudge: move it forward / back / left / right (relative to the camera), up / down (" + KeyName(ModConfig.BigStepModifier.Value) + ": bigger steps)",
                KeyName(ModConfig.KeyTerrain.Value) + "    follow terrain on / off",
                KeyName(ModConfig.KeyBlueprintSelect.Value) + "    select a piece for a blueprint (hold and sweep: many; " + KeyName(ModConfig.BigStepModifier.Value) + ": its whole group)",
                "middle mouse on a selected piece (2+ selected)    delete the whole selection (asks first)",
                KeyName(ModConfig.KeyDeleteBlueprint.Value) + "    delete the blueprint selected in the build menu",
                KeyName(ModConfig.KeyDesigner.Value) + "    designer box: tap to start it, set it down (placing a piece does too); tap again for Save / Discard / Turn off; hold to turn it off. What is inside joins the selection (F still works); the size keys resize it while it follows",
                KeyName(ModConfig.KeyPanel.Value) + "    control panel (type exact values)",
                KeyName(ModConfig.GridModifier.Value) + " + " + KeyName(ModConfig.KeyBlueprintSave.Value) + "    save the current blueprint selection",
                KeyName(ModConfig.BigStepModifier.Value) + " = bigger steps (size " + ModConfig.BigStep.Value + ", gap " + ModConfig.GapBigStep.Value.ToString("0.##") + " m, rotation " + ModConfig.RotationBigStep.Value.ToString("0.##") + "°, nudge " + ModConfig.NudgeBigStep.Value.ToString("0.##") + " m)",
                KeyName(ModConfig.GridModifier.Value) + " + " + KeyName(ModConfig.UndoKey.Value) + "    undo last grid",
            };
        }

        /// <summary>On-screen hint naming the key that opens the control panel.</summary>
        private static void DrawControls()
        {
            string prompt = "Press " + KeyName(ModConfig.KeyPanel.Value) + " to view build panel + controls";
            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 15,
                fontStyle = FontStyle.Bold
            };
            // 16 px from the left edge, halfway down the screen.
            var labelRect = new Rect(16, Screen.height * 0.5f, 360, 22);
            style.normal.textColor = Color.black;
            // Drawn twice: black one pixel down and right as a shadow, then near-white on top.
            GUI.Label(new Rect(labelRect.x + 1, labelRect.y + 1, labelRect.width, labelRect.height), prompt, style);
            style.normal.textColor = new Color(1f, 1f, 1f, 0.9f);
            GUI.Label(labelRect, prompt, style);
        }

        /// <summary>Human-readable key name (Left/Up/PgUp, Shift/Ctrl for the sided modifiers, others via ToString).</summary>
        internal static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftArrow: return "Left";
                case KeyCode.RightArrow: return "Right";
                case KeyCode.UpArrow: return "Up";
                case KeyCode.DownArrow: return "Down";
                case KeyCode.PageUp: return "PgUp";
                case KeyCode.PageDown: return "PgDn";
                // Both sides of Shift and Ctrl get one label, so hints don't say which side is
                // bound.
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// OutlineColor is DrawLine's default. The three axis colours are reused for arrows,
        /// designer box edges and labels.
        /// </summary>
        private static readonly Color OutlineColor = new Color(0.4f, 0.9f, 1f, 0.9f);
        private static readonly Color DesignerColor = new Color(1f, 0.6f, 0.15f, 0.95f);
        private static readonly Color AxisColorX = new Color(0.95f, 0.25f, 0.25f, 0.95f);   // red = X
        private static readonly Color AxisColorY = new Color(0.35f, 0.9f, 0.35f, 0.95f);    // green = Y
        private static readonly Color AxisColorZ = new Color(0.35f, 0.55f, 1f, 0.95f);      // blue = Z
        /// <summary>Screen-space line via a rotated GUI rect.</summary>
        private static void DrawLine(Camera cam, Vector3 a, Vector3 b)
        {
            // Grid and blueprint outlines use this overload.
            DrawLine(cam, a, b, OutlineColor);
        }

        private static void DrawLine(Camera cam, Vector3 a, Vector3 b, Color color)
        {
            Vector3 screenA = cam.WorldToScreenPoint(a);
            Vector3 screenB = cam.WorldToScreenPoint(b);
            // A line with either end behind the camera is skipped whole, since projecting points
            // behind it gives no usable screen position.
            if (screenA.z <= 0f || screenB.z <= 0f) return;   // behind camera

            // GUI coordinates run top-down while screen coordinates run bottom-up, so y is
            // flipped.
            Vector2 from = new Vector2(screenA.x, Screen.height - screenA.y);
            Vector2 to = new Vector2(screenB.x, Screen.height - screenB.y);
            Vector2 diff = to - from;
            float angle = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;

            // Rotating the GUI matrix around the start point makes a plain horizontal rect,
            // diff.magnitude long and 3 px thick, lie along the segment. Matrix and colour are
            // restored afterwards so other GUI drawing is unaffected.
            Matrix4x4 prevMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, from);
            Color prevColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(from.x, from.y - 1.5f, diff.magnitude, 3f), _line);
            GUI.color = prevColor;
            GUI.matrix = prevMatrix;
        }

        /// <summary>World-axis reference arrows (X, Y, Z) above the grid's top when there is one; under a single piece, use the ghost's current rotation.</summary>
        private static void DrawAxisArrows(GameObject ghost, float heightAbove)
        {
            // Without a ghost the identity rotation is passed, and the overload below then returns
            // early.
            DrawAxisArrows(ghost, heightAbove, ghost != null ? ghost.transform.rotation : Quaternion.identity);
        }

        /// <summary>Axis arrows under a caller-chosen rotation.</summary>
        private static void DrawAxisArrows(GameObject ghost, float heightAbove, Quaternion rotation)
        {
            Camera cam = Camera.main;
            // Arrows hang off the ghost's position, so without a ghost there is nowhere to draw
            // them.
            if (cam == null || ghost == null) return;
            if (_line == null)
            {
                _line = new Texture2D(1, 1);
                _line.SetPixel(0, 0, Color.white);
                _line.Apply();
            }

            // heightAbove is measured from the ghost's position. In grid mode Draw passes the
            // piece top plus the stacked layers: MaxY 2, a 2.5 m layer step and 3 layers give 7,
            // so the arrows start 7.4 m above the ghost.
            Vector3 origin = ghost.transform.position + Vector3.up * (heightAbove + ArrowHeightAboveTop);
            // Axes are turned by the given rotation, so with the ghost's rotation they turn with
            // the piece.
            DrawArrow(cam, origin, rotation * Vector3.right, AxisColorX, "X");
            DrawArrow(cam, origin, rotation * Vector3.up, AxisColorY, "Y");
            DrawArrow(cam, origin, rotation * Vector3.forward, AxisColorZ, "Z");
        }

        private const float ArrowLength = 1.3f;
        private const float ArrowHeadLength = 0.3f;
        private const float ArrowHeadWidth = 0.12f;
        private const float ArrowLabelGap = 0.2f;

        /// <summary>One axis arrow: shaft, two-line chevron head, and a letter beyond the tip; head lines are perpendicular to the shaft in the screen plane.</summary>
        private static void DrawArrow(Camera cam, Vector3 origin, Vector3 direction, Color color, string label)
        {
            Vector3 tip = origin + direction * ArrowLength;
            DrawLine(cam, origin, tip, color);
            DrawAxisLabel(cam, tip + direction * ArrowLabelGap, color, label);

            // The cross product with the view direction is perpendicular to both, so it lies flat
            // on the screen and the chevron's arms stay visible whatever way the arrow points.
            Vector3 toward = Vector3.Cross(direction, cam.transform.forward);
            if (toward.sqrMagnitude < 1e-6f) return;   // shaft along the view: no screen-perpendicular
            toward = toward.normalized;
            // The arms run from the tip back to a point 0.3 m down the shaft, 0.12 m to either
            // side.
            Vector3 head = tip - direction * ArrowHeadLength;
            DrawLine(cam, tip, head + toward * ArrowHeadWidth, color);
            DrawLine(cam, tip, head - toward * ArrowHeadWidth, color);
        }

        private static void DrawDesigner()
        {
            DesignerBox box = DesignerSession.Box;
            Camera cam = Camera.main;
            // No designer box means nothing to draw, caption included.
            if (box == null || cam == null) return;
            if (_line == null)
            {
                _line = new Texture2D(1, 1);
                _line.SetPixel(0, 0, Color.white);
                _line.Apply();
            }

            Vector3[] c = box.Corners();
            // Uses the same one-bit edge rule as the outlines. Edges from corner 0 are skipped
            // because DrawBoxAxis draws them in axis colours; bit < 8 visits the same bits 1, 2
            // and 4.
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit < 8; bit <<= 1)
                    if ((i & bit) == 0 && i != 0) DrawLine(cam, c[i], c[i | bit], DesignerColor);

            // The three edges from corner 0 are drawn as labelled X, Y and Z axes.
            DrawBoxAxis(cam, c[0], c[1], AxisColorX, "X");
            DrawBoxAxis(cam, c[0], c[2], AxisColorY, "Y");
            DrawBoxAxis(cam, c[0], c[4], AxisColorZ, "Z");

            // The caption sits 0.4 m above the box's top and is hidden when that point is behind
            // the camera.
            Vector3 top = cam.WorldToScreenPoint(box.Center + Vector3.up * (box.Size.y * 0.5f + 0.4f));
            if (top.z <= 0f) return;
            // While the box follows the player, the caption offers to set it down. Once set, it
            // shows how many pieces are inside and what the designer key does next.
            string text = "Designer box  " + box.Size.x.ToString("0") + " x " + box.Size.y.ToString("0") + " x " + box.Size.z.ToString("0") + " m" +
                          (DesignerSession.Following
                              ? "  |  " + KeyName(ModConfig.KeyDesigner.Value) + ": set down"
                              : "  |  " + DesignerSession.Inside + (DesignerSession.Inside == 1 ? " piece inside" : " pieces inside") +
                                "  |  " + KeyName(ModConfig.KeyDesigner.Value) + (DesignerSession.Resizing ? ": done resizing" : ": save / discard / off / resize"));
            // Created once on first use and reused on later calls.
            if (_designerStyle == null)
            {
                _designerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
                _designerStyle.normal.textColor = Color.white;
            }
            // A 720 px wide rect centred on the projected point, with y flipped to GUI
            // coordinates.
            var rect = new Rect(top.x - 360, Screen.height - top.y - 14, 720, 28);
            Color prev = GUI.color;
            // A dark copy offset 1.5 px serves as a shadow, then the text is drawn in the designer
            // colour.
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, _designerStyle);
            GUI.color = DesignerColor;
            GUI.Label(rect, text, _designerStyle);
            GUI.color = prev;
        }

        /// <summary>One colored edge of the designer box, labelled at its far end, so the marquee reads as X, Y, Z rather than as an unnamed wall.</summary>
        private static void DrawBoxAxis(Camera cam, Vector3 from, Vector3 to, Color color, string label)
        {
            DrawLine(cam, from, to, color);
            Vector3 direction = (to - from).normalized;
            // The label is placed 0.4 m past the far end, along the edge's direction.
            DrawAxisLabel(cam, to + direction * 0.4f, color, label);
        }

        private const float ArrowHeightAboveTop = 0.4f;

        /// <summary>Axis letter next to an arrow's tip on screen: black drop shadow under the world axis color, so it stays readable over any terrain or structure.</summary>
        private static void DrawAxisLabel(Camera cam, Vector3 at, Color color, string label)
        {
            Vector3 screen = cam.WorldToScreenPoint(at);
            // Points behind the camera get no label.
            if (screen.z <= 0f) return;
            if (_axisLabelStyle == null)
            {
                _axisLabelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 22,
                    fontStyle = FontStyle.Bold
                };
                _axisLabelStyle.normal.textColor = Color.white;
            }

            // A 40 x 30 px box centred on the projected point, with y flipped to GUI coordinates.
            var rect = new Rect(screen.x - 20, Screen.height - screen.y - 15, 40, 30);
            Color prev = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), label, _axisLabelStyle);
            // Alpha is forced to 1, so the letter is fully opaque even though the axis colours are
            // slightly transparent.
            GUI.color = new Color(color.r, color.g, color.b, 1f);
            GUI.Label(rect, label, _axisLabelStyle);
            GUI.color = prev;
        }
        /// <summary>Readout colour when cells are blocked or the grid can't be afforded.</summary>
        private static readonly Color BadColor = new Color(1f, 0.35f, 0.3f);
        /// <summary>
        /// Axis-letter style, built by DrawAxisLabel on first use.
        /// </summary>
        private static GUIStyle _axisLabelStyle;
        /// <summary>
        /// Designer caption style, built by DrawDesigner on first use.
        /// </summary>
        private static GUIStyle _designerStyle;
    }
}
