// Stand-in for Jotunn, the Valheim modding library (Jotunn, .Managers, .Entities, .Configs, .Utils):
// prefab and piece-table registration, custom items cloned from vanilla ones, and GUI widgets built
// as plain GameObjects. The host raises its two "available" events.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so nothing compares mods or versions between peers; Jotunn
        /// keeps them for its compatibility check when a client connects.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string RepairStation;
        public readonly List<(string item, int amount, int perLevel)> Requirements = new List<(string, int, int)>();
        public void AddRequirement(string item, int amount, int amountPerLevel) => Requirements.Add((item, amount, amountPerLevel));
    }
}

namespace Jotunn.Entities
{
    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }
        public CustomPieceTable(GameObject prefab)
        {
            PieceTablePrefab = prefab;
            PieceTable = prefab.GetComponent<PieceTable>();
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        // A copy of the vanilla item under the new name, with the config's texts and icon.
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            var source = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (source == null) return;
            ItemPrefab = Managers.PrefabManager.Instance.Adopt(UnityEngine.Object.Instantiate(source), name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            // config.Requirements and config.RepairStation are never read, so the copy gets no
            // crafting recipe; Jotunn's CustomItem builds one from them.
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name;
            shared.m_description = config.Description;
            if (config.Icon != null) shared.m_icons = new[] { config.Icon };
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly GameObject _container;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        private PrefabManager()
        {
            _container = new GameObject("JotunnPrefabs");
            _container.SetActive(false);
        }

        /// <summary>The stand-in's own: the host says the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal GameObject Adopt(GameObject prefab, string name)
        {
            prefab.name = name;
            prefab.transform.SetParent(_container.transform, false);
            _prefabs[name] = prefab;
            return prefab;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = Adopt(new GameObject(name), name);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject GetPrefab(string name) =>
            _prefabs.TryGetValue(name, out var prefab) && prefab != null ? prefab : ZNetScene.instance?.GetPrefab(name);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly Dictionary<string, PieceTable> _tables = new Dictionary<string, PieceTable>();

        public void AddPieceTable(CustomPieceTable table) => _tables[table.PieceTablePrefab.name] = table.PieceTable;

        // A custom table by its name, or a vanilla item's table by the item's name.
        public PieceTable GetPieceTable(string name)
        {
            if (_tables.TryGetValue(name, out var table)) return table;
            return PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        }

        /// <summary>
        /// category is ignored here; Jotunn uses it to put the piece under that build-menu
        /// category.
        /// </summary>
        public bool RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category)
        {
            var table = GetPieceTable(pieceTable);
            if (table == null) return false;
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // Registers the item's prefab with the game, so it can be spawned by name.
        public bool AddItem(CustomItem item)
        {
            // Always true, with no IsValid or duplicate check, and the prefab goes into ZNetScene
            // at once but never into ObjectDB; Jotunn's AddItem returns false on such failures and
            // registers items in both once they load.
            ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static event Action OnCustomGUIAvailable;

        public Font AveriaSerif { get; } = new Font();
        public Font AveriaSerifBold { get; } = new Font();
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);

        /// <summary>The stand-in's own: the host makes the GUI layer and says it is there.</summary>
        public static void RaiseCustomGUIAvailable()
        {
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            OnCustomGUIAvailable?.Invoke();
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            var label = go.AddComponent<Text>();
            label.text = text;
            ApplyTextStyle(label, font, color, fontSize, outline);
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.zero, Vector2.zero, AveriaSerifBold, 14, Color.white, true, Color.black, width, height, false).name = "Text";
            return go;
        }

        /// <summary>
        /// contentType, placeholderText and fontSize are ignored and no text or placeholder
        /// children are made, unlike Jotunn's input field.
        /// </summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = Element("InputField", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<InputField>();
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = Element("Toggle", parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height);
            go.AddComponent<Toggle>();
            Element("Label", go.transform, Vector2.zero, Vector2.zero, Vector2.zero, width, height).AddComponent<Text>();
            return go;
        }

        /// <summary>
        /// outline is ignored and no Outline component is added, unlike Jotunn.
        /// </summary>
        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize, bool outline = true)
        {
            text.font = font;
            text.color = color;
            text.fontSize = fontSize;
        }
    }
}
