// Stand-in for Valheim's own types (global namespace, as the game declares them): the player and
// its building, pieces, inventory, wards, the network scene, the HUD and popups. Plain vanilla
// behaviour where SmartBuild patches or relies on it; no rendering, networking or combat.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum GlobalKeys { NoBuildCost, NoCraftCost }

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

public static class ZInput
{
    /// <summary>The stand-in's own: the scroll the host gives for this frame.</summary>
    public static float m_scrollDelta;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => m_scrollDelta;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    /// <summary>
    /// Only a text that equals a whole key is replaced here. The game's own Localize also replaces
    /// tokens found inside a longer text.
    /// </summary>
    public string Localize(string text) => text != null && m_words.TryGetValue(text, out var word) ? word : text;
}

public class MaterialMan
{
    public static MaterialMan instance { get; } = new MaterialMan();
    private readonly Dictionary<(GameObject, int), Color> m_values = new Dictionary<(GameObject, int), Color>();

    public void SetValue(GameObject go, int nameId, Color value, bool once) => m_values[(go, nameId)] = value;
    public void ResetValue(GameObject go, int nameId) => m_values.Remove((go, nameId));

    /// <summary>The stand-in's own: the colour an object was given, for the host to show.</summary>
    public bool TryGetValue(GameObject go, int nameId, out Color value) => m_values.TryGetValue((go, nameId), out value);
}

public class HitData
{
    public float m_damage;
    public HitData(float damage) => m_damage = damage;
}

public interface IRemoved
{
    void OnRemoved();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public void Set(int hash, long value) => m_longs[hash] = value;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        ZNetScene.instance.m_instances.Add(this);
    }

    private void OnDestroy() => ZNetScene.instance?.m_instances.Remove(this);
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() { }
}

public class ZNetScene : MonoBehaviour
{
    public const float ActiveArea = 160f;
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly List<ZNetView> m_instances = new List<ZNetView>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

    public bool OutsideActiveArea(Vector3 point)
    {
        var player = Player.m_localPlayer;
        if (player == null) return true;
        Vector3 offset = point - player.transform.position;
        return new Vector2(offset.x, offset.z).magnitude > ActiveArea;
    }

    /// <summary>The stand-in's own: the pieces built in the world.</summary>
    public List<Piece> BuiltPieces() => m_instances.Select(v => v.GetComponent<Piece>()).Where(p => p != null).ToList();
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Func<Vector3, float> m_groundHeight = point => 0f;
    public Func<Vector3, Heightmap.Biome> m_biome = point => Heightmap.Biome.Meadows;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = m_groundHeight(point);
        return true;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16 }

    public static Biome FindBiome(Vector3 point) => ZoneSystem.instance != null ? ZoneSystem.instance.m_biome(point) : Biome.Meadows;
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> m_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 10f;

    private void Awake() => m_allLocations.Add(this);
    private void OnDestroy() => m_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) => m_allLocations.Any(l => l.m_noBuild
        && new Vector2(point.x - l.transform.position.x, point.z - l.transform.position.z).magnitude < l.m_exteriorRadius);
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;

    private void Awake()
    {
        if (GetComponent<ZNetView>()?.IsValid() == true) m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    // No access inside a ward that someone else built.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(area => Vector3.Distance(area.transform.position, point) < area.m_radius + radius
            && area.GetComponent<Piece>().m_creator != Player.m_localPlayer?.GetPlayerID());
}

public class TeleportWorld : MonoBehaviour { }
public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// blockDrop is ignored and nothing is dropped; the piece is only destroyed. In the game,
    /// removing a piece can drop its resources.
    /// </summary>
    public void Remove(bool blockDrop = false) => ZNetScene.instance.Destroy(gameObject);
}

public class TerrainModifier : MonoBehaviour { }
public static class TerrainOp { public static bool m_forceDisableTerrainOps; }
public class GuidePoint : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class WispSpawner : MonoBehaviour { }
public class Demister : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public class Windmill : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public void MakePiece(bool destroyOnRemove = false) { }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public Sprite[] m_icons = Array.Empty<Sprite>();
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
    }
}

public class Inventory
{
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Spawns an item by its prefab name, stacking it onto one of the same name.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isDrop = false)
    {
        // The whole amount goes onto the first item of the same name whose max stack exceeds 1,
        // with no cap at m_maxStackSize and no grid or size limit. Quality, variant and crafter
        // are ignored. The game's inventory keeps items in slots and splits stacks at the maximum.
        var prefab = ZNetScene.instance.GetPrefab(name);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = m_inventory.FirstOrDefault(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name && i.m_shared.m_maxStackSize > 1);
        if (item != null) item.m_stack += stack;
        else
        {
            item = drop.m_itemData.Clone();
            item.m_stack = stack;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
        return item;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private GameObject m_selected;

    public GameObject GetSelectedPrefab() => m_selected != null && m_pieces.Contains(m_selected) ? m_selected : null;
    public Piece GetSelectedPiece() => GetSelectedPrefab()?.GetComponent<Piece>();

    public bool SetSelected(GameObject prefab)
    {
        if (!m_pieces.Contains(prefab)) return false;
        m_selected = prefab;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static readonly int s_creatorHash = "creator".GetStableHashCode();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_noClipping;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public Heightmap.Biome m_onlyInBiome;
    public long m_creator;
    public bool m_invalidPlacementHighlight;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private void Awake()
    {
        if (GetComponent<ZNetView>()?.IsValid() == true) s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
    public bool CanBeRemoved() => m_canBeRemoved;
    /// <summary>
    /// Nothing is spawned here, where the game drops the piece's recoverable resources.
    /// </summary>
    public void DropResources(HitData hitData = null) { }
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        GetComponent<ZNetView>()?.GetZDO()?.Set(s_creatorHash, uid);
    }

    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.tag == "snappoint" && child.gameObject.activeSelf) points.Add(child);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
        {
            var own = new List<Transform>();
            piece.GetSnapPoints(own);
            own.RemoveAll(t => Vector3.Distance(t.position, point) > radius);
            if (own.Count == 0) continue;
            points.AddRange(own);
            pieces.Add(piece);
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// The amount, icon and localize flag are ignored. The type reaches ShowMessage only to be
    /// dropped there, so every message is raised on Shown as plain text.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true) =>
        MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>
    /// IsDead is always false, and Damage destroys the character at once whatever the damage, where
    /// the game takes the damage from its health.
    /// </summary>
    public bool IsDead() => false;
    public void Damage(HitData hit) => ZNetScene.instance.Destroy(gameObject);
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_hiddenRightItem;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;

    public virtual bool EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_hiddenRightItem = null;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null) return false;
        var item = m_rightItem;
        EquipItem(null);
        m_hiddenRightItem = item;
        return true;
    }

    public void ShowHandItems() => EquipItem(m_hiddenRightItem);
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public Transform m_eye;
    public float m_scrollAmountThreshold = 0.1f;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "piece_nonsolid");
    public int m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid");
    public bool m_noPlacementCost;
    /// <summary>The stand-in's own: where the player looks, the point the ghost goes to.</summary>
    public Vector3 m_lookPoint;
    /// <summary>The stand-in's own: the last emote and Guardian Power the game let through.</summary>
    public string m_emote;
    public int m_guardianPowerUses;
    private PlacementStatus m_placementStatus;
    private readonly long m_playerID = 1L;

    private void Awake()
    {
        m_localPlayer = this;
        m_eye = new GameObject("Eye").transform;
        m_eye.SetParent(transform, false);
        m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
    }

    public long GetPlayerID() => m_playerID;

    public override bool EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item?.m_shared.m_buildPieces;
        if (m_buildPieces == null && m_placementGhost != null)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        return true;
    }

    // The vanilla controls SmartBuild shares: the wheel turns the piece, the mouse builds and
    // removes, X sits, F uses the Guardian Power, R puts the hands away, Escape opens the menu.
    private void Update()
    {
        if (this != m_localPlayer) return;
        Keyboard keyboard = Keyboard.current;
        UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
        float scroll = ZInput.GetMouseScrollWheel();
        if (InPlaceMode())
        {
            m_placeRotation += Math.Sign(scroll);
            UpdatePlacementGhost(false);
            Piece selected = GetSelectedPiece();
            if (mouse.leftButton.wasPressedThisFrame && selected != null)
            {
                if (selected.m_repairPiece) Repair(m_rightItem, selected);
                else TryPlacePiece(selected);
            }
            if (mouse.middleButton.wasPressedThisFrame) RemovePiece();
        }
        if (keyboard[Key.X].wasPressedThisFrame) StartEmote("sit");
        if (keyboard[Key.F].wasPressedThisFrame) StartGuardianPower();
        if (keyboard[Key.R].wasPressedThisFrame)
        {
            if (m_rightItem == null && m_hiddenRightItem != null) ShowHandItems();
            else HideHandItems();
        }
        if (keyboard[Key.Escape].wasPressedThisFrame)
        {
            if (Menu.IsVisible()) Menu.Hide();
            else Menu.Show();
        }
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();

    public bool SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || !m_buildPieces.SetSelected(piece.gameObject)) return false;
        SetupPlacementGhost();
        return true;
    }

    public PieceTable GetBuildTool() => m_buildPieces;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsPieceAvailable(Piece piece) => m_buildPieces != null && m_buildPieces.m_pieces.Contains(piece.gameObject);
    /// <summary>
    /// Removal is always allowed here, where the game can refuse it, for one when a needed crafting
    /// station is not near.
    /// </summary>
    public bool CheckCanRemovePiece(Piece piece) => true;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    // The ghost of the selected piece, set up at once when the selection changes.
    private void SetupPlacementGhost()
    {
        GameObject selected = m_buildPieces?.GetSelectedPrefab();
        if (selected != null && selected.GetComponent<Piece>().m_repairPiece) selected = null; // the repair tool has no ghost
        if (m_placementGhost != null && (selected == null || m_placementGhost.name != selected.name))
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (selected == null) return;
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = UnityEngine.Object.Instantiate(selected); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = selected.name;
            foreach (var collider in m_placementGhost.GetComponentsInChildren<Collider>())
                if ((m_placeRayMask & 1 << collider.gameObject.layer) == 0) collider.enabled = false;
            foreach (var t in m_placementGhost.GetComponentsInChildren<Transform>()) t.gameObject.layer = LayerMask.NameToLayer("ghost");
        }
    }

    // The ghost of the selected piece at the point looked at, snapped to a snap point nearby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        SetupPlacementGhost();
        if (m_placementGhost == null) return;
        Vector3 point = m_lookPoint;
        var snaps = new List<Transform>();
        Piece.GetSnapPoints(point, 0.5f, snaps, new List<Piece>());
        if (snaps.Count > 0) point = snaps.OrderBy(s => Vector3.Distance(s.position, m_lookPoint)).First().position;
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f));
        m_placementStatus = !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone
            : Location.IsInsideNoBuildLocation(point) ? PlacementStatus.NoBuildZone : PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        if (!NoCostCheat() && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, NoCostCheat());
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        GameObject built = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        built.GetComponent<Piece>().SetCreator(m_playerID);
    }

    // Nothing in this stand-in world wears down, so there is never anything to repair.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece) { }

    // The piece looked at is taken down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        // No access check is made and no resources come back here, where the game checks whether
        // the piece may be removed and drops its resources.
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, m_removeRayMask)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved) return false;
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        m_guardianPowerUses++;
        return true;
    }

    /// <summary>
    /// The mode is ignored and only item counts are compared, so CanBuild, IsKnown and
    /// CanAlmostBuild give the same answer. For example, needing 2 of an item with 3 held passes.
    /// The game also checks crafting stations and what the player knows.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) => piece.m_resources.All(r =>
        r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount * multiplier);
    }

    // A solid collider, other than the ghost's own, inside the ghost's colliders by more than the margin.
    public bool TestGhostClipping(GameObject ghost, float maxPenetration)
    {
        int solid = LayerMask.GetMask("Default", "static_solid", "piece");
        var own = ghost.GetComponentsInChildren<Collider>();
        foreach (var collider in own.Where(c => c.enabled && !c.isTrigger))
        {
            Bounds bounds = collider.bounds;
            bounds.extents = Vector3.Max(bounds.extents - Vector3.one * maxPenetration, Vector3.one * 0.01f);
            foreach (var go in GameObject.All.Where(g => g.activeInHierarchy && (solid & 1 << g.layer) != 0))
                if (go.GetComponents<Collider>().Any(other => other.enabled && !other.isTrigger && !own.Contains(other) && other.bounds.Intersects(bounds)))
                    return true;
        }
        return false;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public bool m_mouseCapture = true;

    private void Awake() => instance = this;

    // The game holds the mouse (locked and hidden) while it captures it; else it is free.
    public void UpdateMouseCapture()
    {
        Cursor.lockState = m_mouseCapture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !m_mouseCapture;
    }

    // The wheel zooms the camera; the mouse capture is applied every frame.
    private void Update()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, 8f);
        UpdateMouseCapture();
    }
}

public static class Menu
{
    private static bool m_visible;
    public static bool IsVisible() => m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Show() => m_visible = true;

    public static void Hide() => m_visible = false;
}

public static class Console
{
    /// <summary>
    /// The console is never open here, so the game's checks for an open console never block
    /// anything.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>
    /// Chat never has focus here.
    /// </summary>
    public bool HasFocus() => false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    /// <summary>The stand-in's own: every message shown, for the host to print or keep.</summary>
    public static event Action<string> Shown;

    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => Shown?.Invoke(text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    public string m_topic;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    /// <summary>
    /// charLimit is ignored here. The text reaches the sign only when Submit is called.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
    }

    /// <summary>The stand-in's own: the player types into the field and presses Enter.</summary>
    public void Submit(string text)
    {
        var sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text);
    }
}

public delegate void PopupButtonCallback();

public class PopupBase { }

public class YesNoPopup : PopupBase
{
    public readonly string m_header, m_text;
    public readonly PopupButtonCallback m_yes, m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool allowEscape = true)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    private readonly Stack<PopupBase> m_popupStack = new Stack<PopupBase>();
    public Text buttonRightText;
    public Text buttonLeftText;

    private void Awake()
    {
        instance = this;
        buttonRightText = gameObject.AddComponent<Text>();
        buttonLeftText = gameObject.AddComponent<Text>();
    }

    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => instance != null && instance.m_popupStack.Count > 0;
    public static void Push(PopupBase popup) => instance.m_popupStack.Push(popup);
    public static void Pop() => instance.m_popupStack.Pop();

    /// <summary>The stand-in's own: the popup on top, for the host to answer.</summary>
    public static PopupBase Current => IsVisible() ? instance.m_popupStack.Peek() : null;
}

public class BuildUi
{
    public bool SearchFieldFocused { get; set; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi = new BuildUi();
    public GameObject[] m_requirementItems;
    public Text m_buildSelection;
    public Text m_pieceDescription;

    private void Awake()
    {
        instance = this;
        m_buildSelection = new GameObject("BuildSelection").AddComponent<Text>();
        m_pieceDescription = new GameObject("PieceDescription").AddComponent<Text>();
        m_requirementItems = new GameObject[4];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            m_requirementItems[i] = new GameObject("Requirement" + i);
            m_requirementItems[i].transform.SetParent(transform, false);
            m_requirementItems[i].AddComponent<Text>();
        }
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null && player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
    }

    // The selected piece's name, description and one row for each of its requirements.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (piece != null && i < piece.m_resources.Length)
                InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer, false, 0, 1);
            else m_requirementItems[i].SetActive(false);
        }
    }
}

public static class InventoryGui
{
    /// <summary>
    /// Only the localized item name and the scaled amount are written, so an amount of 2 with a
    /// multiplier of 3 ends in " 6". The game also shows the icon and marks whether the player has
    /// enough.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        elementRoot.gameObject.SetActive(req.m_resItem != null);
        if (req.m_resItem == null) return false;
        elementRoot.GetComponent<Text>().text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name)
            + " " + req.m_amount * craftMultiplier;
        return true;
    }
}
