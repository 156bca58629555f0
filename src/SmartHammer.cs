/*
 * Registers a separate hammer item whose own piece table mirrors the vanilla hammer's pieces plus
 * the blueprint stubs. Init only subscribes Register to the vanilla-prefabs event. Register then
 * builds the empty table, clones the vanilla hammer to carry it, and runs the first Sync. Sync is
 * also called each frame and refills the table when the vanilla piece count or
 * BlueprintPieces.Version changes. After a refill it fires the inventory's change callback so the
 * buildable pieces refresh. Equipped recognises the tool by its drop prefab's name.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SmartBuild {
    internal static class SmartHammer {
        public const string PrefabName = "SmartHammer";
        public const string TableName = "SmartHammerPieceTable";

        internal static PieceTable Table { get; private set; }
        private static int _vanillaSyncCount = -1;
        private static int _blueprintSyncVersion = -1;

        public static void Init() {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register() {
            try {
                var tableObject = PrefabManager.Instance.CreateEmptyPrefab(TableName, false);
                Table = tableObject.AddComponent<PieceTable>();
                PieceManager.Instance.AddPieceTable(new CustomPieceTable(tableObject));
                // Resetting the cached table, count and version means the next Sync can't treat
                // the new, empty table as already in step.
                _vanillaTable = null;
                _vanillaSyncCount = -1;
                _blueprintSyncVersion = -1;

                var config = new ItemConfig {
                    Name = "Smart Hammer",
                    Description = "Carries SmartBuild's grid, blueprints and Hold. The plain hammer stays pure vanilla.",
                    Icon = LoadIcon()
                };
                config.RepairStation = CraftingStations.Workbench;
                // The recipe costs one Wood, with no extra per upgrade level.
                config.AddRequirement("Wood", 1, 0);
                // Cloned from the vanilla "Hammer" prefab, so it behaves like the plain hammer
                // apart from its piece table.
                var item = new CustomItem(PrefabName, "Hammer", config);
                // On failure Table is still set, so Sync keeps filling a table that no item
                // carries.
                if (!item.IsValid()) {
                    Plugin.Log.LogError("Could not register the Smart Hammer");
                    return;
                }
                // Points the clone's build pieces at this mod's table instead of the vanilla one.
                item.ItemDrop.m_itemData.m_shared.m_buildPieces = Table;
                ItemManager.Instance.AddItem(item);
                Sync();
            } catch (Exception ex) {
                Plugin.Log.LogError("Could not register the Smart Hammer: " + ex);
            }
        }

        // ---------- keeping the piece table in step with the vanilla hammer ----------

        private static PieceTable _vanillaTable;

        // Called every frame. The count check keeps it from rebuilding the table every time.
        internal static void Sync() {
            // Table is null until Register has run, so frames before that do nothing.
            if (Table == null) return;
            try {
                // The lookup is cached once found. While it is still null it is retried every
                // frame.
                if (_vanillaTable == null) _vanillaTable = PieceManager.Instance.GetPieceTable("Hammer");
                if (_vanillaTable == null) return;
                if (_vanillaTable.m_pieces.Count == _vanillaSyncCount && BlueprintPieces.Version == _blueprintSyncVersion) return;
                _vanillaSyncCount = _vanillaTable.m_pieces.Count;
                _blueprintSyncVersion = BlueprintPieces.Version;

                // The table is refilled in place because the item holds this same object.
                Table.m_pieces.Clear();
                foreach (var piece in _vanillaTable.m_pieces) {
                    if (piece != null) Table.m_pieces.Add(piece);
                }
                foreach (var stub in BlueprintPieces.Stubs)
                    if (!Table.m_pieces.Contains(stub)) Table.m_pieces.Add(stub);

                Plugin.Log.LogInfo("Smart Hammer table resynced: " + _vanillaSyncCount + " vanilla piece(s), "
                    + (Table.m_pieces.Count - _vanillaSyncCount) + " blueprint stub(s), blueprint version " + _blueprintSyncVersion);
                RefreshAvailability();
            } catch (Exception ex) {
                Plugin.LogOnce("smarthammer-sync", "Could not sync the Smart Hammer's piece table: " + ex);
            }
        }

        // Changing a piece table in place leaves the available pieces stale until the
        // inventory reports a change.
        private static void RefreshAvailability() {
            var player = Player.m_localPlayer;
            if (player == null) return;
            try {
                var inventory = player.GetInventory();
                // Does nothing when there is no inventory or no subscriber to its change callback.
                inventory?.m_onChanged?.Invoke();
            } catch (Exception ex) {
                Plugin.LogOnce("smarthammer-refresh", "Could not refresh the Smart Hammer's available pieces: " + ex);
            }
        }

        // ---------- icon ----------

        private static Sprite LoadIcon() {
            try {
                var asm = Assembly.GetExecutingAssembly();
                // Matched by suffix, ignoring case, because manifest resource names carry a
                // namespace prefix. When nothing matches, the item gets no icon.
                string name = System.Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("smarthammer_icon.png", StringComparison.OrdinalIgnoreCase));
                if (name == null) return null;

                byte[] bytes;
                using (var stream = asm.GetManifestResourceStream(name))
                using (var buffer = new MemoryStream()) {
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
                // A 2x2 placeholder; loading the image replaces its size with the image's own.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(texture, bytes)) return null;
                // The sprite covers the whole texture, pivots on its centre and uses 64 pixels per
                // unit.
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 64f);
            } catch (Exception ex) {
                Plugin.Log.LogError("Could not load the Smart Hammer icon: " + ex);
                return null;
            }
        }

        // Resolved by reflection because ImageConversion ships in a separate module.
        private static bool TryLoadImage(Texture2D texture, byte[] bytes) {
            var method = AccessTools.TypeByName("UnityEngine.ImageConversion")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            // If the method can't be found, this returns false and the icon is null.
            return method != null && (bool)method.Invoke(null, new object[] { texture, bytes });
        }

        // ---------- state ----------

        // True when the player is holding the Smart Hammer, by its prefab name.
        public static bool Equipped(Player player) {
            if (player == null) return false;
            var rightItem = player.RightItem;
            // An empty right hand, or an item with no drop prefab, counts as not equipped.
            if (rightItem == null || rightItem.m_dropPrefab == null) return false;
            return rightItem.m_dropPrefab.name == PrefabName;
        }
    }
}
