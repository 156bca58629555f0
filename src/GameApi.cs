using UnityEngine;

namespace SmartBuild
{
    // The thin exception-safe layer between the mod and the game. Risky engine calls go through Safe, so a
    // renamed method or a moved field costs one feature rather than the whole session.
    internal static class GameApi
    {
        // True when a solid stands in the ghost's footprint.
        public static bool IsClipping(Player player, GameObject ghost)
        {
            // When the call fails, the ghost is treated as clear of solids.
            return Safe.Call(() => player.TestGhostClipping(ghost, 0.2f), false, "Player.TestGhostClipping");
        }

        // True when this player may build at a point.
        public static bool HasWardAccess(Vector3 pos)
        {
            // When the call fails, access is granted, so a failing check does not block building
            // everywhere.
            return Safe.Call(() => PrivateArea.CheckAccess(pos, 0, false, false), true, "PrivateArea.CheckAccess");
        }

        // True inside a zoned location the engine forbids building in.
        public static bool InNoBuildZone(Vector3 pos)
        {
            return Safe.Call(() => Location.IsInsideNoBuildLocation(pos), false, "Location.IsInsideNoBuildLocation");
        }

        // True when the piece cannot be built in the biome under this point.
        public static bool WrongBiome(Piece piece, Vector3 pos)
        {
            // A piece whose biome mask is None builds anywhere. Otherwise the biome under the
            // point must share at least one flag with the mask.
            return Safe.Call(() => piece.m_onlyInBiome != Heightmap.Biome.None
                && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == Heightmap.Biome.None,
                false, "Heightmap.FindBiome");
        }

        // True when the piece is built free.
        public static bool IsFree(Player player, Piece piece)
        {
            return Safe.Call(() => player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()),
                false, "Piece.FreeBuildKey");
        }

        // Consumes the materials for a number of pieces.
        public static void ConsumeResources(Player player, Piece piece, int pieces)
        {
            Safe.Run(() => player.ConsumeResources(piece.m_resources, 0, -1, pieces), "Player.ConsumeResources");
        }

        // Builds one piece where the grid put it.
        public static void PlacePiece(Player player, Piece piece, Vector3 pos, Quaternion rot, bool doAttack,
            bool cheated)
        {
            // This call is not wrapped in Safe, so an exception here reaches the caller.
            player.PlacePiece(piece, pos, rot, doAttack, cheated);
        }

        // Puts an item in the builder's inventory. False when it could not be added.
        public static bool AddItem(Inventory inventory, string prefabName, int amount)
        {
            // A null result from the inventory counts as not added.
            return Safe.Call(() => inventory.AddItem(prefabName, amount, 1, 0, 0L, "", false, false) != null,
                false, "Inventory.AddItem");
        }

        // The builder's live count of an item by its name.
        public static int CountItems(Inventory inventory, string itemName)
        {
            return Safe.Call(() => inventory.CountItems(itemName, -1, true), 0, "Inventory.CountItems");
        }

        // The terrain height at a point, or null when it has no generated height.
        public static float? GroundHeight(Vector3 point)
        {
            // The height is null both when the engine has no height for the point and when the
            // call throws.
            return Safe.Call(() =>
                ZoneSystem.instance.GetGroundHeight(point, out var height) ? (float?)height : null,
                null, "ZoneSystem.GetGroundHeight");
        }

        // The placed piece the builder aims at from the camera, within the given reach of the builder's eye. Null
        // when there is no camera or player, when nothing is hit, or when the hit lies beyond reach.
        public static Piece AimedPiece(Player player, float reach)
        {
            var camera = GameCamera.instance;
            if (camera == null || player == null)
            {
                return null;
            }
            // The ray runs past the reach by the camera's distance from the eye, plus some slack, so a camera
            // sitting behind the body can still hit what lies within reach.
            var max = reach + Vector3.Distance(camera.transform.position, player.m_eye.position) + 1f;
            // The ray uses the removal mask, so it hits whatever the removal tool can hit.
            if (!Physics.Raycast(camera.transform.position, camera.transform.forward,
                out var hit, max, player.m_removeRayMask))
            {
                return null;
            }
            // Reach is measured from the eye rather than from the camera, so the longer ray cannot
            // extend it.
            if (Vector3.Distance(hit.point, player.m_eye.position) > reach)
            {
                return null;
            }
            // This can still be null when the hit collider has no Piece above it.
            return hit.collider.GetComponentInParent<Piece>();
        }

        // How far the terrain under the copy anchor sits above the recorded anchor ground. Zero while the
        // anchor's ground is unknown.
        public static float TerrainShift(float anchorGround, Vector3 copyAnchor)
        {
            var height = GroundHeight(copyAnchor);
            // For example, with an anchor ground of 30 and terrain at 32.5 under the copy anchor,
            // the shift is 2.5.
            return height.HasValue ? height.Value - anchorGround : 0f;
        }

        // Moves a position vertically with the ground under it, relative to the recorded anchor ground. Left
        // unchanged where the ground height is unknown.
        public static Vector3 FollowTerrain(float anchorGround, Vector3 position)
        {
            var height = GroundHeight(position);
            if (height.HasValue)
            {
                // The same shift as TerrainShift, applied to this position's own ground rather
                // than to the anchor's.
                position.y += height.Value - anchorGround;
            }
            return position;
        }

        // True while the player's character is dead.
        public static bool IsDead(Player player)
        {
            return Safe.Call(() => player.IsDead(), false, "Player.IsDead");
        }

        // True while the build menu's search box is taking keystrokes, so digit keys may belong to it.
        public static bool BuildSearchFocused()
        {
            return Safe.Call(() => Hud.instance != null && Hud.instance.m_buildUi != null
                && Hud.instance.m_buildUi.SearchFieldFocused, false, "BuildUi.SearchFieldFocused");
        }

        // Puts the builder's hand items away.
        public static void Holster(Player player)
        {
            Safe.Run(() => player.HideHandItems(false, true), "Humanoid.HideHandItems");
        }

        // Frees the mouse for a SmartBuild window, or hands it back to the game camera's capture.
        public static void FreeMouse(bool free)
        {
            Safe.Run(() =>
            {
                if (GameCamera.instance == null)
                {
                    return;
                }
                // The capture is switched off while a window is open and switched back on when it
                // closes.
                GameCamera.instance.m_mouseCapture = !free;
                GameCamera.instance.UpdateMouseCapture();
            }, "GameCamera.UpdateMouseCapture");
        }

        // Shows a message to the player, falling back to the log where there is no player.
        public static void Message(Player player, string text)
        {
            if (player == null)
            {
                Plugin.Log.LogInfo(text);
                return;
            }
            Safe.Run(() => player.Message(MessageHud.MessageType.Center, text, 0, null, false), "Character.Message");
        }

        // The display text for a localization key, or the key itself when localization fails.
        public static string Localize(string key)
        {
            return Safe.Call(() => Localization.instance.Localize(key), key, "Localization.Localize");
        }

        // Marks a ghost's placement as invalid, or clears the mark when it is valid.
        public static void Highlight(GameObject ghost, bool valid)
        {
            Safe.Run(() =>
            {
                var piece = ghost.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.SetInvalidPlacementHeightlight(!valid);
                }
            }, "Piece.SetInvalidPlacementHeightlight");
        }

        // A ghost copy of the buildable the player has selected; throws when nothing is selected.
        public static GameObject CloneGhost(Player player)
        {
            var source = player.GetBuildTool().GetSelectedPrefab();
            if (source == null)
            {
                throw new System.InvalidOperationException("No selected prefab to clone");
            }
            return CloneGhost(source, player);
        }

        // A ghost copy of any buildable prefab, used for the extra bricks of a multi-block blueprint.
        public static GameObject CloneGhost(GameObject prefab, Player player)
        {
            // The modifier is disabled on the shared prefab itself before the copy is spawned, and
            // its earlier state is put back in finally.
            var ter = prefab.GetComponentInChildren<TerrainModifier>();
            var restoreTer = ter != null && ter.enabled;
            if (ter != null)
            {
                ter.enabled = false;
            }
            GameObject ghost;
            // Both switches are static and shared by every spawn. They are restored to their saved
            // values rather than cleared, and the finally block restores them even when
            // Instantiate throws.
            var savedInit = ZNetView.m_forceDisableInit;
            var savedTerrainOps = TerrainOp.m_forceDisableTerrainOps;
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // The switches are set before Instantiate so they are already in force while the
                // copy is created.
                ghost = Object.Instantiate(prefab);
                var drop = ghost.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    drop.MakePiece(false);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = savedInit;
                TerrainOp.m_forceDisableTerrainOps = savedTerrainOps;
                if (ter != null)
                {
                    ter.enabled = restoreTer;
                }
            }
            // Instantiate appends "(Clone)" to the name, so the prefab's name is copied back.
            ghost.name = prefab.name;
            MakeGhost(player, ghost);
            return ghost;
        }

        // Strips everything from a spawned piece copy that would make it a real object in the world, leaving only a
        // placement preview.
        private static void MakeGhost(Player player, GameObject ghost)
        {
            // Object.Destroy takes effect at the end of the frame, so these components still exist
            // for the rest of this one.
            Destroy<Joint>(ghost);
            Destroy<Rigidbody>(ghost);
            Destroy<ParticleSystemForceField>(ghost);
            Destroy<Demister>(ghost);
            foreach (var collider in ghost.GetComponentsInChildren<Collider>())
            {
                // This check reads each collider's layer before the loop below moves everything to
                // the ghost layer. Colliders on layers the placement ray can hit stay enabled.
                var layer = 1 << collider.gameObject.layer;
                if ((layer & player.m_placeRayMask) == 0)
                {
                    collider.enabled = false;
                }
            }
            var ghostLayer = LayerMask.NameToLayer("ghost");
            foreach (var t in ghost.GetComponentsInChildren<Transform>())
            {
                t.gameObject.layer = ghostLayer;
            }
            Destroy<TerrainModifier>(ghost);
            Destroy<GuidePoint>(ghost);
            Destroy<LightLod>(ghost);
            Destroy<LightFlicker>(ghost);
            Destroy<Light>(ghost);
            Destroy<WispSpawner>(ghost);
            foreach (var a in ghost.GetComponentsInChildren<AudioSource>())
            {
                a.enabled = false;
            }
            foreach (var z in ghost.GetComponentsInChildren<ZSFX>())
            {
                z.enabled = false;
            }
            foreach (var w in ghost.GetComponentsInChildren<Windmill>())
            {
                w.enabled = false;
            }
            foreach (var p in ghost.GetComponentsInChildren<ParticleSystem>())
            {
                // Deactivating the game object hides the system together with everything beneath
                // it.
                p.gameObject.SetActive(false);
            }
        }

        // Destroys every component of one type under a root.
        private static void Destroy<T>(GameObject root) where T : Component
        {
            foreach (var component in root.GetComponentsInChildren<T>())
            {
                Object.Destroy(component);
            }
        }
    }
}
