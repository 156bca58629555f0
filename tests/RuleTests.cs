/*
 * Unit tests pin down the building rules: signed grid sizes, cell offsets, stagger and turns, the
 * designer box, blueprint selection, blueprint text files, blueprint transforms and resource
 * costs. Most classes call static helpers with numbers and compare against hand-worked results.
 * GridStateTests and GridCostTests derive from GameTest, and their expected values are worked from
 * a fresh state of one piece on each axis. Several tests change shared settings such as the
 * configured maximum grid size or the current culture, and restore them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmartBuild.Tests
{
    /// <summary>
    /// Assertion helpers that compare with a tolerance, plus a text form of point sets so results
    /// can be compared regardless of order.
    /// </summary>
    internal static class Near
    {
        /// <summary>
        /// Passes when the difference vector is shorter than the tolerance, so float noise from
        /// rotations below 0.0001 does not fail a test.
        /// </summary>
        public static void Equal(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected.ToString("F4")}, got {actual.ToString("F4")}");

        /// <summary>
        /// A quaternion and its negation are the same rotation, so the absolute dot product is
        /// compared against a value just under one.
        /// </summary>
        public static void Equal(Quaternion expected, Quaternion actual) =>
            Assert.True(Mathf.Abs(Quaternion.Dot(expected, actual)) > 0.99999f, $"expected {expected}, got {actual}");

        public static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        // Points as sorted "x,y,z" text.
        public static string Text(IEnumerable<Vector3> points) => string.Join(" ", points
            .Select(p => string.Join(",", new[] { p.x, p.y, p.z }.Select(c => (Math.Round(c, 3) + 0.0).ToString(CultureInfo.InvariantCulture))))
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    public class GridMathTests
    {
        /// <summary>
        /// Sizes skip 0 and -1, so each step jumps over that gap: -2 + 1 lands on 1, and 3 - 5
        /// counts 2, 1, -2, -3, -4. Results clamp to ±max, and a zero delta still clamps 5 down to
        /// 3.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 100, 2)]
        [InlineData(1, -1, 100, -2)] // down from one skips 0 and -1
        [InlineData(-2, 1, 100, 1)]
        [InlineData(3, -5, 100, -4)]
        [InlineData(-4, 5, 100, 3)]
        [InlineData(99, 5, 100, 100)]
        [InlineData(-99, -5, 100, -100)]
        [InlineData(5, 0, 3, 3)]
        public void StepSigned_SkipsZeroAndClamps(int value, int delta, int max, int expected) =>
            Assert.Equal(expected, GridMath.StepSigned(value, delta, max));

        /// <summary>
        /// The count is the product of the absolute sizes, so -2 x -2 x -2 gives 8, not -8.
        /// </summary>
        [Theory]
        [InlineData(3, 2, 1, 6)]
        [InlineData(-3, 2, 1, 6)]
        [InlineData(-2, -2, -2, 8)]
        public void CellCount_UsesTheAbsoluteCounts(int cols, int rows, int layers, int expected) =>
            Assert.Equal(expected, GridMath.CellCount(cols, rows, layers));

        /// <summary>
        /// The gap is added along the span's own direction: (3,0,4) has length 5, so a gap of 1
        /// adds (0.6,0,0.8). A negative gap shortens it, and a zero span stays zero.
        /// </summary>
        [Theory]
        [InlineData(2f, 0f, 0f, 0.5f, 2.5f, 0f, 0f)]
        [InlineData(0f, 0f, 2f, -0.5f, 0f, 0f, 1.5f)]
        [InlineData(3f, 0f, 4f, 1f, 3.6f, 0f, 4.8f)]
        [InlineData(0f, 0f, 0f, 1f, 0f, 0f, 0f)]
        public void Step_AddsTheGapAlongTheSpan(float x, float y, float z, float gap, float ex, float ey, float ez) =>
            Near.Equal(Near.V(ex, ey, ez), GridMath.Step(Near.V(x, y, z), gap));

        /// <summary>
        /// Values round to three decimals and are then clamped to ±max, so 2.0004 becomes exactly 2
        /// and -15 with max 12 becomes -12.
        /// </summary>
        [Theory]
        [InlineData(1.23456f, 10f, 1.235f)]
        [InlineData(15f, 12f, 12f)]
        [InlineData(-15f, 12f, -12f)]
        [InlineData(2.0004f, 2f, 2f)]
        public void SnapClamp_RoundsToThreeDecimalsInsideMax(float value, float max, float expected) =>
            Assert.Equal(expected, GridMath.SnapClamp(value, max), 5);

        /// <summary>
        /// The fraction is where zero falls between min and max: -0.5..1.5 gives 0.5 / 2 = 0.25. A
        /// range wholly above zero gives 0, one wholly below gives 1, and an empty range gives 0.5.
        /// </summary>
        [Theory]
        [InlineData(-1f, 1f, 0.5f)]
        [InlineData(0f, 2f, 0f)]
        [InlineData(-2f, 0f, 1f)]
        [InlineData(-0.5f, 1.5f, 0.25f)]
        [InlineData(1f, 3f, 0f)]
        [InlineData(-3f, -1f, 1f)]
        [InlineData(1f, 1f, 0.5f)]
        public void PivotFraction_IsWhereTheOriginLiesClamped(float min, float max, float expected) =>
            Assert.Equal(expected, GridMath.PivotFraction(min, max), 5);

        /// <summary>
        /// The grid axis chosen is the one closest to the heading or its right, after turning the
        /// grid by its yaw. Looking along -x with yaw 30, forward maps to -(cos30, 0, -sin30) =
        /// (-0.866, 0, 0.5). Counts scale the step, and up adds straight along y.
        /// </summary>
        [Theory]
        [InlineData(0f, -0.3f, 1f, 0f, 0, 1, 0, 1f, 0f, 0f, 1f)] // looking along z: forward is the grid's depth
        [InlineData(0f, 0f, 1f, 0f, 1, 0, 0, 0.5f, 0.5f, 0f, 0f)] // right is +x
        [InlineData(-1f, 0f, 0f, 30f, 0, 1, 0, 1f, -0.8660f, 0f, 0.5f)] // looking along -x: the grid's -width
        [InlineData(-1f, 0f, 0f, 30f, 1, 0, 0, 1f, 0.5f, 0f, 0.8660f)]
        [InlineData(1f, 0f, 0f, 80f, 0, 1, 0, 1f, 0.9848f, 0f, 0.1736f)] // looking along x: the turned grid's depth, not world x
        [InlineData(0.2f, -0.5f, -1f, 0f, 0, -1, 2, 0.1f, 0f, 0.2f, 0.1f)] // back towards the camera and up
        public void NudgeOffset_RunsAlongTheGridAxisMostAlongTheHeading(float fx, float fy, float fz, float gridYaw,
            int right, int forward, int up, float step, float ex, float ey, float ez) =>
            Near.Equal(Near.V(ex, ey, ez), GridMath.NudgeOffset(Near.V(fx, fy, fz), GridMath.Yaw(gridYaw), right, forward, up, step));
    }

    public class GridLayoutTests
    {
        /// <summary>
        /// Columns step 2 along x, layers 1 along y and rows 3 along z. The distinct lengths show
        /// which axis a cell moved along.
        /// </summary>
        private static readonly Steps Steps = new Steps { X = Near.V(2f, 0f, 0f), Y = Near.V(0f, 1f, 0f), Z = Near.V(0f, 0f, 3f) };

        /// <summary>
        /// Columns vary fastest, then rows, then layers. In a 3 x 2 x 2 grid, index 5 is column 2,
        /// row 1, giving (4,0,3), and index 6 starts layer 1 at (0,1,0). A negative count walks
        /// back, so column 2 of -3 columns is at x = -4.
        /// </summary>
        [Theory]
        [InlineData(3, 2, 2, 1, 2f, 0f, 0f)]
        [InlineData(3, 2, 2, 5, 4f, 0f, 3f)]
        [InlineData(3, 2, 2, 6, 0f, 1f, 0f)]
        [InlineData(3, 2, 2, 11, 4f, 1f, 3f)]
        [InlineData(-3, 2, 1, 2, -4f, 0f, 0f)]
        [InlineData(-3, 2, 1, 4, -2f, 0f, 3f)]
        [InlineData(3, -2, 1, 3, 0f, 0f, -3f)]
        [InlineData(1, 1, -3, 2, 0f, -2f, 0f)]
        public void Cell_StepsAlongEachAxis_NegativeCountsWalkBack(int cols, int rows, int layers, int index, float ex, float ey, float ez)
        {
            var layout = new GridLayout(cols, rows, layers, Steps, 0f, 0f, 0f, 0f);
            layout.Cell(index, out Vector3 offset, out Quaternion turn);
            // Count is the absolute product, matching GridMath.CellCount.
            Assert.Equal(Math.Abs(cols * rows * layers), layout.Count);
            Near.Equal(Near.V(ex, ey, ez), offset);
            Near.Equal(Quaternion.identity, turn);
        }

        // Cell 23 of a 3x3x3 grid is column 2, row 1, layer 2: (4, 2, 3) before the stagger.
        [Theory]
        [InlineData(3, 0, 4.5f, 2f, 3f)] // rows along x
        [InlineData(3, 1, 5f, 2f, 3f)] // layers along x
        [InlineData(3, 2, 4f, 2f, 4f)] // columns along z
        [InlineData(3, 3, 4f, 2f, 4f)] // layers along z
        [InlineData(3, 4, 4f, 3f, 3f)] // columns along y
        [InlineData(3, 5, 4f, 2.5f, 3f)] // rows along y
        [InlineData(-3, 2, -4f, 2f, 2f)] // a column count walking back staggers back
        public void Cell_StaggerSlidesEachRunByItsSignedIndex(int cols, int stagger, float ex, float ey, float ez)
        {
            // Only the stagger picked by the test case gets 0.5, so each case shows one run's
            // slide alone: row 1 moves x by 0.5, and layer 2 moves x by 1.
            float S(int which) => stagger == which ? 0.5f : 0f;
            new GridLayout(new GridShape
            {
                Cols = cols, Rows = 3, Layers = 3, Steps = Steps, StaggerX = S(0), StaggerY = S(1), StaggerZ = S(2),
                StaggerLayerZ = S(3), StaggerColumnY = S(4), StaggerRowY = S(5)
            }).Cell(23, out Vector3 offset, out Quaternion _);
            Near.Equal(Near.V(ex, ey, ez), offset);
        }

        // A piece spans -pivot*2 .. (1-pivot)*2 along x; the end of each meets the start of the next.
        [Theory]
        [InlineData(90f, 0.5f, 4)]
        [InlineData(30f, 0.5f, 4)]
        [InlineData(-45f, 0f, 4)]
        [InlineData(20f, 0.25f, 4)]
        [InlineData(30f, 0.5f, -4)]
        [InlineData(-60f, 1f, -4)]
        public void Cell_ColumnYawHingesAtThePivotAndKeepsPiecesFlush(float yaw, float pivot, int cols)
        {
            // Each column adds the column yaw and hinges at PivotX, a fraction of the 2 m width
            // along x.
            var layout = new GridLayout(new GridShape
            {
                Cols = cols, Steps = Steps, ColumnTurn = Near.V(0f, yaw, 0f), PivotX = pivot
            });
            // The low and high ends of a piece along x in its own frame, given the pivot fraction.
            // With pivot 0.25 they are -0.5 and 1.5.
            var low = Near.V(-pivot * 2f, 0f, 0f);
            var high = Near.V((1f - pivot) * 2f, 0f, 0f);
            // Sign is -1 when columns walk back, which reverses the cumulative yaw and which ends
            // meet.
            int sign = Math.Sign(cols);
            for (int i = 0; i < 3; i++)
            {
                layout.Cell(i, out Vector3 at, out Quaternion turn);
                layout.Cell(i + 1, out Vector3 next, out Quaternion nextTurn);
                layout.Cell(i + 1, out Vector3 _, out float nextYaw);
                // Column k is turned k times the yaw, counting k with the grid's sign. Both the
                // quaternion and the float overload of Cell must agree on this.
                Near.Equal(GridMath.Yaw(sign * (i + 1) * yaw), nextTurn);
                Assert.Equal(sign * (i + 1) * yaw, nextYaw, 3);
                // Walking forward, a piece's high end must land on the next piece's low end.
                // Walking back, the low end meets the next piece's high end.
                if (sign > 0) Near.Equal(at + turn * high, next + nextTurn * low);
                else Near.Equal(at + turn * low, next + nextTurn * high);
            }
        }
    }

    public class GridStateTests : GameTest
    {
        [Fact]
        public void AdjustSize_StepsEachAxis_ClampedToTheConfiguredMaxGridSize()
        {
            // MaxGridSize is a shared setting, so it is restored in finally even when an assertion
            // fails.
            int saved = ModConfig.MaxGridSize.Value;
            try
            {
                // Arguments are columns, layers, rows. From 1 each: 1 + 2 = 3, 1 + 3 = 4, and 1 -
                // 1 skips 0 and -1 to reach -2.
                GridState.AdjustSize(2, 3, -1);
                Assert.Equal((3, 4, -2), (GridState.Cols, GridState.Layers, GridState.Rows));
                ModConfig.MaxGridSize.Value = 5;
                // 3 + 10 clamps to 5 and 4 - 10 clamps to -5. A zero delta leaves rows at -2.
                GridState.AdjustSize(10, -10, 0);
                Assert.Equal((5, -5, -2), (GridState.Cols, GridState.Layers, GridState.Rows));
            }
            finally
            {
                ModConfig.MaxGridSize.Value = saved;
            }
        }

        [Fact]
        public void AdjustSizeAndSetSize_AreRefusedPastMaxCells()
        {
            // SetSize axis 0 is columns, 1 is layers and 2 is rows, giving 100 x 1 x 100 = 10,000
            // cells.
            GridState.SetSize(0, 100);
            GridState.SetSize(2, 100);
            GridState.AdjustSize(0, 9, 0); // 100 x 10 x 100: exactly the limit
            Assert.Equal(10, GridState.Layers);
            // The whole adjustment is refused: columns do not drop to 99 just because layers went
            // over.
            GridState.AdjustSize(-1, 1, 0); // 99 x 11 x 100: over, so nothing changes
            GridState.SetSize(1, 11);
            Assert.Equal((100, 10, 100), (GridState.Cols, GridState.Layers, GridState.Rows));
            // Pieces per cell multiply the total, so two at 100,000 cells would double it past the
            // limit.
            GridState.SetPiecesPerCell(2); // two pieces a cell: over, so still one
            Assert.Equal(1, GridState.PiecesPerCell);
        }

        [Fact]
        public void Gaps_OnlyOnAxesOfMoreThanOnePiece_AndClearedWhenBackToOne()
        {
            GridState.SetSize(0, 3);
            GridState.SetSize(2, 3);
            // The y gap stays 0 because layers is a single piece, and the z gap of 20 clamps to
            // 12.
            GridState.AdjustGap(1.5f, 1f, 20f);
            Assert.Equal((1.5f, 0f, 12f), (GridState.GapX, GridState.GapY, GridState.GapZ)); // MaxGap is 12
            // 3 - 3 passes 0 and -1 to reach -2, which still spans two pieces, so the x gap is
            // kept.
            GridState.AdjustSize(-3, 0, 0); // to -2: still two pieces
            Assert.Equal(1.5f, GridState.GapX);
            // -2 + 1 skips -1 and 0 to reach 1. Setting rows to 0 also means one piece, so both
            // gaps reset.
            GridState.AdjustSize(1, 0, 0);
            GridState.SetSize(2, 0);
            Assert.Equal((1, 1), (GridState.Cols, GridState.Rows));
            Assert.Equal((0f, 0f), (GridState.GapX, GridState.GapZ));
        }

        [Theory]
        [InlineData(0, 0, 1)]
        [InlineData(1, -1, 1)]
        [InlineData(2, -2, -2)]
        [InlineData(0, 7, 7)]
        [InlineData(1, 500, 100)]
        [InlineData(2, -500, -100)]
        public void SetSize_ZeroAndMinusOneMeanOnePiece_ElseClamped(int axis, int value, int expected)
        {
            // Setting 4 first makes a result of 1 prove that 0 and -1 were turned into one piece,
            // not simply left unchanged.
            GridState.SetSize(axis, 4);
            GridState.SetSize(axis, value);
            int[] sizes = { GridState.Cols, GridState.Layers, GridState.Rows };
            Assert.Equal(expected, sizes[axis]);
            // The other two axes must still hold their starting size of one.
            Assert.Equal(new[] { 1, 1 }, sizes.Where((s, i) => i != axis));
        }

        /// <summary>
        /// The running total is clamped after each step: 60 + 60 stops at 90, and 100 clamps to 90
        /// before -20 brings it to 70. Pitch lands in x, yaw in y and roll in z, and other grid
        /// axes stay zero.
        /// </summary>
        [Theory]
        [InlineData((int)GridAxis.Columns, (int)TurnAxis.Yaw, 60f, 60f, 90f)]
        [InlineData((int)GridAxis.Rows, (int)TurnAxis.Pitch, -50f, -50f, -90f)]
        [InlineData((int)GridAxis.Layers, (int)TurnAxis.Roll, 45.5f, 0.25f, 45.75f)]
        [InlineData((int)GridAxis.Columns, (int)TurnAxis.Pitch, 100f, -20f, 70f)]
        public void AdjustTurn_ClampsEachStepToNinety(int gridAxis, int turnAxis, float first, float second, float expected)
        {
            var axis = (GridAxis)gridAxis;
            var turn = (TurnAxis)turnAxis;
            GridState.AdjustTurn(axis, turn, first);
            GridState.AdjustTurn(axis, turn, second);
            var want = turn == TurnAxis.Pitch ? Near.V(expected, 0f, 0f)
                : turn == TurnAxis.Yaw ? Near.V(0f, expected, 0f) : Near.V(0f, 0f, expected);
            foreach (GridAxis other in Enum.GetValues(typeof(GridAxis)))
                Near.Equal(other == axis ? want : Vector3.zero, GridState.TurnOf(other));
        }

        /// <summary>
        /// Same running clamp with ±180 bounds: 200 becomes 180, then -30 gives 150.
        /// </summary>
        [Theory]
        [InlineData((int)TurnAxis.Yaw, 150f, 50f, 0f, 180f, 0f)]
        [InlineData((int)TurnAxis.Pitch, -170f, -30f, -180f, 0f, 0f)]
        [InlineData((int)TurnAxis.Roll, 200f, -30f, 0f, 0f, 150f)]
        public void AdjustTilt_ClampsEachStepTo180(int turnAxis, float first, float second, float ex, float ey, float ez)
        {
            GridState.AdjustTilt((TurnAxis)turnAxis, first);
            GridState.AdjustTilt((TurnAxis)turnAxis, second);
            Near.Equal(Near.V(ex, ey, ez), GridState.Tilt);
        }

        /// <summary>
        /// The cycle starts from automatic (null), so four steps come back to null.
        /// </summary>
        [Fact]
        public void CycleRotationAxis_GoesAutoColumnsRowsLayersAuto()
        {
            var seen = new List<GridAxis?>();
            for (int i = 0; i < 4; i++)
            {
                GridState.CycleRotationAxis();
                seen.Add(GridState.RotationAxisChoice);
            }
            Assert.Equal(new GridAxis?[] { GridAxis.Columns, GridAxis.Rows, GridAxis.Layers, null }, seen);
        }

        /// <summary>
        /// With both flags the run slides along y, with x alone along x, with z alone along z. The
        /// usual run gives way when it has one piece and the other has more. For example, 1 x 3 x 1
        /// with both flags uses rows instead of columns.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 1, true, true, (int)StaggerAxis.ColumnsAlongY)]
        [InlineData(3, 3, 1, true, true, (int)StaggerAxis.ColumnsAlongY)]
        [InlineData(1, 3, 1, true, true, (int)StaggerAxis.RowsAlongY)]
        [InlineData(1, 1, 1, true, false, (int)StaggerAxis.RowsAlongX)]
        [InlineData(1, 3, 3, true, false, (int)StaggerAxis.RowsAlongX)]
        [InlineData(3, 1, 3, true, false, (int)StaggerAxis.LayersAlongX)]
        [InlineData(1, 1, 1, false, true, (int)StaggerAxis.ColumnsAlongZ)]
        [InlineData(3, 1, 3, false, true, (int)StaggerAxis.ColumnsAlongZ)]
        [InlineData(1, 3, 3, false, true, (int)StaggerAxis.LayersAlongZ)]
        [InlineData(1, 1, 3, false, false, (int)StaggerAxis.LayersAlongZ)]
        public void StaggerTarget_PicksARunThatRuns(int cols, int rows, int layers, bool x, bool z, int expected)
        {
            GridState.SetSize(0, cols);
            GridState.SetSize(1, layers);
            GridState.SetSize(2, rows);
            Assert.Equal((StaggerAxis)expected, GridState.StaggerTarget(x, z));
        }
    }

    public class DesignerBoxTests
    {
        // Corner (10,0,0) turned 90: local (x,y,z) lies at world (10+z, y, -x).
        private static DesignerBox Turned() => new DesignerBox(Near.V(10f, 0f, 0f), 90f, Near.V(4f, 2f, 2f));

        /// <summary>
        /// In the box frame, world z = 0.04 is local x = -0.04. It is inside a tolerance that world
        /// z = 0.06 exceeds, and the same margin applies at the far side and below y = 0.
        /// </summary>
        [Theory]
        [InlineData(11f, 1f, -3f, true)]
        [InlineData(11f, 1f, 0.04f, true)] // local x -0.04: within tolerance
        [InlineData(11f, 1f, 0.06f, false)]
        [InlineData(11f, 1f, -4.04f, true)]
        [InlineData(11f, 1f, -4.06f, false)]
        [InlineData(11f, -0.06f, -1f, false)]
        [InlineData(12f, 1f, 1f, false)] // inside only if the yaw were ignored
        public void Contains_MeasuresInTheBoxFrameWithTolerance(float x, float y, float z, bool expected) =>
            Assert.Equal(expected, Turned().Contains(Near.V(x, y, z)));

        /// <summary>
        /// Each side grows by count times step, then clamps to 1..max. For example, x goes 8 + 1 x
        /// 2 = 10, z stops at 10 when max is 10, and a max below 1 still leaves 1.
        /// </summary>
        [Theory]
        [InlineData(1, -1, 2, 2f, 64f, 10f, 2f, 12f)]
        [InlineData(0, -10, 100, 1f, 10f, 8f, 1f, 10f)]
        [InlineData(1, 1, 1, 1f, 0.5f, 1f, 1f, 1f)]
        public void Resize_ClampsEachSideToOneThroughMax(int dx, int dy, int dz, float step, float max, float ex, float ey, float ez)
        {
            var box = new DesignerBox(Vector3.zero, 0f, DesignerBox.DefaultSize);
            box.Resize(dx, dy, dz, step, max);
            Near.Equal(Near.V(ex, ey, ez), box.Size);
        }

        /// <summary>
        /// The corner is the per-axis minimum of the ghost's points, measured in the box's turned
        /// frame. With no turns and pivot (5,0,5), the points reach x 4, y 0 and z 5. With no
        /// points, the pivot itself is returned.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 4f, 0f, 5f)]
        [InlineData(0f, 90f, 5f, 0f, 3f)]
        [InlineData(90f, 90f, 5f, 0f, 6f)]
        [InlineData(90f, 0f, 4f, 0f, 9f)]
        public void CornerFor_IsTheGhostsLowestPointInTheBoxFrame(float boxYaw, float ghostYaw, float ex, float ey, float ez)
        {
            var pivot = Near.V(5f, 0f, 5f);
            var points = new[] { Vector3.zero, Near.V(2f, 1f, 4f), Near.V(-1f, 0.5f, 1f) };
            var corner = DesignerBox.CornerFor(pivot, boxYaw, GridMath.Yaw(ghostYaw), points);
            Near.Equal(Near.V(ex, ey, ez), corner);
            // A box large enough, built at that corner, must hold every ghost point.
            var box = new DesignerBox(corner, boxYaw, Near.V(8f, 8f, 8f));
            Assert.All(points, p => Assert.True(box.Contains(pivot + GridMath.Yaw(ghostYaw) * p)));
            Near.Equal(pivot, DesignerBox.CornerFor(pivot, boxYaw, GridMath.Yaw(ghostYaw), new Vector3[0]));
        }

        /// <summary>
        /// Arguments are the current selection, what the box found last time, the shared excluded
        /// set and what the box finds now. A key found last time but no longer selected counts as
        /// deselected by hand and goes into the excluded set until it is selected again. The result
        /// lists found keys in found order, once each, followed by keys picked by hand.
        /// </summary>
        [Fact]
        public void MergeSelection_KeepsOutWhatWasDeselectedUntilSelectedAgain()
        {
            var excluded = new HashSet<int>();
            var first = DesignerBox.MergeSelection(new int[0], new int[0], excluded, new[] { 1, 2, 3 });
            Assert.Equal(new[] { 1, 2, 3 }, first);
            // The builder deselects 2 and selects 9 outside the box; the box grows over 4.
            var second = DesignerBox.MergeSelection(new[] { 1, 3, 9 }, first, excluded, new[] { 4, 3, 2, 1, 4 });
            Assert.Equal(new[] { 4, 3, 1, 9 }, second);
            var third = DesignerBox.MergeSelection(second, new[] { 4, 3, 1 }, excluded, new[] { 1, 2, 3, 4 });
            Assert.Equal(new[] { 1, 3, 4, 9 }, third);
            // Selected again by hand, 2 is found by the box once more.
            var fourth = DesignerBox.MergeSelection(new[] { 1, 3, 4, 9, 2 }, new[] { 1, 3, 4 }, excluded, new[] { 1, 2, 3, 4 });
            Assert.Equal(new[] { 1, 2, 3, 4, 9 }, fourth);
            Assert.Empty(excluded);
            // The box shrinks off 3 and 4: they leave, 9 selected by hand stays.
            Assert.Equal(new[] { 2, 1, 9 }, DesignerBox.MergeSelection(fourth, new[] { 1, 2, 3, 4 }, excluded, new[] { 2, 1 }));
        }

        // Box 4 x 4 x 5 with ticks every 2 m: x and y at 0, 2, 4; z at 0, 2, 4, 5. Points given in the box frame.
        [Theory]
        [InlineData(2f, 2f, 2f, 0.5f, "")] // the middle is no face point
        [InlineData(2f, 2f, 2f, 2.01f, "0,2,2 2,0,2 2,2,0 2,4,2 4,2,2")]
        [InlineData(0f, 0f, 0f, 0.1f, "0,0,0")] // a corner on three faces, once
        [InlineData(4.3f, 0.1f, 4.8f, 0.5f, "4,0,5")] // the far edge
        [InlineData(1f, 0.2f, 1f, 1.5f, "0,0,0 0,0,2 2,0,0 2,0,2")]
        [InlineData(1f, 0.2f, 1f, 0f, "")]
        public void SnapPointsNear_FacePointsWithinRadius(float x, float y, float z, float radius, string expected)
        {
            var box = new DesignerBox(Near.V(10f, 0f, 0f), 90f, Near.V(4f, 4f, 5f));
            // Test points are given in the box frame and turned into world space with the box's
            // corner and rotation.
            var world = box.Corner + box.Rotation * Near.V(x, y, z);
            var found = box.SnapPointsNear(world, radius, 2f);
            Assert.All(found, p => Assert.True((p - world).magnitude <= radius + 1e-4f));
            // Results go back to the box frame and into sorted text, so the order SnapPointsNear
            // returns does not matter.
            Assert.Equal(expected, Near.Text(found.Select(box.ToLocal)));
        }

        /// <summary>
        /// In the first case, (1,0,0) is 1 away, while (0,0.5,0) and (0,-0.5,0) are each 0.5 away.
        /// The earlier of the tied pair wins. With (1.2,0,0), the nearest candidate is 0.2 away,
        /// within 0.5.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 0f, 2f, 0f, 0.5f, 0f)] // nearest; the first of a tie
        [InlineData(0f, 0f, 0f, 0.4f, 0f, 0f, 0f)] // none near enough: the point itself
        [InlineData(0f, 0f, 3f, 2f, 0f, 0f, 1.5f)] // 1.5 away, within 2
        [InlineData(1.2f, 0f, 0f, 0.5f, 1f, 0f, 0f)]
        public void SnapTo_NearestCandidateWithinReach(float x, float y, float z, float max, float ex, float ey, float ez)
        {
            var candidates = new[] { Near.V(1f, 0f, 0f), Near.V(0f, 0f, 1.5f), Near.V(0f, 0.5f, 0f), Near.V(0f, -0.5f, 0f) };
            Near.Equal(Near.V(ex, ey, ez), DesignerBox.SnapTo(Near.V(x, y, z), candidates, max));
        }

        /// <summary>
        /// Distances from the corner (1,0,1) are 3, 1, 1, 1 and about 1.41. The three tied at 1
        /// stay in index order. The box's yaw does not change distances.
        /// </summary>
        [Fact]
        public void OriginOrder_NearestTheCornerFirst_TiesByIndex()
        {
            var box = new DesignerBox(Near.V(1f, 0f, 1f), 30f, DesignerBox.DefaultSize);
            var centres = new[] { Near.V(4f, 0f, 1f), Near.V(2f, 0f, 1f), Near.V(1f, 0f, 2f), Near.V(1f, 1f, 1f), Vector3.zero };
            Assert.Equal(new[] { 1, 2, 3, 4, 0 }, box.OriginOrder(centres));
        }
    }

    public class BlueprintSelectionTests
    {
        /// <summary>
        /// The prefab name carries the key, so AssertPaired can check that each key still sits
        /// beside its own piece.
        /// </summary>
        private static WorldPiece Piece(int key) => new WorldPiece("p" + key, Near.V(key, 0f, 0f), Quaternion.identity, null, null);

        private static void AssertPaired(BlueprintSelection<int> selection, params int[] keys)
        {
            Assert.Equal(keys, selection.Keys);
            Assert.Equal(keys.Select(k => "p" + k), selection.Pieces.Select(p => p.Prefab));
        }

        [Fact]
        public void Toggle_AddsOrRemovesTheKeyWithItsPiece()
        {
            var selection = new BlueprintSelection<int>();
            // Toggle returns true when it adds and false when it removes. A key added again goes
            // to the end.
            Assert.True(selection.Toggle(1, Piece(1)));
            Assert.True(selection.Toggle(2, Piece(2)));
            Assert.True(selection.Toggle(3, Piece(3)));
            Assert.False(selection.Toggle(2, Piece(2)));
            AssertPaired(selection, 1, 3);
            Assert.True(selection.Toggle(2, Piece(2)));
            AssertPaired(selection, 1, 3, 2);
        }

        /// <summary>
        /// If every key in the group is selected, all of them are removed. Otherwise only the
        /// missing ones are appended, so selecting 2 first gives 2, 1, 3. Keys outside the group,
        /// like 4, are never touched.
        /// </summary>
        [Theory]
        [InlineData("", "1,2,3")]
        [InlineData("2", "2,1,3")]
        [InlineData("4", "4,1,2,3")]
        [InlineData("1,2,3", "")]
        [InlineData("3,4,1,2", "4")]
        public void ToggleGroup_SelectsAll_OffOnlyWhenAllWereSelected(string before, string after)
        {
            int[] Keys(string text) => text.Length == 0 ? new int[0] : text.Split(',').Select(int.Parse).ToArray();
            var selection = new BlueprintSelection<int>();
            foreach (int key in Keys(before)) selection.Toggle(key, Piece(key));
            selection.ToggleGroup(new[] { 1, 2, 3 }.Select(k => new KeyValuePair<int, WorldPiece>(k, Piece(k))).ToList());
            AssertPaired(selection, Keys(after));
        }

        [Fact]
        public void ToBlueprint_OnAnEmptySelectionThrows()
        {
            var selection = new BlueprintSelection<int>();
            Assert.Throws<InvalidOperationException>(() => selection.ToBlueprint("x"));
        }
    }

    public class BlueprintFileTests
    {
        [Fact]
        public void SerializeThenTryParse_GivesTheSameBlueprint_WhateverTheCulture()
        {
            var items = new List<WorldPiece>
            {
                new WorldPiece("wood_floor", Vector3.zero, Quaternion.identity, "Building", null),
                new WorldPiece("stone_wall", Near.V(1.25f, 0.1f, -3.3333333f), GridMath.Yaw(33f) * GridMath.Pitch(10f), null, "hp=5"),
            };
            // de-DE writes a comma as the decimal mark, so a format that follows the current
            // culture would not read back. The culture is restored in finally.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                string text = BlueprintFile.Serialize(new Blueprint("My Hut", items));
                Assert.True(BlueprintFile.TryParse(text, "other.blueprint", out var read, out var problem), problem);
                Assert.Equal("My Hut", read.Name);
                Assert.Equal(items.Count, read.Items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    WorldPiece a = items[i], b = read.Items[i];
                    Assert.Equal((a.Prefab, a.Category, a.Info), (b.Prefab, b.Category, b.Info));
                    // Exact equality, so -3.3333333 and the turned quaternion must survive the
                    // text form bit for bit.
                    Assert.Equal((a.Position.x, a.Position.y, a.Position.z), (b.Position.x, b.Position.y, b.Position.z));
                    Assert.Equal((a.Rotation.x, a.Rotation.y, a.Rotation.z, a.Rotation.w), (b.Rotation.x, b.Rotation.y, b.Rotation.z, b.Rotation.w));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// The .blueprint form has # headers and ten ';' fields: prefab, category, position,
        /// rotation x, y, z, w, then quoted info. Lines under #SnapPoints are not pieces. The
        /// .vbuild form splits on any run of whitespace, with prefab, rotation, then position, and
        /// takes its name from the file name.
        /// </summary>
        [Theory]
        [InlineData("#Name:Tower\r\n#Creator:me\r\n#Pieces\r\nwood_floor;Misc;1;2;3;0;0.7071068;0;0.7071068;\"lit\"\r\n#SnapPoints\r\n1;2;3\r\n",
            "t.blueprint", "Tower", 1, "Misc", "lit")]
        [InlineData("wood_floor\t0 0.7071068 0 0.7071068  1 2 3\nstone_wall 0 0 0 1 0 0 0\n", "Shed.vbuild", "Shed", 2, null, null)]
        public void TryParse_ReadsBlueprintAndVbuildLines(string text, string file, string name, int count, string category, string info)
        {
            Assert.True(BlueprintFile.TryParse(text, file, out var blueprint, out var problem), problem);
            Assert.Equal((name, count), (blueprint.Name, blueprint.Items.Count));
            var first = blueprint.Items[0];
            Assert.Equal(("wood_floor", category, info), (first.Prefab, first.Category, first.Info));
            Near.Equal(Near.V(1f, 2f, 3f), first.Position);
            Near.Equal(GridMath.Yaw(90f), first.Rotation);
        }

        [Theory]
        [InlineData("#Name:A\n#Pieces\nwood_floor;;0;0;0;0;0;0;1;\nstone_wall;;0;zz;0;0;0;0;1;\n", "a.blueprint", "line 4: 'zz' is not a number")]
        [InlineData("#Name:Broken\n#Pieces\nwood_floor;;x;0\n", "b.blueprint", "line 3: expected 10 fields, found 4")]
        [InlineData("stone_wall 0 0 0 1 0 0\n", "c.vbuild", "line 1: expected 8 fields, found 7")]
        [InlineData("wood_floor 0 0 0 1 0 0 0\n\nstone_wall 0 0 0 one 0 0 0\n", "d.vbuild", "line 3: 'one' is not a number")]
        [InlineData("#Name:Empty\n#Pieces\n", "e.blueprint", "no pieces")]
        [InlineData("#Name:E\n#SnapPoints\nwood_floor;;0;0;0;0;0;0;1;\n", "f.blueprint", "no pieces")]
        public void TryParse_ABrokenFileSaysWhatIsWrongWhere(string text, string file, string expected)
        {
            Assert.False(BlueprintFile.TryParse(text, file, out var blueprint, out var problem));
            Assert.Null(blueprint);
            Assert.Equal(expected, problem);
        }

        /// <summary>
        /// Slash, backslash, colon and % itself become % followed by two upper-case hex digits.
        /// Spaces and underscores stay as they are.
        /// </summary>
        [Theory]
        [InlineData("My Hut", "My Hut.blueprint")]
        [InlineData("a/b\\c:d", "a%2Fb%5Cc%3Ad.blueprint")]
        [InlineData("a_b%", "a_b%25.blueprint")]
        public void FileNameFor_ReplacesCharactersNoFileNameHolds(string name, string expected) =>
            Assert.Equal(expected, BlueprintFile.FileNameFor(name));
    }

    public class BlueprintTests
    {
        private static WorldPiece At(string prefab, float y) => new WorldPiece(prefab, Near.V(0f, y, 0f), Quaternion.identity, null, null);

        /// <summary>
        /// The first piece becomes position zero with its yaw removed but its pitch kept. Others
        /// are moved by -origin and turned by -yaw, so a piece 2 m along x stays 2 m away in the
        /// blueprint frame. PoseOf with the same origin and yaw must give back every world pose.
        /// </summary>
        [Theory]
        [InlineData(90f, 0f)]
        [InlineData(-135f, 0f)]
        [InlineData(30f, 20f)]
        public void FromWorld_FirstPieceIsTheOriginWithoutItsYaw_PoseOfPutsItBack(float yaw, float pitch)
        {
            var origin = Near.V(10f, 1f, 5f);
            var world = new[]
            {
                new WorldPiece("wood_floor", origin, GridMath.Yaw(yaw) * GridMath.Pitch(pitch), "Building", "a"),
                new WorldPiece("stone_wall", Near.V(12f, 1f, 5f), GridMath.Yaw(yaw + 90f), null, null),
                new WorldPiece("wood_floor", Near.V(10f, 3f, 7f), GridMath.Yaw(yaw), null, null),
            };
            var blueprint = Blueprint.FromWorld("b", world);
            Near.Equal(Vector3.zero, blueprint.Items[0].Position);
            Near.Equal(GridMath.Pitch(pitch), blueprint.Items[0].Rotation);
            Near.Equal(GridMath.Yaw(-yaw) * Near.V(2f, 0f, 0f), blueprint.Items[1].Position);
            Near.Equal(GridMath.Yaw(90f), blueprint.Items[1].Rotation);
            Assert.Equal(("wood_floor", "Building", "a"), (blueprint.Items[0].Prefab, blueprint.Items[0].Category, blueprint.Items[0].Info));
            for (int i = 0; i < world.Length; i++)
            {
                blueprint.PoseOf(i, origin, GridMath.Yaw(yaw), out var pos, out var rot);
                Near.Equal(world[i].Position, pos);
                Near.Equal(world[i].Rotation, rot);
            }
        }

        [Fact]
        public void PieceCountsAndCombineAmounts_SumPerName()
        {
            var blueprint = new Blueprint("b", new List<WorldPiece> { At("wood_floor", 0f), At("stone_wall", 0f), At("wood_floor", 0f) });
            // Counts are per prefab times the multiplier: two floors x 3 = 6. CombineAmounts sums
            // duplicates in first-seen order, so Wood 2 + 3 = 5 comes before Stone.
            Assert.Equal(new Dictionary<string, int> { ["wood_floor"] = 6, ["stone_wall"] = 3 }, blueprint.PieceCounts(3));
            var combined = Blueprint.CombineAmounts(new[]
            {
                new KeyValuePair<string, int>("Wood", 2), new KeyValuePair<string, int>("Stone", 1), new KeyValuePair<string, int>("Wood", 3)
            });
            Assert.Equal(new[] { ("Wood", 5), ("Stone", 1) }, combined.Select(p => (p.Key, p.Value)));
        }

        [Fact]
        public void PlacementOrder_LowestFirst_TiesInOrder()
        {
            // Pieces are sorted by height, and equal heights keep their list order. The heights 2,
            // 0, 1, 0, -1 give indices 4, then 1 and 3, then 2, then 0.
            var blueprint = new Blueprint("b", new[] { 2f, 0f, 1f, 0f, -1f }.Select(y => At("wood_floor", y)).ToList());
            Assert.Equal(new[] { 4, 1, 3, 2, 0 }, blueprint.PlacementOrder());
        }

        [Fact]
        public void FootprintSteps_TwoFloorsSideBySideRepeatFourMetresAlongX()
        {
            // The mesh overhangs the snap points a little; the snap points set the step.
            var floor = new PieceBounds(Near.V(-1.1f, -0.2f, -1.1f), Near.V(1.1f, 0f, 1.1f),
                new[] { Near.V(-1f, 0f, -1f), Near.V(1f, 0f, -1f), Near.V(-1f, 0f, 1f), Near.V(1f, 0f, 1f) });
            var blueprint = new Blueprint("b", new List<WorldPiece>
            {
                At("wood_floor", 0f), new WorldPiece("wood_floor", Near.V(2f, 0f, 0f), GridMath.Yaw(90f), null, null)
            });
            // Snap points run from -1 at the first floor to 3 at the second, so x repeats every 4
            // m. The mesh gives y its 0.2 m thickness, and z spans -1..1 = 2.
            var steps = blueprint.FootprintSteps(_ => floor);
            Near.Equal(Near.V(4f, 0f, 0f), steps.X);
            Near.Equal(Near.V(0f, 0.2f, 0f), steps.Y);
            Near.Equal(Near.V(0f, 0f, 2f), steps.Z);
        }
    }

    public class GridCostTests : GameTest
    {
        /// <summary>
        /// Looks up the prefab in the running scene and takes its Piece component, so the costs
        /// come from the game data.
        /// </summary>
        private static Piece PieceOf(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();

        // The player holds 100 Wood and 20 Stone; the ward costs 5 Wood and 2 Stone.
        [Theory]
        [InlineData("stone_wall", 11, "Need 22 Stone")]
        [InlineData("wood_floor", 101, "Need 101 Wood")]
        [InlineData("guard_stone", 11, "Need 22 Stone")]
        [InlineData("guard_stone", 21, "Need 105 Wood")]
        public void Shortage_NamesTheFirstShortResourceInFull_AndLeavesThePrefabsCost(string prefab, int count, string expected)
        {
            var piece = PieceOf(prefab);
            var amounts = piece.m_resources.Select(r => r.m_amount).ToArray();
            // The message gives the full amount needed, not the difference. Eleven walls at 2
            // Stone each need 22 against 20 held, and 21 wards need 105 Wood, which is reported
            // first.
            Assert.False(GridCost.CanAfford(Game.Player, piece, count));
            Assert.Equal(expected, GridCost.Shortage(Game.Player, piece, count));
            // The prefab's own resource amounts must be unchanged after the checks, which scale by
            // the count.
            Assert.Equal(amounts, piece.m_resources.Select(r => r.m_amount));
        }

        [Fact]
        public void Combined_SumsTheBlueprintsBillPerResource()
        {
            var blueprint = new Blueprint("b", new[] { "wood_floor", "stone_wall", "wood_floor", "guard_stone" }
                .Select(p => new WorldPiece(p, Vector3.zero, Quaternion.identity, null, null)).ToList());
            // Each distinct prefab is looked up once, and PieceCounts(2) doubles every count
            // before the bill is summed.
            var pieces = blueprint.Items.Select(i => i.Prefab).Distinct().ToDictionary(p => p, PieceOf);
            var bill = GridCost.Combined(Game.Player, blueprint, pieces, blueprint.PieceCounts(2));
            // Wood: 4 floors x 1 + 2 wards x 5; Stone: 2 walls x 2 + 2 wards x 2.
            Assert.Equal(new[] { ("Wood", 14), ("Stone", 8) }, bill.Select(r => (r.m_resItem.name, r.m_amount)));
        }
    }
}
