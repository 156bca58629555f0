/*
 * Checks the grid controls from the player's side: axis keys with UpArrow and DownArrow resize the
 * grid, G sets gaps, B sets stagger, R and T turn or tilt it, H holds it and L follows terrain,
 * and the K panel edits the same settings. Results are read mostly from the screen's Readout line,
 * the placement ghost's transform and the pieces built. Some tests change shared settings or
 * toggles that Game.Reset does not restore, so they put them back themselves.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SmartBuild.Tests
{
    /// <summary>The grid's keys, its preview and HUD, and the control panel, as the player drives them.</summary>
    public class GridControlTests : GameTest
    {
        /// <summary>
        /// Returns an empty string when no Readout line is printed, so the Contains checks fail on
        /// text instead of on null.
        /// </summary>
        private string Readout() => Run("screen").FirstOrDefault(line => line.StartsWith("Readout: ")) ?? "";

        [Fact]
        public void J1_SmartHammer_HasItsIcon()
        {
            var hammer = PrefabManager.Instance.GetPrefab(SmartHammer.PrefabName).GetComponent<ItemDrop>();
            // The hammer's first icon is 64 pixels wide.
            Assert.Equal(64, hammer.m_itemData.m_shared.m_icons[0].texture.width);
        }

        [Fact]
        public void J3_GridSize_AxisKeysChangeColumnsRowsAndLayersUpToMaxGridSize()
        {
            // With X and Z held together UpArrow adds a layer (Y 2) instead of a column.
            Run("hold Z", "tap UpArrow", "hold X", "tap UpArrow", "release Z", "hold LeftShift");
            // Shift steps sizes by 10, so eleven taps would take X from 1 to 111; it stops at 100,
            // and 100 × 2 × 2 = 400 pieces.
            Run(Enumerable.Repeat("tap UpArrow", 11).ToArray());
            Run("release LeftShift", "release X");
            string readout = Readout();
            Assert.Contains("X 100  Y 2  Z 2", readout);
            Assert.Contains("400 pieces", readout);
        }

        [Fact]
        public void J3_GridSize_ScrollWithXHeldWidensTheGridWithoutTurningThePiece()
        {
            // Scrolling with X held widens the grid to 2 columns instead of turning the piece, so
            // m_placeRotation stays 0.
            Run("hold X", "scroll 1", "frames 1");
            Assert.Equal(2, GridState.Cols);
            Assert.Equal(0, Game.Player.m_placeRotation);
        }

        [Fact]
        public void J4_Gap_GWithAnAxisWidensItsGapAndWarnsOnAOnePieceAxis()
        {
            Run(Grid(2, 1));
            // Two X steps, the second with Shift, add up to a 0.6 m gap along X.
            Run("hold G", "hold X", "tap UpArrow", "hold LeftShift", "tap UpArrow", "release LeftShift", "release X");
            // The grid is one piece deep on Z, so G with Z only warns and leaves that gap at 0.
            var said = Run("hold Z", "tap UpArrow", "release Z", "release G");
            Assert.Contains("> Depth is 1 piece, so there is no gap to set. Add pieces on that axis first", said);
            Assert.Contains("gap 0.6 / 0 / 0 m", Readout());
        }

        [Fact]
        public void J5_Stagger_BWithXZOrBothStaggersThatWayAndShowsIt()
        {
            Run(Grid(2, 2));
            // Each tap moves a stagger by 0.25 m: B+X gives rows along X 0.25, two taps with X and
            // Z held give columns up 0.5, and one DownArrow with only Z gives columns along Z
            // -0.25.
            Run("hold B", "hold X", "tap UpArrow", "hold Z", "tap UpArrow", "tap UpArrow", "release X", "tap DownArrow", "release Z", "release B");
            Assert.Contains("stagger: rows along X 0.25 m, columns along Z -0.25 m, columns up 0.5 m", Readout());
        }

        [Fact]
        public void J6_Rotation_RTurnsTheChosenAxisAndAxisChangesAreAnnounced()
        {
            Run(Grid(2, 2));
            // Shrinking X back to one column moves R from columns to rows on its own; T then pins
            // R to columns.
            var said = Run("hold X", "tap DownArrow", "release X", "tap T");
            Assert.Contains("> R now turns rows (Z) (was columns (X)). T picks the axis", said);
            Assert.Contains("> R turns: columns (X), whatever the grid's size", said);
            // Pinned, R+Z still turns columns, here by one 0.5° step of roll.
            Run("hold R", "hold Z", "tap UpArrow", "release Z", "release R");
            string readout = Readout();
            Assert.Contains("R: columns (X), pinned", readout);
            Assert.Contains("rotation: columns roll 0.5°", readout);
        }

        [Fact]
        public void J7_Tilt_CtrlTapSwitchesModeAndRTiltsTheGhost()
        {
            // A Ctrl tap on its own switches to whole-grid tilt.
            var said = Run("tap LeftControl", "frames 1");
            Assert.Contains(said, line => line.StartsWith("> Switched to whole-grid tilt"));
            Run("hold R", "hold X", "tap UpArrow", "release X", "release R", "frames 1");
            // One R+X step tilts the whole ghost 0.5° about X.
            Assert.Equal(Quaternion.Euler(0.5f, 0f, 0f), Game.Player.m_placementGhost.transform.rotation);
        }

        [Fact]
        public void J8_Holster_CleanRTapHolstersButRHeldToAdjustOrToTakeItOutDoesNot()
        {
            // R held while UpArrow adjusts the grid does not count as a tap, so the hammer stays
            // in hand.
            Run("hold R", "tap UpArrow", "release R", "frames 1");
            Assert.Contains(Run("screen"), line => line.StartsWith("Player: Smart Hammer"));
            Run("tap R", "frames 1");
            Assert.Contains(Run("screen"), line => line.StartsWith("Player: hands empty"));
            // Holding R for three frames with empty hands takes the hammer out, and letting go
            // does not put it away again.
            Run("hold R", "frames 3", "release R", "frames 1");
            Assert.Contains(Run("screen"), line => line.StartsWith("Player: Smart Hammer"));
            Run("tap R", "frames 1");
            Assert.Contains(Run("screen"), line => line.StartsWith("Player: hands empty"));
        }

        [Fact]
        public void J9_FollowTerrain_LTogglesItAndPlacedCellsRiseWithTheGround()
        {
            // Reset does not touch this toggle, so the test turns it off again at its end.
            Assert.Contains("> Follow terrain: on", Run("tap L"));
            Run(Grid(3, 1));
            // From aim x 20 the three cells land at x 20, 22 and 24, where the ground rises 1 m
            // per cell.
            Assert.Contains("> Placed 3 pieces", Run("aim 20 0 6", "click", "frames 2"));
            var at = Game.Built().Select(p => p.transform.position).ToList();
            Assert.Contains(new Vector3(22f, 1f, 6f), at);
            Assert.Contains(new Vector3(24f, 2f, 6f), at);
            Assert.Contains("> Follow terrain: off", Run("tap L"));
        }

        [Fact]
        public void J10_Hold_GhostStaysNudgesAndRefusesPlacingBeyondHoldReach()
        {
            Assert.Contains("> Blueprint held (H again to release)", Run("tap H"));
            // The aim moves to z 12, but the held ghost stays at 0 0 6; PageUp lifts it 0.1 m and
            // UpArrow pushes it 0.1 m along z.
            Run("aim 0 0 12", "tap PageUp", "tap UpArrow", "frames 1");
            var ghost = Game.Player.m_placementGhost.transform.position;
            Assert.True(Vector3.Distance(new Vector3(0f, 0.1f, 6.1f), ghost) < 0.001f, "ghost at " + ghost);
            // After walking to z -120 the ghost at z 6.1 is about 126 m away, past the 100 m
            // HoldReach.
            var said = Run("walk 0 0 -120", "click", "frames 1");
            Assert.Contains("> Too far from the held grid (126 m, HoldReach is 100 m)", said);
            Assert.Empty(Game.Built());
        }

        [Fact]
        public void J10_Hold_RefusesPlacingOutsideTheLoadedAreaWhateverTheReach()
        {
            // ModConfig settings stay set across tests and Reset does not restore them, so the old
            // reach is kept and put back in finally.
            float reach = ModConfig.HoldReach.Value;
            ModConfig.HoldReach.Value = 1000f;
            try
            {
                // With reach raised to 1000 m, 206 m is in reach, so only the loaded-area check
                // can stop the click.
                var said = Run("tap H", "walk 0 0 -200", "click", "frames 1");
                Assert.Contains("> The held grid is outside the loaded area (206 m away); move closer to place it", said);
                Assert.Empty(Game.Built());
            }
            finally
            {
                ModConfig.HoldReach.Value = reach;
            }
        }

        [Fact]
        public void J13_Preview_OneGhostPerExtraCellBlockedOnesHighlightedOutlineWhenBig()
        {
            // While G is held the screen shows a label reading Y.
            Assert.Contains("Label: Y", Run("hold G", "frames 1", "screen", "release G"));
            Run(Grid(1, 2));
            // Aimed at -40 0 -11, the second row's ghost at z -9 lands on something that blocks
            // it.
            Run("aim -40 0 -11", "frames 6");
            var clone = GameObject.Find("SmartBuildGhost");
            Assert.Equal(new Vector3(-40f, 0f, -9f), clone.transform.position);
            Assert.True(clone.GetComponent<Piece>().m_invalidPlacementHighlight);
            // Only the blocked extra cell is marked invalid; the main ghost is not.
            Assert.False(Game.Player.m_placementGhost.GetComponent<Piece>().m_invalidPlacementHighlight);
            Assert.Contains("2 pieces  |  1 blocked", Readout());
            // Shift steps of 10 grow Z from 2 to 22 and X from 1 to 21: 21 × 22 = 462 cells, over
            // the 400 PreviewMaxCells default, so ghost clones are dropped and blocked cells are
            // only found on placement.
            Run("hold LeftShift", "hold Z", "tap UpArrow", "tap UpArrow", "release Z", "hold X", "tap UpArrow", "tap UpArrow", "release X", "release LeftShift");
            Assert.Contains("462 pieces  |  blocked cells checked on placement", Readout());
            Assert.Null(GameObject.Find("SmartBuildGhost"));
        }

        [Fact]
        public void J14_BuildHud_ShowsTheWholeGridsCostAndABlueprintsCombinedCost()
        {
            Run(Grid(3, 2));
            // A 3 × 2 floor grid costs 1 Wood per floor, 6 in all.
            Assert.Contains("Build HUD: Wood floor | Wood 6", Run("screen"));
            Run("select SmartBuildBP_Pair", "frames 2");
            Run(Grid(2, 1));
            // The blueprint's cost is summed over its pieces and over every cell of the grid.
            Assert.Contains("Build HUD: Pair | Wood 2, Stone 4", Run("screen"));
        }

        [Fact]
        public void J15_Panel_FieldsWriteTheirSettingsAndItsButtonsWork()
        {
            // Fields can only be set while a window is shown.
            Assert.Contains("No window on screen", Run("field 1 5"));
            // An index too large for the field command makes the command itself fail.
            Assert.StartsWith("Could not run", Run("field 99999999999 5").Single());
            // Gap field 4 asks for 50 m but shows 12, the MaxGap Game's config sets.
            Run("tap K", "field 1 4", "field 4 50");
            Assert.Contains("X 4  Y 1  Z 1  |  gap 12 / 0 / 0 m", Readout());
            Assert.Contains(Run("screen"), line => line.Contains("Width (X) | field 1 [4]") && line.Contains("| field 4 [12] |"));
            // Reset puts the panel's width back to 1.
            Assert.Contains(Run("panel Reset", "screen"), line => line.Contains("Width (X) | field 1 [1]"));
            Run("panel Close");
            Assert.DoesNotContain(Run("screen"), line => line.StartsWith("Window: "));
        }

        [Fact]
        public void J15_Panel_StaysOpenWithTheMouseFreeAndClosingGivesItBack()
        {
            // K opens the panel and frees the mouse; three frames check that it stays open.
            var said = Run("tap K", "frames 3", "screen");
            Assert.Contains("Mouse: free", said);
            Assert.Contains(said, line => line.StartsWith("Window: "));
            Assert.False(GameCamera.instance.m_mouseCapture);
            // K again closes it and the game takes the mouse back.
            Assert.Contains("Mouse: held by the game", Run("tap K", "screen"));
            Assert.True(GameCamera.instance.m_mouseCapture);
        }
    }
}
