using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// Each saved blueprint becomes one entry in the hammer's build menu.
    ///
    /// The entry is a genuine Jotunn piece, registered in the hammer's piece
    /// table under its own category, so the game handles the menu's entry and
    /// selection for it. The piece keeps the parts' own visuals and drops
    /// their scripts and colliders, and gets one collider over the measured
    /// footprint and the blueprint's outer snap points.
    /// </summary>
    internal static class BlueprintPieces
    {
        private const string PiecePrefix = "SmartBuildBP_";
        private const string Category = "Blueprints";

        private static Sprite _blankIcon;

        /// <summary>
        /// Ignores case, like the library's name matching.
        /// </summary>
        private static readonly Dictionary<string, GameObject> StubsByName =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by prefab name, which keeps the letters' case, so names differing only in case get
        /// different prefabs.
        /// </summary>
        private static readonly Dictionary<string, Blueprint> BlueprintsByPrefabName =
            new Dictionary<string, Blueprint>();

        /// <summary>
        /// Bumped whenever the stub set changes.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// The stand-in behind each entry in the menu.
        /// </summary>
        public static IEnumerable<GameObject> Stubs
        {
            get
            {
                // Destroyed stubs compare equal to null in Unity and are skipped.
                foreach (var stub in StubsByName.Values)
                {
                    if (stub != null)
                    {
                        yield return stub;
                    }
                }
            }
        }

        public static bool TryGetBlueprint(string prefabName, out Blueprint blueprint)
        {
            // A null name is looked up as "", which no key matches because every key starts with
            // the prefix.
            return BlueprintsByPrefabName.TryGetValue(prefabName ?? "", out blueprint);
        }

        public static void RegisterAll(IEnumerable<Blueprint> blueprints, Player player)
        {
            foreach (var blueprint in blueprints)
            {
                Register(blueprint, player);
            }
        }

        public static void Register(Blueprint blueprint, Player player)
        {
            try
            {
                // Before the scene and the hammer's table exist, nothing is registered and nothing
                // is logged.
                if (ZNetScene.instance == null || SmartHammer.Table == null)
                {
                    return;
                }

                var prefabName = PrefabNameFor(blueprint.Name);
                // Saving again under the same name reuses the prefab and rebuilds it in place.
                var stub = PrefabManager.Instance.GetPrefab(prefabName);

                if (stub == null)
                {
                    stub = PrefabManager.Instance.CreateEmptyPrefab(prefabName, false);
                    if (stub == null)
                    {
                        Plugin.Log.LogError(
                            "Could not add '" + blueprint.Name + "' to the build menu: '" + prefabName +
                            "' could not be created");
                        return;
                    }
                }

                Decorate(stub, blueprint.Name, blueprint.Items.Count + (blueprint.Items.Count == 1 ? " piece" : " pieces"), blueprint, player);

                PieceManager.Instance.RegisterPieceInPieceTable(stub, SmartHammer.TableName, Category);
                StubsByName[blueprint.Name] = stub;
                BlueprintsByPrefabName[prefabName] = blueprint;
                // Raised on every successful registration and on every removal of a live stub, so
                // readers can compare it to see whether the set changed.
                Version++;

                Plugin.Log.LogInfo(
                    "Registered blueprint piece '" + prefabName + "' for '" + blueprint.Name +
                    "' (version " + Version + ", " + StubsByName.Count + " stub(s) known)");

                SmartHammer.Sync();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not add '" + blueprint.Name + "' to the build menu: " + e);
            }
        }

        public static void Unregister(string name)
        {
            try
            {
                if (!StubsByName.TryGetValue(name, out var stub))
                {
                    return;
                }

                // Dropped from the name map even when the stub is already destroyed; Version is
                // not raised then.
                StubsByName.Remove(name);
                if (stub == null)
                {
                    return;
                }

                // The stub's name is the prefab name it was created under, which is the key in
                // this map.
                BlueprintsByPrefabName.Remove(stub.name);

                if (SmartHammer.Table != null)
                {
                    SmartHammer.Table.m_pieces.Remove(stub);
                }

                Version++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not remove '" + name + "' from the build menu: " + e);
            }
        }

        /// <summary>
        /// Gives the stub the visuals of the pieces it stands for, a collider
        /// over their measured footprint and their outer snap points.
        ///
        /// What each part contributes is its visual: its meshes under a child
        /// transform, stripped of the source's scripts and colliders.
        /// </summary>
        private static void Decorate(GameObject stub, string name, string description, Blueprint blueprint, Player player)
        {
            // Removed back to front so the indices stay valid. DestroyImmediate clears the old
            // parts at once, so a rebuilt stub never holds both the old and the new parts.
            for (var i = stub.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(stub.transform.GetChild(i).gameObject);
            }

            var piece = stub.GetComponent<Piece>();
            if (piece == null)
            {
                piece = stub.AddComponent<Piece>();
            }

            piece.m_name = name;
            piece.m_description = description;
            piece.m_icon = IconFor(blueprint);

            // Free to select.
            piece.m_resources = Array.Empty<Piece.Requirement>();

            BuildChildren(stub, blueprint);

            // Without the player (the world loading) nothing is measured, so
            // the collider is a placeholder.
            Dictionary<string, PieceBounds> bounds = null;
            if (player != null)
            {
                BlueprintPlacer.TryMeasure(player, blueprint, out _, out bounds, out _);
            }

            BuildAnchorCollider(stub, blueprint, bounds);

            if (bounds != null)
            {
                BuildSnapPoints(stub, blueprint, bounds);
            }
        }

        /// <summary>
        /// One box filling the blueprint's measured footprint, in the root's
        /// space, or a tiny sphere when nothing was measured.
        /// </summary>
        private static void BuildAnchorCollider(GameObject stub, Blueprint blueprint, Dictionary<string, PieceBounds> bounds)
        {
            var anchor = new GameObject("SmartBuildAnchor");
            anchor.layer = LayerMask.NameToLayer("piece_nonsolid");
            anchor.transform.SetParent(stub.transform, false);

            if (bounds != null)
            {
                var (min, max) = blueprint.LocalBounds(prefab =>
                    bounds.TryGetValue(prefab, out var b) ? b : default);

                var size = max - min;
                // Each axis is at least 0.1, so a flat blueprint still gets a box: a 2×0×2 floor
                // becomes 2×0.1×2.
                size = new Vector3(
                    Mathf.Max(size.x, 0.1f),
                    Mathf.Max(size.y, 0.1f),
                    Mathf.Max(size.z, 0.1f));

                var collider = anchor.AddComponent<BoxCollider>();
                collider.center = (min + max) * 0.5f;
                collider.size = size;
            }
            else
            {
                var collider = anchor.AddComponent<SphereCollider>();
                collider.radius = 0.05f;
            }
        }

        /// <summary>
        /// Instantiates the parts with network init and terrain operations
        /// disabled, restoring both flags afterwards.
        /// </summary>
        private static void BuildChildren(GameObject stub, Blueprint blueprint)
        {
            // The old values are saved and put back rather than cleared, so a caller that had
            // already set them keeps them.
            var wasForced = ZNetView.m_forceDisableInit;
            var wasDisabled = TerrainOp.m_forceDisableTerrainOps;
            // Set before any Instantiate, because each part's Awake runs during Instantiate.
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;

            try
            {
                BuildChildrenCore(stub, blueprint);
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasForced;
                TerrainOp.m_forceDisableTerrainOps = wasDisabled;
            }
        }

        private static void BuildChildrenCore(GameObject stub, Blueprint blueprint)
        {
            foreach (var item in blueprint.Items)
            {
                var source = ZNetScene.instance.GetPrefab(item.Prefab);
                // Prefabs the scene does not know are skipped; the entry shows the rest.
                if (source == null)
                {
                    continue;
                }

                var clone = UnityEngine.Object.Instantiate(source, stub.transform);
                // Local coordinates, because the stub's root is the blueprint's frame.
                clone.transform.localPosition = item.Position;
                clone.transform.localRotation = item.Rotation;
                StripToVisual(clone);
            }
        }

        /// <summary>
        /// One snap point for each of the blueprint's outer snap points, named
        /// for its place on the blueprint's bounds.
        /// </summary>
        private static void BuildSnapPoints(GameObject stub, Blueprint blueprint, Dictionary<string, PieceBounds> bounds)
        {
            Func<string, PieceBounds> lookup = prefab => bounds.TryGetValue(prefab, out var b) ? b : default;
            var (boundsMin, boundsMax) = blueprint.LocalBounds(lookup);

            foreach (var point in blueprint.OuterSnapPoints(lookup))
            {
                var snap = new GameObject(
                    Blueprint.SnapPointLabel(point, boundsMin, boundsMax, Blueprint.EdgeTolerance));
                // Tagged "snappoint" so the game's snapping uses it.
                snap.tag = "snappoint";
                snap.layer = LayerMask.NameToLayer("piece");
                snap.transform.SetParent(stub.transform, false);
                snap.transform.localPosition = point;
            }
        }

        /// <summary>
        /// Strips every script and collider from the clone, keeping only what
        /// it shows.
        /// </summary>
        private static void StripToVisual(GameObject clone)
        {
            // Includes inactive children. The Piece added in Decorate sits on the stub, not on the
            // clone, so it stays.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Missing-script entries come back as null.
                if (behaviour != null)
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }

            foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
        }

        /// <summary>
        /// The icon of the first saved piece that has one, preferring the most
        /// used.
        /// </summary>
        private static Sprite IconFor(Blueprint blueprint)
        {
            foreach (var prefabName in blueprint.PrefabsByUsage())
            {
                // With no scene, every prefab is skipped and the entry gets the blank icon.
                var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                var sourcePiece = source != null ? source.GetComponent<Piece>() : null;

                if (sourcePiece != null && sourcePiece.m_icon != null)
                {
                    return sourcePiece.m_icon;
                }
            }

            return BlankIcon();
        }

        private static Sprite BlankIcon()
        {
            // One transparent 1×1 sprite is made on first use and shared by every entry.
            if (_blankIcon != null)
            {
                return _blankIcon;
            }

            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, Color.clear);
            texture.Apply();

            _blankIcon = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            return _blankIcon;
        }

        private static string PrefabNameFor(string blueprintName)
        {
            var builder = new StringBuilder(PiecePrefix.Length + blueprintName.Length);
            builder.Append(PiecePrefix);
            foreach (var c in blueprintName)
            {
                // Every character other than a letter or digit becomes "_" plus four hex digits,
                // so "My Hut" gives "SmartBuildBP_My_0020Hut". The fixed width keeps distinct
                // names distinct.
                builder.Append(char.IsLetterOrDigit(c) ? c.ToString() : "_" + ((int)c).ToString("x4"));
            }

            return builder.ToString();
        }
    }
}
