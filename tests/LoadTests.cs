/*
 * Checks what loading SmartBuild leaves behind, using the config and blueprint files Game writes
 * before starting: the settings written to the config file, the smart hammer and its patches, the
 * smart hammer's build menu, a clash with another mod's H key, an old setting moved to its new
 * section, and saved blueprints turned into menu entries.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Xunit;

namespace SmartBuild.Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void J1_Load_WritesConfigRegistersHammerAndAppliesPatches()
        {
            string config = File.ReadAllText(Path.Combine(Game.Config, "com.mivoto.smartbuild.cfg"));
            Assert.Contains("AxisX = X", config);
            Assert.Contains("KeyDesigner = J", config);
            Assert.Contains("PreviewMaxCells = 400", config);
            Assert.NotNull(PrefabManager.Instance.GetPrefab(SmartHammer.PrefabName));
            // The load messages are read from Game.Output, which holds everything printed since
            // the run started.
            Assert.Contains(Game.Output, line => line.Contains("Applied 12 patches"));
            Assert.Contains(Game.Output, line => line.EndsWith("SmartBuild 1.21.0 loaded"));
        }

        [Fact]
        public void J2_PieceTable_HoldsVanillaPiecesPlusBlueprintsAndLeavesHammerVanilla()
        {
            var vanilla = PieceManager.Instance.GetPieceTable("Hammer").m_pieces;
            var smart = Game.Player.m_buildPieces.m_pieces;
            // The plain Hammer keeps its five pieces, and the smart hammer's menu adds exactly one
            // entry per blueprint in the library.
            Assert.Equal(5, vanilla.Count);
            Assert.All(vanilla, piece => Assert.Contains(piece, smart));
            Assert.Equal(BlueprintLibrary.All.Count, smart.Count - vanilla.Count);
            Assert.DoesNotContain(vanilla, piece => piece.name.StartsWith("SmartBuildBP_"));
            Assert.Contains("No piece 'Pair' in the build menu", Run("equip Hammer", "select Pair"));
            Run("select wood_floor", "aim 0 0 6");
            // With the plain Hammer the 3 × 1 grid keys change nothing, so the click builds a
            // single floor.
            Run(Grid(3, 1));
            Run("click", "frames 2");
            Assert.Single(Game.Built());
        }

        [Fact]
        public void J23_KeyClash_NamesThePluginItsSettingAndOurKey()
        {
            // Game wrote example.othermod.cfg binding Toggle to H before the mod loaded.
            Assert.Contains(Game.Output, line => line.Contains("Key clash: OtherMod binds 'Toggle' to H")
                && line.Contains("SmartBuild's Hold key"));
        }

        [Fact]
        public void J25_OldSetting_MovesToTheNewSectionAndTheOldSectionIsDropped()
        {
            string config = File.ReadAllText(Path.Combine(Game.Config, "com.mivoto.smartbuild.cfg"));
            // The MaxGap = 12 written under the old [Grid] section is read and saved under its new
            // section.
            Assert.Equal(12f, ModConfig.MaxGap.Value);
            Assert.Contains("MaxGap = 12", config);
            Assert.DoesNotContain("[Grid]", config);
        }

        [Fact]
        public void J18_SavedBlueprints_BecomeEntriesAndABrokenFileIsReported()
        {
            var names = Game.Player.m_buildPieces.m_pieces.Select(p => p.name).ToList();
            Assert.Contains("SmartBuildBP_Pair", names);
            Assert.Contains("SmartBuildBP_Shed", names);
            Assert.Contains(Game.Output, line => line.Contains("Broken.blueprint: line 3"));
        }
    }
}
