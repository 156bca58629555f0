using System;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// Holds the builder's current grid settings and works out how many pieces each placement
    /// turns into. Methods are written so specs can drive the settings without UI or input.
    /// </summary>
    internal static class GridState
    {
        public static int Cols { get; private set; } = 1;
        public static int Layers { get; private set; } = 1;
        public static int Rows { get; private set; } = 1;
        public static float GapX { get; private set; }
        public static float GapY { get; private set; }
        public static float GapZ { get; private set; }
        public static Vector3 ColumnTurn { get; private set; }
        public static Vector3 RowTurn { get; private set; }
        public static Vector3 LayerTurn { get; private set; }
        /// <summary>
        /// These are exact comparisons, so any non-zero component, however small, counts as a turn.
        /// </summary>
        public static bool HasTurn =>
            ColumnTurn != Vector3.zero || RowTurn != Vector3.zero || LayerTurn != Vector3.zero;

        // Post-grid tilt about the whole finished grid, not each cell individually. Angles
        // (degrees) x/y/z are separate and combinable, the same as the per-axis turn fields above are.
        public static Vector3 Tilt { get; private set; }
        public static bool HasTilt => Tilt != Vector3.zero;

        /// <summary>Whether the tilt control is active.</summary>
        public static bool TiltMode { get; private set; }

        /// <summary>
        /// Switching the mode off leaves Tilt as it is, so HasTilt and TiltRotation still report
        /// the last tilt.
        /// </summary>
        public static void ToggleTiltMode() => TiltMode = !TiltMode;
        public static void SetTiltMode(bool on) => TiltMode = on;

        public static Quaternion TiltRotation => GridMath.Turn(Tilt);

        /// <summary>
        /// The tilt control's target, picked the same way the grid-axis turn target is,
        /// but with no axis choice — yaw is the shared fallback when both or neither of X/Z is held.
        /// </summary>
        public static TurnAxis TiltTarget(bool xHeld, bool zHeld)
        {
            // Equal flags cover both cases, both held and neither held.
            if (xHeld == zHeld) return TurnAxis.Yaw;
            return xHeld ? TurnAxis.Pitch : TurnAxis.Roll;
        }

        public static void AdjustTilt(TurnAxis axis, float degrees)
        {
            // The stored angle plus the step is passed on, so a step past the limit stops at the
            // limit and does not wrap.
            float current = axis == TurnAxis.Yaw ? Tilt.y : axis == TurnAxis.Pitch ? Tilt.x : Tilt.z;
            SetTilt(axis, current + degrees);
        }

        public static void SetTilt(TurnAxis axis, float degrees)
        {
            Vector3 v = Tilt;
            // Tilt clamps at ±180°, wider than the ±90° used for per-axis turns.
            float snapped = GridMath.SnapClamp(degrees, 180f);
            if (axis == TurnAxis.Pitch) v.x = snapped;
            else if (axis == TurnAxis.Yaw) v.y = snapped;
            else v.z = snapped;
            Tilt = v;
        }

        // Views over the yaw of the column and row turns.
        public static float Rotation => ColumnTurn.y;
        /// <summary>
        /// This reads the yaw of RowTurn, not a rotation about z.
        /// </summary>
        public static float RotationZ => RowTurn.y;

        public static float StaggerX { get; private set; }
        public static float StaggerY { get; private set; }
        public static float StaggerZ { get; private set; }
        public static float StaggerLayerZ { get; private set; }
        public static float StaggerColumnY { get; private set; }
        public static float StaggerRowY { get; private set; }

        /// <summary>How many placements one click makes.</summary>
        public static int Cells => GridMath.CellCount(Cols, Rows, Layers);
        /// <summary>
        /// PiecesPerCell is ignored here. One cell with several pieces is still not a grid.
        /// </summary>
        public static bool IsGrid => Cells > 1;

        /// <summary>Sub-piece layout state — how many pieces fill each cell. Not a grid axis, and
        /// not part of <see cref="IsGrid"/>: one cell holding 4 pieces is still a single placement.</summary>
        private static int _piecesPerCell = 1;
        public static int PiecesPerCell => _piecesPerCell;

        public static void SetPiecesPerCell(int pieces)
        {
            // Zero or negative requests become 1.
            int next = Math.Max(1, pieces);
            // The check uses the total piece count, widened to long so a large grid times a large
            // count cannot overflow int. Over the limit, the call does nothing and the previous
            // count stays. A request of 0 or below has already become 1.
            if ((long)Cells * next > ModConfig.MaxCells.Value)
                return;

            _piecesPerCell = next;
        }

        /// <summary>
        /// Pieces one click places: <see cref="Cells"/> × <see cref="PiecesPerCell"/>. This — total
        /// pieces, not cell count — is what the placement-count limit compares against. Plain
        /// multiplication could overflow a pathologically large Cols x Rows x Layers; widen first.
        /// </summary>
        public static long TotalPieces => (long)Cells * _piecesPerCell;

        private static bool WithinPieceLimit(int cols, int rows, int layers)
        {
            // Resizing is checked against total pieces, not cells, using the current pieces per
            // cell. For example, 10 x 10 x 1 cells at 4 pieces each is 400 pieces, and that is
            // what is compared with MaxCells.
            long cells = (long)GridMath.CellCount(cols, rows, layers) * _piecesPerCell;
            return cells <= ModConfig.MaxCells.Value;
        }

        /// <summary>The selected piece, remembered so changing it clears the stale state.</summary>
        private static string _selectedPiece;

        /// <summary>Live on/off for following the ground when the grid is rotated.</summary>
        public static bool FollowTerrain { get; private set; }

        public static void SetFollowTerrain(bool on) => FollowTerrain = on;

        public static bool HasStagger => StaggerX != 0f || StaggerY != 0f || StaggerZ != 0f
            || StaggerLayerZ != 0f || StaggerColumnY != 0f || StaggerRowY != 0f;

        /// <summary>Steps up or down along each axis without leaving the limits.</summary>
        public static void AdjustSize(int dX, int dY, int dZ)
        {
            int limit = ModConfig.MaxGridSize.Value;
            int nextCols = GridMath.StepSigned(Cols, dX, limit);
            int nextLayers = GridMath.StepSigned(Layers, dY, limit);
            int nextRows = GridMath.StepSigned(Rows, dZ, limit);

            // All three axes are checked before any is written, so a step that would exceed the
            // limit changes none of them.
            if (!WithinPieceLimit(nextCols, nextRows, nextLayers))
                return;

            Cols = nextCols;
            Layers = nextLayers;
            Rows = nextRows;
            // An axis that just dropped to one piece would otherwise keep its old gap. AdjustGap
            // and SetGap would then refuse to touch it, so the stale gap could never be cleared.
            ClearGapsOnSinglePieceAxes();
        }

        /// <summary>
        /// Widens or narrows the gap on each axis. Gaps are clamped to the snap step and capped by
        /// <see cref="ModConfig.MaxGap"/>. An axis with a single piece keeps a zero gap — there is
        /// nothing there to be apart from.
        /// </summary>
        public static void AdjustGap(float dX, float dY, float dZ)
        {
            float limit = ModConfig.MaxGap.Value;

            // On a single-piece axis the delta is dropped, so its gap stays at zero.
            if (Cols != 1)
                GapX = GridMath.SnapClamp(GapX + dX, limit);

            if (Layers != 1)
                GapY = GridMath.SnapClamp(GapY + dY, limit);

            if (Rows != 1)
                GapZ = GridMath.SnapClamp(GapZ + dZ, limit);
        }

        /// <summary>Whether an axis holds more than one piece, and so has a gap worth adjusting.</summary>
        public static bool HasGapAxis(int axis) => axis == 1 ? Layers != 1 : axis == 0 ? Cols != 1 : Rows != 1;

        private static void ClearGapsOnSinglePieceAxes()
        {
            // Only gaps are cleared. Turns and staggers on a collapsed axis keep their values.
            if (Cols == 1) GapX = 0f;
            if (Layers == 1) GapY = 0f;
            if (Rows == 1) GapZ = 0f;
        }

        /// <summary>Turns the yaw of the columns by one step.</summary>
        public static void AdjustRotation(float degrees) => AdjustTurn(GridAxis.Columns, TurnAxis.Yaw, degrees);

        /// <summary>Turns the yaw of the rows by one step. Like <see cref="AdjustRotation"/>.</summary>
        public static void AdjustRotationZ(float degrees) => AdjustTurn(GridAxis.Rows, TurnAxis.Yaw, degrees);

        /// <summary>
        /// Resolves which grid axis the rotation key turns right now — the <see cref="RotationAxisChoice"/>
        /// override, else the auto-picked axis — and which rotation it turns (held [X] → pitch,
        /// held [Z] → roll, neither/both → yaw).
        /// </summary>
        public static (GridAxis Axis, TurnAxis Turn) RotationTarget(bool xHeld, bool zHeld)
        {
            // This uses the same key rule as TiltTarget, so the same keys select the same rotation
            // in both modes.
            TurnAxis turn = xHeld == zHeld ? TurnAxis.Yaw : (xHeld ? TurnAxis.Pitch : TurnAxis.Roll);
            return (RotationAxis, turn);
        }

        /// <summary>
        /// Overrides which axis the rotation key turns; <c>null</c> means the auto choice.
        /// <see cref="ResetAll"/> clears it and <see cref="Reset"/> leaves it.
        /// </summary>
        public static GridAxis? RotationAxisChoice { get; private set; }

        /// <summary>
        /// Cycles null → Columns (x) → Rows (z) → Layers (y) → null; see
        /// <see cref="ModConfig.KeyRotationAxis"/>.
        /// </summary>
        public static void CycleRotationAxis() => RotationAxisChoice = RotationAxisChoice switch
        {
            null => GridAxis.Columns,
            GridAxis.Columns => GridAxis.Rows,
            GridAxis.Rows => GridAxis.Layers,
            _ => null
        };

        /// <summary>
        /// The auto-picked axis when there's no <see cref="RotationAxisChoice"/> override:
        /// columns, else rows, else layers — the first axis with more than one piece, falling
        /// back to columns when every axis is one piece.
        /// </summary>
        public static GridAxis AutoRotationAxis => Cols != 1 ? GridAxis.Columns
            : (Rows != 1 ? GridAxis.Rows : (Layers != 1 ? GridAxis.Layers : GridAxis.Columns));

        /// <summary>The rotation axis currently in effect — the override, else <see cref="AutoRotationAxis"/>.</summary>
        public static GridAxis RotationAxis => RotationAxisChoice ?? AutoRotationAxis;

        /// <summary>Whether an axis spans more than one cell — the condition every per-axis adjust already uses.</summary>
        public static bool AxisRuns(GridAxis axis) => axis == GridAxis.Layers ? Layers != 1
            : axis == GridAxis.Rows ? Rows != 1 : Cols != 1;

        /// <summary>The panel wording for an axis.</summary>
        public static string AxisLabel(GridAxis axis) => axis == GridAxis.Layers ? "layers (Y)"
            : axis == GridAxis.Rows ? "rows (Z)" : "columns (X)";

        /// <summary>
        /// Whether a change of the rotation axis is worth announcing: the axis changed and the
        /// one before it ran.
        /// </summary>
        public static bool AnnounceAxisChange(GridAxis before, bool beforeRan, GridAxis now) =>
            now != before && beforeRan;

        /// <summary>
        /// Turns every cell along <paramref name="axis"/> about an applied <paramref name="turn"/>
        /// (pitch = x/[X], roll = z/[Z], yaw = y) by one step, clamped at ±90°.
        /// </summary>
        public static void AdjustTurn(GridAxis axis, TurnAxis turn, float degrees)
        {
            // Only the one named component changes. The other two angles of that axis's turn keep
            // their values.
            SetTurn(axis, turn, Component(TurnOf(axis), turn) + degrees);
        }

        /// <summary>Sets one turn angle directly, snapped and clamped to ±90°.</summary>
        public static void SetTurn(GridAxis axis, TurnAxis turn, float degrees)
        {
            Vector3 v = TurnOf(axis);
            float snapped = GridMath.SnapClamp(degrees, 90f);
            if (turn == TurnAxis.Pitch) v.x = snapped;
            else if (turn == TurnAxis.Yaw) v.y = snapped;
            else v.z = snapped;
            if (axis == GridAxis.Columns) ColumnTurn = v;
            else if (axis == GridAxis.Rows) RowTurn = v;
            else LayerTurn = v;
        }

        /// <summary>
        /// Any axis other than Columns or Rows resolves to LayerTurn.
        /// </summary>
        public static Vector3 TurnOf(GridAxis axis) => axis == GridAxis.Columns ? ColumnTurn
            : (axis == GridAxis.Rows ? RowTurn : LayerTurn);

        // The one angle of a turn vector that a turn axis names.
        private static float Component(Vector3 v, TurnAxis turn) => turn == TurnAxis.Pitch ? v.x
            : turn == TurnAxis.Yaw ? v.y : v.z;

        /// <summary>Picks which stagger the stagger key with [X] / [Z] targets for a held set.</summary>
        public static StaggerAxis StaggerTarget(bool xHeld, bool zHeld)
        {
            // On a single-piece grid every branch takes its first choice. That gives
            // ColumnsAlongY, RowsAlongX or ColumnsAlongZ.
            if (xHeld && zHeld)
            {
                // Along y: columns, unless only rows run.
                return Cols != 1 || Rows == 1 ? StaggerAxis.ColumnsAlongY : StaggerAxis.RowsAlongY;
            }

            if (xHeld)
            {
                // Along x: rows, unless only layers run.
                return Rows != 1 || Layers == 1 ? StaggerAxis.RowsAlongX : StaggerAxis.LayersAlongX;
            }

            // [Z] alone or neither key, along z: columns, unless only layers run.
            return Cols != 1 || Layers == 1 ? StaggerAxis.ColumnsAlongZ : StaggerAxis.LayersAlongZ;
        }

        /// <summary>
        /// Steps one stagger, clamped to the snap step and ±<see cref="ModConfig.MaxStagger"/>. The
        /// along-x and along-z column staggers go through <see cref="AdjustStagger(float,float,float)"/>;
        /// the others write their field directly.
        /// </summary>
        public static void AdjustStagger(StaggerAxis axis, float delta)
        {
            // The three along-x and along-z cases map to StaggerX, StaggerY and StaggerZ in that
            // order. They pass zero for the other two deltas.
            switch (axis)
            {
                case StaggerAxis.RowsAlongX:
                    AdjustStagger(delta, 0f, 0f);
                    break;
                case StaggerAxis.LayersAlongX:
                    AdjustStagger(0f, delta, 0f);
                    break;
                case StaggerAxis.ColumnsAlongZ:
                    AdjustStagger(0f, 0f, delta);
                    break;
                case StaggerAxis.LayersAlongZ:
                    StaggerLayerZ = GridMath.SnapClamp(StaggerLayerZ + delta, ModConfig.MaxStagger.Value);
                    break;
                case StaggerAxis.ColumnsAlongY:
                    StaggerColumnY = GridMath.SnapClamp(StaggerColumnY + delta, ModConfig.MaxStagger.Value);
                    break;
                // This branch covers RowsAlongY and any other value.
                default:
                    StaggerRowY = GridMath.SnapClamp(StaggerRowY + delta, ModConfig.MaxStagger.Value);
                    break;
            }
        }

        /// <summary>
        /// Steps each cell away from its even position. Positive x slants rows (z) along x, positive
        /// z slants columns (x) along z, positive y tips rows (z) down as they run along x. Each
        /// uses its own field so the three don't share a value.
        /// </summary>
        public static void AdjustStagger(float dX, float dY, float dZ)
        {
            float limit = ModConfig.MaxStagger.Value;
            StaggerX = GridMath.SnapClamp(StaggerX + dX, limit);
            StaggerY = GridMath.SnapClamp(StaggerY + dY, limit);
            StaggerZ = GridMath.SnapClamp(StaggerZ + dZ, limit);
        }

        /// <summary>
        /// Where the panel's value fields write to. Values of 0 and -1 both mean a single piece;
        /// anything else is clamped to ±<see cref="ModConfig.MaxGridSize"/>.
        /// </summary>
        public static void SetSize(int axis, int value)
        {
            int limit = ModConfig.MaxGridSize.Value;
            // Only 0 and -1 become 1. Other negative values are kept, clamped to -limit, so an
            // axis can hold a negative count.
            int clamped = value == 0 || value == -1 ? 1 : GridMath.ClampInt(value, -limit, limit);

            int nextCols = axis == 0 ? clamped : Cols;
            int nextLayers = axis == 1 ? clamped : Layers;
            int nextRows = axis == 2 ? clamped : Rows;

            if (!WithinPieceLimit(nextCols, nextRows, nextLayers))
                return;

            Cols = nextCols;
            Layers = nextLayers;
            Rows = nextRows;
            ClearGapsOnSinglePieceAxes();
        }

        /// <summary>The gap on one axis — 0 for x, 1 for y, 2 for z — clamped into the allowed range.</summary>
        public static void SetGap(int axis, float value)
        {
            // A single-piece axis refuses the write, keeping its gap at zero. Any axis index other
            // than 0 or 1 is treated as z.
            if (!HasGapAxis(axis))
                return;

            // Typed panel values go through ClampGap, while key steps in AdjustGap go through
            // SnapClamp. The two paths are not guaranteed to round the same way.
            float clamped = GridMath.ClampGap(value, ModConfig.MaxGap.Value);

            if (axis == 0) GapX = clamped;
            else if (axis == 1) GapY = clamped;
            else GapZ = clamped;
        }

        public static void SetRotation(float degrees) => SetTurn(GridAxis.Columns, TurnAxis.Yaw, degrees);

        public static void SetRotationZ(float degrees) => SetTurn(GridAxis.Rows, TurnAxis.Yaw, degrees);

        /// <summary>Offset along each direction, clamped to the snap step and ±<see cref="ModConfig.MaxStagger"/>.</summary>
        public static void SetStagger(int axis, float value)
        {
            float clamped = GridMath.SnapClamp(value, ModConfig.MaxStagger.Value);
            // Indices 0 to 4 map to the named fields. 5 and any other value, negatives included,
            // write StaggerRowY.
            if (axis == 0) StaggerX = clamped;
            else if (axis == 1) StaggerY = clamped;
            else if (axis == 2) StaggerZ = clamped;
            else if (axis == 3) StaggerLayerZ = clamped;
            else if (axis == 4) StaggerColumnY = clamped;
            else StaggerRowY = clamped;
        }

        /// <summary>
        /// Each axis's spacing is the footprint plus the gap. A flat piece keeps its own height on
        /// the y axis, so a floor grid tiles just like its footprint says.
        /// </summary>
        public static Steps StepsFor(Footprint fp) => new Steps
        {
            X = GridMath.Step(fp.SpanX, GapX),
            Y = GridMath.Step(fp.SpanY, GapY),
            Z = GridMath.Step(fp.SpanZ, GapZ)
        };

        /// <summary>
        /// Everything <see cref="GridLayout"/> needs to lay out a grid of this footprint,
        /// from the current settings. Shared by placement and the preview so they cannot drift.
        /// </summary>
        public static GridLayout LayoutFor(Footprint fp) => new GridLayout(new GridShape
        {
            Cols = Cols,
            Rows = Rows,
            Layers = Layers,
            Steps = StepsFor(fp),
            ColumnTurn = ColumnTurn,
            RowTurn = RowTurn,
            LayerTurn = LayerTurn,
            PivotX = GridMath.PivotFraction(fp.MinX, fp.MaxX),
            PivotY = GridMath.PivotFraction(fp.MinY, fp.MaxY),
            PivotZ = GridMath.PivotFraction(fp.MinZ, fp.MaxZ),
            StaggerX = StaggerX,
            StaggerY = StaggerY,
            StaggerZ = StaggerZ,
            StaggerLayerZ = StaggerLayerZ,
            StaggerColumnY = StaggerColumnY,
            StaggerRowY = StaggerRowY
        });

        /// <summary>
        /// Notices when the selected piece changes and then clears all grid settings, so a grid
        /// set up for one piece does not carry over to the next.
        /// </summary>
        public static void NoteSelectedPiece(string pieceName)
        {
            // The first call only records the name, because nothing was selected before. Passing
            // null after a real name still counts as a change and resets everything.
            if (_selectedPiece != null && _selectedPiece != pieceName)
                ResetAll();

            // The name is stored even after a reset, so repeated calls with the same piece never
            // reset again.
            _selectedPiece = pieceName;
        }

        /// <summary>Back to a single piece with no gap and no rotation — the default.</summary>
        public static void ResetAll()
        {
            // Reset leaves FollowTerrain, TiltMode and the rotation axis override alone. Those
            // three are the only difference between Reset and ResetAll.
            Reset();
            FollowTerrain = false;
            TiltMode = false;
            RotationAxisChoice = null;
        }

        /// <summary>
        /// Back to single-item placement — one piece per axis, no gap, no tilt, no turn, no stagger.
        /// </summary>
        public static void Reset()
        {
            // PiecesPerCell is not reset here.
            Cols = Rows = Layers = 1;
            GapX = GapY = GapZ = 0f;
            Tilt = Vector3.zero;
            RowTurn = LayerTurn = ColumnTurn = Vector3.zero;
            StaggerX = StaggerY = StaggerZ = 0f;
            StaggerLayerZ = StaggerColumnY = StaggerRowY = 0f;
        }
    }
}
