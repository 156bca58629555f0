using System.Collections.Generic;
using System.IO;
using System.Linq;
using SmartBuild.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartBuild.Tests
{
    /// <summary>
    /// The stand-in game with SmartBuild loaded once for the run, as the example starts it, with a
    /// few files on disk first: an old-section setting, another mod binding H, saved blueprints (one
    /// of them needing a piece no loaded mod has, one broken).
    /// </summary>
    public sealed class Game
    {
        private static Game _instance;
        /// <summary>
        /// One game for the whole run, shared by every test; hence parallel runs are off and each
        /// test resets it.
        /// </summary>
        public static Game Instance => _instance ??= new Game();

        public readonly List<string> Output = new List<string>();
        public readonly Host Host;
        public static readonly string Config = Path.GetFullPath(Path.Combine("BepInEx", "config"));
        public static string Blueprints => Path.Combine(Config, "SmartBuild", "blueprints");

        private Game()
        {
            // Any BepInEx folder left from an earlier run is removed first, so every run starts
            // from the same files.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Directory.CreateDirectory(Blueprints);
            File.WriteAllText(Path.Combine(Config, "com.mivoto.smartbuild.cfg"), "[Grid]\nMaxGap = 12\n");
            File.WriteAllText(Path.Combine(Config, "example.othermod.cfg"), "[Keys]\nToggle = H\n");
            File.WriteAllText(Path.Combine(Blueprints, "Pair.blueprint"),
                "#Name:Pair\n#Pieces\nwood_floor;;0;0;0;0;0;0;1;\nstone_wall;;0;0;1;0;0;0;1;\n");
            File.WriteAllText(Path.Combine(Blueprints, "Relic.blueprint"), "#Name:Relic\n#Pieces\nancient_altar;;0;0;0;0;0;0;1;\n");
            File.WriteAllText(Path.Combine(Blueprints, "Shed.vbuild"), "stone_wall 0 0 0 1 0 0 0\n");
            // A letter where a coordinate goes, and too few fields.
            File.WriteAllText(Path.Combine(Blueprints, "Broken.blueprint"), "#Name:Broken\n#Pieces\nwood_floor;;x;0\n");
            Host = new Host(Output.Add);
            Host.Start();
        }

        public Player Player => Host.Player;

        /// <summary>Runs the commands and returns what they printed.</summary>
        public List<string> Run(params string[] commands)
        {
            // Output only grows, so what follows its length at the start is exactly what these
            // commands printed.
            int from = Output.Count;
            foreach (string command in commands) Host.Run(command);
            return Output.Skip(from).ToList();
        }

        /// <summary>
        /// Only the player's own pieces: the ward built for creator 999 is never counted nor
        /// destroyed by Reset.
        /// </summary>
        public List<Piece> Built() => ZNetScene.instance.BuiltPieces().Where(p => p.m_creator == Player.GetPlayerID()).ToList();

        public int Count(string item) => Player.GetInventory().CountItems(item);

        /// <summary>Back to the start: no keys down, no grid, nothing built, the floor selected.</summary>
        public void Reset()
        {
            foreach (var control in InputState.All) control.Release();
            ZInput.m_scrollDelta = 0f;
            Host.Frame();
            // One frame applies the releases; up to 50 more let a busy job finish before state is
            // torn down.
            for (int i = 0; i < 50 && PlayerLoop.Busy; i++) Host.Frame();
            while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            Menu.Hide();
            DesignerSession.TurnOff(null);
            DesignerPrompt.Close();
            ControlPanel.Close();
            BlueprintSession.Clear();
            BlueprintPlacer.Disarm();
            GridHold.Release();
            GridState.ResetAll();
            foreach (var piece in Built()) Object.Destroy(piece.gameObject);
            var inventory = Player.GetInventory();
            // Emptied first, so the counts are exactly 100 Wood and 20 Stone whatever the last
            // test spent or refunded.
            inventory.RemoveItem("$item_wood", Count("$item_wood"));
            inventory.RemoveItem("$item_stone", Count("$item_stone"));
            inventory.AddItem("Wood", 100, 1, 0, 0L, "");
            inventory.AddItem("Stone", 20, 1, 0, 0L, "");
            Player.m_emote = null;
            Player.m_guardianPowerUses = 0;
            Player.m_placeRotation = 0;
            Player.transform.position = Vector3.zero;
            Run("equip SmartHammer", "select wood_floor", "aim 0 0 6", "frames 2");
        }
    }

    /// <summary>Each test starts from <see cref="Game.Reset"/>.</summary>
    public abstract class GameTest
    {
        protected readonly Game Game = Game.Instance;

        protected GameTest() => Game.Reset();

        protected List<string> Run(params string[] commands) => Game.Run(commands);

        /// <summary>A grid set up with the axis keys: X columns, Z rows.</summary>
        protected static string[] Grid(int columns, int rows)
        {
            var keys = new List<string> { "hold X" };
            // One tap fewer than the count, so Grid(3, 1) taps twice under X and not at all under
            // Z.
            for (int i = 1; i < columns; i++) keys.Add("tap UpArrow");
            keys.Add("release X");
            keys.Add("hold Z");
            for (int i = 1; i < rows; i++) keys.Add("tap UpArrow");
            keys.Add("release Z");
            return keys.ToArray();
        }
    }
}
