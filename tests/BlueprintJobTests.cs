/*
 * Drives the blueprint features through Game's command runner: picking pieces with F, saving them
 * with Ctrl+S, placing a saved blueprint as a grid, deleting blueprints and selections, and the
 * designer box. Every test starts from Game.Reset, holding 100 Wood and 20 Stone with wood_floor
 * selected and the aim at 0 0 6. Game prints messages with a leading '>' and screen reports with a
 * label such as 'Window:' or 'Popup:'. Pair and Relic are blueprint files Game writes to disk
 * before the run; the tests save the others themselves.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmartBuild.Tests
{
    public class BlueprintJobTests : GameTest
    {
        /// <summary>
        /// Reads the colour override stored on the piece's object; Color.clear means no override,
        /// which the tests treat as not highlighted.
        /// </summary>
        private static Color Glow(Piece piece) =>
            MaterialMan.instance.TryGetValue(piece.gameObject, ShaderProps._Color, out var color) ? color : Color.clear;

        /// <summary>
        /// Saved blueprints show up in the build menu as entries named "SmartBuildBP_" plus the
        /// blueprint name.
        /// </summary>
        private static bool InMenu(Player player, string name) =>
            player.m_buildPieces.m_pieces.Any(p => p.name == "SmartBuildBP_" + name);

        [Fact]
        public void J16_SelectPieces_AddsWithAMessageHighlightsAndRefusesWards()
        {
            // Floors sit 2 m apart from the aim at x 0, so the two aims below at x 0 and x 2 land
            // on them; y -0.1 points just under the floor surface.
            Run(Grid(2, 1));
            Run("click", "frames 2");
            // The third aim, at x -40, is on a ward, as the refusal message shows, so the
            // selection stays at two.
            var said = Run("aim 0 -0.1 6", "tap F", "aim 2 -0.1 6", "tap F", "aim -40 0.5 0", "tap F", "frames 1");
            Assert.Contains("> Added Wood floor (1 selected)", said);
            Assert.Contains("> Added Wood floor (2 selected)", said);
            Assert.Contains("> Wards can't go in a blueprint", said);
            // Sorting by x puts the floor selected first ahead of the one selected last, and the
            // two carry different highlight colours.
            var floors = Game.Built().OrderBy(p => p.transform.position.x).ToList();
            Assert.Equal(new Color(1f, 0.85f, 0.2f), Glow(floors[0]));
            Assert.Equal(new Color(0.25f, 0.9f, 1f), Glow(floors[1]));
        }

        [Fact]
        public void J11_PlaceGrid_StampsOneGroupSoShiftFSelectsAllThree()
        {
            Run(Grid(3, 1));
            Run("click", "frames 2");
            // Shift+F on one piece of a grid selects every piece that grid placed, not just the
            // one under the aim.
            var said = Run("aim 2 -0.1 6", "hold LeftShift", "tap F", "release LeftShift", "frames 1");
            Assert.Contains("> 3 pieces in the group, 3 selected", said);
            Assert.All(Game.Built(), piece => Assert.NotEqual(Color.clear, Glow(piece)));
        }

        [Fact]
        public void J11_PlaceGrid_SecondClickWhilePlacingSaysStillPlacing()
        {
            // Over 200 cells, so checking them alone takes two frames (GridPlacer.ValidatePerFrame).
            Run(Grid(15, 14));
            // 15 × 14 = 210 floors at 1 Wood each need 210 Wood against the 100 held, so the first
            // click ends in the shortage message and the second arrives while it is still
            // checking.
            var said = Run("click", "click", "frames 2");
            Assert.Equal(new[] { "> Still placing the previous grid", "> Need 210 Wood" }, said);
            Assert.Empty(Game.Built());
        }

        [Fact]
        public void J12_UndoLast_PanelButtonRemovesTheLastGridAndRefundsIt()
        {
            Run(Grid(3, 1));
            // Moving the aim to z 12 keeps the second grid from landing on the first.
            Run("click", "frames 2", "aim 0 0 12");
            Run(Grid(2, 1));
            Run("click", "frames 2");
            // K opens the control panel, whose 'Undo last' button is pressed here.
            var said = Run("tap K", "panel Undo last");
            Assert.Contains("> Undid 2 pieces", said);
            Assert.Equal(3, Game.Built().Count);
            // Five floors cost 5 Wood and undoing the last two gives 2 back: 100 − 5 + 2 = 97.
            Assert.Equal(97, Game.Count("$item_wood"));
        }

        [Fact]
        public void J17_SaveBlueprint_WritesFileAndAddsEntry()
        {
            Run(Grid(2, 1));
            Run("click", "frames 2", "aim 0 -0.1 6", "tap F", "aim 2 -0.1 6", "tap F");
            var said = Run("hold LeftControl", "tap S", "release LeftControl", "screen", "type Porch", "frames 1");
            Assert.Contains("Text prompt: Name this blueprint", said);
            Assert.Contains("> Saved blueprint 'Porch' (2 pieces)", said);
            // Game.Blueprints is the folder Game creates before loading, so the file name follows
            // the blueprint name here.
            Assert.Contains("wood_floor", File.ReadAllText(Path.Combine(Game.Blueprints, "Porch.blueprint")));
            Assert.True(InMenu(Game.Player, "Porch"));
            // Names apart only in punctuation keep a file and an entry each.
            foreach (var name in new[] { "Porch_2", "Porch/2" })
                Run("aim 0 -0.1 6", "tap F", "hold LeftControl", "tap S", "release LeftControl", "type " + name, "frames 1");
            // Every file is read and matched on its #Name header rather than on a file name, since
            // "Porch/2" cannot appear in a path unchanged.
            var saved = Directory.GetFiles(Game.Blueprints).Select(File.ReadAllText).ToList();
            Assert.Contains(saved, text => text.StartsWith("#Name:Porch_2\n"));
            Assert.Contains(saved, text => text.StartsWith("#Name:Porch/2\n"));
            Assert.Contains(Game.Player.m_buildPieces.m_pieces, piece => piece.GetComponent<Piece>().m_name == "Porch_2");
        }

        [Fact]
        public void J17_SaveBlueprint_RefusesAnEmptySelectionAndABlankName()
        {
            // With nothing selected yet, Ctrl+S refuses before any name is asked for, so no
            // blueprint called Nothing is made.
            var said = Run("hold LeftControl", "tap S", "release LeftControl", "type Nothing");
            Assert.Contains("> Select at least one piece first (aim at it and press F)", said);
            Run("click", "frames 1", "aim 0 -0.1 6", "tap F");
            // A name of only spaces counts as blank.
            said = Run("hold LeftControl", "tap S", "release LeftControl", "type   ");
            Assert.Contains("> Give the blueprint a name first", said);
            Assert.False(InMenu(Game.Player, "Nothing"));
        }

        [Fact]
        public void J19_PlaceBlueprint_RepeatsItWithTheGridAndTakesTheCost()
        {
            // Pair's file holds a wood_floor and a stone_wall, so a 2 × 1 grid of it builds four
            // pieces.
            Run("select Pair", "aim 0 0 6");
            Run(Grid(2, 1));
            var said = Run("click", "frames 3");
            Assert.Contains(said, line => line.StartsWith("> Placed 2x 'Pair' (4 pieces)"));
            var built = Game.Built().Select(p => Utils.GetPrefabName(p.gameObject)).ToList();
            Assert.Equal(2, built.Count(name => name == "wood_floor"));
            Assert.Equal(2, built.Count(name => name == "stone_wall"));
            // The HUD test prices a 2 × 1 Pair grid at 2 Wood and 4 Stone: 100 − 2 = 98 and 20 − 4
            // = 16.
            Assert.Equal(98, Game.Count("$item_wood"));
            Assert.Equal(16, Game.Count("$item_stone"));
        }

        [Fact]
        public void J19_PlaceBlueprint_ReportsAMissingPieceOnceAndBuildsNothing()
        {
            // Relic needs ancient_altar, a piece no loaded mod provides; three frames pass to show
            // the report is not repeated each frame.
            var said = Run("select Relic", "aim 0 0 6", "frames 3");
            Assert.Single(said, line => line.StartsWith("> Missing piece: ancient_altar"));
            said = Run("click", "frames 2");
            Run(Grid(2, 1));
            said.AddRange(Run("click", "frames 2"));
            // The two clicks together give exactly two reports, and nothing is built or charged,
            // so both counts stay at Reset's 100 and 20.
            Assert.Equal(2, said.Count(line => line.StartsWith("> Missing piece: ancient_altar")));
            Assert.Empty(Game.Built());
            Assert.Equal(100, Game.Count("$item_wood"));
            Assert.Equal(20, Game.Count("$item_stone"));
        }

        [Fact]
        public void J20_DeleteBlueprint_RemovesFileAndEntry()
        {
            // One floor is placed, selected and saved as Doomed, giving the file checked next.
            Run("click", "frames 1", "aim 0 -0.1 6", "tap F", "hold LeftControl", "tap S", "release LeftControl", "type Doomed");
            Assert.True(File.Exists(Path.Combine(Game.Blueprints, "Doomed.blueprint")));
            // The aim moves to z 12, away from the saved floor, before Delete, so the key acts on
            // the selected blueprint rather than on a piece.
            var said = Run("select Doomed", "aim 0 0 12", "tap Delete", "frames 1");
            Assert.Contains("> Deleted blueprint 'Doomed'", said);
            Assert.False(File.Exists(Path.Combine(Game.Blueprints, "Doomed.blueprint")));
            Assert.False(InMenu(Game.Player, "Doomed"));
        }

        [Fact]
        public void J21_DeleteSelection_AsksThenRemovesEverySelectedPiece()
        {
            Run(Grid(3, 1));
            Run("click", "frames 2", "aim 0 -0.1 6", "tap F", "aim 2 -0.1 6", "tap F", "aim 4 -0.1 6", "tap F");
            // A middle click on a selected piece only opens the confirmation popup; the count
            // check below shows nothing is removed yet.
            var said = Run("aim 2 -0.1 6", "middle", "screen");
            Assert.Contains("Popup: Delete pieces: You are about to delete 3 pieces", said);
            Assert.Equal(3, Game.Built().Count);
            // Answering yes removes all three pieces, and two frames let the removal finish.
            said = Run("yes", "frames 2");
            Assert.Contains("> Deleted 3 pieces", said);
            Assert.Empty(Game.Built());
        }

        [Fact]
        public void J22_DesignerBox_SetsDownOffersThePromptAndSavesWhatIsInside()
        {
            // Six floors plus two stone walls placed at z 10 are the 8 pieces the box later holds.
            Run(Grid(3, 2));
            Run("click", "frames 2", "select stone_wall", "aim 0 0 10");
            Run(Grid(2, 1));
            // The box's first corner is aimed at x -1 z 5, just outside the corner floor.
            Run("click", "frames 2", "aim -1 0 5");
            Assert.Contains(Run("tap J"), line => line.StartsWith("> Designer box: aim where its corner goes"));
            // Two more J taps finish the box; three frames let it count the pieces inside.
            var said = Run("tap J", "tap J", "frames 3", "screen");
            Assert.Contains(said, line => line.StartsWith("> Designer box set down: 8 pieces inside"));
            Assert.Contains("Window: Save... | Discard | Turn off | Resize | Cancel", said);
            Assert.Contains("Mouse: free", said);
            Assert.False(GameCamera.instance.m_mouseCapture);
            // Cancel closes the window and gives the mouse back to the game.
            Assert.Contains("Mouse: held by the game", Run("panel Cancel", "screen"));
            Assert.True(GameCamera.instance.m_mouseCapture);
            // After Cancel the box is still set down, so J brings its window back.
            said = Run("tap J", "screen");
            Assert.Contains("Window: Save... | Discard | Turn off | Resize | Cancel", said);
            // Escape closes the box window without opening the game menu.
            said = Run("tap Escape", "screen");
            Assert.Contains(said, line => line.StartsWith("Player:") && line.EndsWith("menu closed"));
            Assert.DoesNotContain(said, line => line.StartsWith("Window:"));
            said = Run("tap J", "panel Save...", "type Boxed");
            Assert.Contains("> Saved blueprint 'Boxed' (8 pieces)", said);
            // Shrunk over four floors, the box lets go of the pieces it no longer covers.
            Run("frames 30", "tap J", "panel Resize", "hold LeftShift", "hold X", "tap DownArrow", "release X",
                "hold Z", "tap DownArrow", "release Z", "release LeftShift", "tap J", "frames 30");
            // After 30 frames and the shrink, four pieces keep their highlight and the rest lose
            // it.
            Assert.Equal(4, Game.Built().Count(piece => !Glow(piece).Equals(Color.clear)));
            Assert.Contains("> Saved blueprint 'Corner' (4 pieces)", Run("tap J", "panel Save...", "type Corner"));
        }

        [Fact]
        public void J24_BlockedVanillaActions_SitGuardianPowerAndHolsterAreRefused()
        {
            // Holding X, F and R together must not make the player sit, use the Guardian Power or
            // holster the hammer.
            var said = Run("hold X", "hold F", "hold R", "screen");
            Assert.Contains("Player: Smart Hammer, emote none, Guardian Power used 0 times, menu closed", said);
            // Let go after turning the piece, so the release is no clean R tap that holsters (J8) and
            // the next test starts with the hammer in hand: Game.Reset releases keys without a frame.
            Run("release X", "release F", "tap UpArrow", "release R", "frames 1");
        }
    }
}
