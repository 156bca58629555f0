// Stand-in for the game's content: the world SmartBuild's jobs run in. A few vanilla-like pieces
// (a 2 m floor, a 2 m wall, the repair piece, a ward and a portal), the items they cost, the Hammer
// with its piece table, the level ground with a slope beyond x = 20, a no-build location, a ward
// that someone else built, and the local player.
using System.Linq;
using UnityEngine;

public static class World
{
    public static readonly Vector3 ForeignWard = new Vector3(-40f, 0f, 0f);
    public static readonly Vector3 NoBuildLocation = new Vector3(0f, 0f, -60f);
    public const float SlopeStart = 20f;

    private static GameObject _prefabs;

    public static void Create()
    {
        _prefabs = new GameObject("Prefabs");
        _prefabs.SetActive(false);

        var game = new GameObject("_GameMain");
        game.AddComponent<ZNetScene>();
        var zones = game.AddComponent<ZoneSystem>();
        zones.m_groundHeight = point => point.x > SlopeStart ? (point.x - SlopeStart) * 0.5f : 0f;
        game.AddComponent<MessageHud>();
        game.AddComponent<TextInput>();
        game.AddComponent<UnifiedPopup>();
        game.AddComponent<Hud>();
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
        var groundCollider = ground.AddComponent<BoxCollider>();
        groundCollider.center = new Vector3(0f, -0.5f, 0f);
        groundCollider.size = new Vector3(2000f, 1f, 2000f);
        new GameObject("NoBuildLocation").AddComponent<Location>().transform.position = NoBuildLocation;

        var words = Localization.instance.m_words;
        words["$item_wood"] = "Wood";
        words["$item_stone"] = "Stone";
        words["$item_hammer"] = "Hammer";
        words["$piece_woodfloor"] = "Wood floor";
        words["$piece_stonewall"] = "Stone wall";
        words["$piece_repair"] = "Repair";
        words["$piece_guardstone"] = "Ward";
        words["$piece_portal"] = "Portal";
        words["$menu_cancel"] = "Cancel";

        ZNetView.m_forceDisableInit = true;
        ItemDrop wood = Item("Wood", "$item_wood", 50);
        ItemDrop stone = Item("Stone", "$item_stone", 50);
        var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Item("Hammer", "$item_hammer", 1).m_itemData.m_shared.m_buildPieces = table;
        var repair = Prefab("piece_repair").AddComponent<Piece>();
        repair.m_name = "$piece_repair";
        repair.m_repairPiece = true;
        table.m_pieces.Add(repair.gameObject);
        table.m_pieces.Add(Piece("wood_floor", "$piece_woodfloor", Vector3.zero, new Vector3(2f, 0.2f, 2f),
            new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f) },
            (wood, 1)).gameObject);
        var wall = Piece("stone_wall", "$piece_stonewall", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f),
            new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f) },
            (stone, 2));
        wall.m_noClipping = true;
        table.m_pieces.Add(wall.gameObject);
        var ward = Piece("guard_stone", "$piece_guardstone", new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 1f, 0.5f),
            new Vector3[0], (wood, 5), (stone, 2));
        ward.gameObject.AddComponent<PrivateArea>();
        table.m_pieces.Add(ward.gameObject);
        var portal = Piece("portal_wood", "$piece_portal", new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 0.5f),
            new Vector3[0], (wood, 10));
        portal.gameObject.AddComponent<TeleportWorld>();
        table.m_pieces.Add(portal.gameObject);
        ZNetView.m_forceDisableInit = false;

        Object.Instantiate(ward.gameObject, ForeignWard, Quaternion.identity).GetComponent<Piece>().SetCreator(999L);
    }

    /// <summary>The local player, on the ground at the origin, with some wood and stone.</summary>
    public static Player SpawnPlayer()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.GetInventory().AddItem("Wood", 100, 1, 0, 0L, "");
        player.GetInventory().AddItem("Stone", 20, 1, 0, 0L, "");
        Look(player, new Vector3(0f, 0f, 4f));
        return player;
    }

    /// <summary>The player looks at a point: the camera, at the player's eye, turns to it.</summary>
    public static void Look(Player player, Vector3 point)
    {
        player.m_lookPoint = point;
        var camera = GameCamera.instance.transform;
        camera.position = player.m_eye.position;
        camera.rotation = Quaternion.LookRotation(point - camera.position);
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_prefabs.transform, false);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static ItemDrop Item(string name, string token, int maxStack)
    {
        var item = Prefab(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = token;
        item.m_itemData.m_shared.m_maxStackSize = maxStack;
        item.m_itemData.m_dropPrefab = item.gameObject;
        return item;
    }

    // A piece with a box mesh and collider, its snap points and its cost.
    private static Piece Piece(string name, string token, Vector3 center, Vector3 size, Vector3[] snaps, params (ItemDrop item, int amount)[] cost)
    {
        var go = Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount }).ToArray();
        go.AddComponent<WearNTear>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(center, size) };
        go.AddComponent<MeshRenderer>();
        var collider = go.AddComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
        foreach (var snap in snaps)
        {
            var point = new GameObject("_snappoint") { tag = "snappoint" };
            point.transform.SetParent(go.transform, false);
            point.transform.localPosition = snap;
        }
        return piece;
    }
}
