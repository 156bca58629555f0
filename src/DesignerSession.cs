/*
 * Holds the designer box as static state and moves it through carrying, set down, resizing and
 * off, driven by OnKey presses, OnPlaced and a per-frame Update. Start creates the box at the
 * placement ghost or the player and can swap the repair tool into hand. While the box is carried,
 * each Update places its corner from the ghost's measured mesh corners or from a camera raycast,
 * and snaps it to nearby game snap points unless Shift is held. Once the box is down, its contents
 * are rescanned through BlueprintSession.SelectInBox every RefreshInterval, or straight away after
 * a set-down or a finished resize. TurnOff and Discard both drop the box, but only Discard clears
 * the selection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// The designer box's state: carrying it, setting it down, resizing it and turning it off.
    /// </summary>
    internal static class DesignerSession
    {
        /// <summary>
        /// The time in seconds between rescans of a set-down box.
        /// </summary>
        private const float RefreshInterval = 0.5f;
        public const float HoldToRemoveSeconds = 0.5f;
        /// <summary>
        /// This is a Time.time threshold. Setting it to 0 makes the next Update rescan at once.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>
        /// The free-aim raycast reaches at most 50 m; when nothing is hit within that, the corner
        /// stays where it was.
        /// </summary>
        private const float FreeAimReach = 50f;
        /// <summary>
        /// The yaw is kept across frames so that wheel steps add up. Start seeds it, and FreeAim
        /// copies it into the box.
        /// </summary>
        private static float _freeYaw;

        public static DesignerBox Box { get; private set; }

        /// <summary>True while the box is being carried; false once it has been set down.</summary>
        public static bool Following { get; private set; }

        /// <summary>
        /// This stays true while resizing, because StartResize only runs on a placed box and does
        /// not set Following.
        /// </summary>
        public static bool Placed => Box != null && !Following;
        public static bool Resizing { get; private set; }

        /// <summary>Whether the resize keys apply — during the carry as well as while resizing.</summary>
        public static bool CanResize => Box != null && (Following || Resizing);

        /// <summary>
        /// The count from the last SelectInBox scan; TurnOff and Discard reset it to 0.
        /// </summary>
        public static int Inside { get; private set; }

        /// <summary>
        /// One press of the key. With no box it picks one up; while carried it sets it down; while
        /// resizing it finishes the resize; otherwise it opens the prompt.
        /// </summary>
        public static void OnKey(Player player)
        {
            try
            {
                // Following is tested before Resizing. Resizing is only turned on for a placed
                // box, so the two never hold at the same time.
                if (Box == null)
                {
                    Start(player);
                }
                else if (Following)
                {
                    SetDown(player);
                }
                else if (Resizing)
                {
                    FinishResize(player);
                }
                else
                {
                    DesignerPrompt.Show();
                }
            }
            catch (System.Exception exception)
            {
                Plugin.LogOnce("designer-key", "The designer box failed: " + exception);
            }
        }

        private static void Start(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            // With no ghost, the yaw is the product of the player's m_placeRotation and
            // m_placeRotationDegrees, or 0 when that read fails.
            _freeYaw = ghost != null
                ? YawOf(ghost.transform.rotation)
                : Safe.Call(() => player.m_placeRotation * player.m_placeRotationDegrees, 0f, "Player.m_placeRotation");
            // A new box takes the size from the last Resize. Before any resize that is
            // DefaultSize, 8 × 4 × 8.
            Box = new DesignerBox(ghost != null ? ghost.transform.position : player.transform.position,
                _freeYaw, _lastSize);
            Following = true;
            if (ModConfig.DesignerSelectsRepair.Value)
            {
                SelectRepair(player);
            }
            // The ghost is read afresh after SelectRepair, and the box is placed now instead of
            // waiting for the next Update.
            if (player.m_placementGhost != null)
            {
                Follow(player.m_placementGhost);
            }
            else
            {
                FreeAim(player);
            }
            string key = GridPreview.KeyName(ModConfig.KeyDesigner.Value);
            GameApi.Message(player, player.m_placementGhost == null
                ? "Designer box: aim where its corner goes, scroll to turn it, resize it with the "
                  + "width / depth / height keys; click or tap " + key + " to set it down, hold " + key
                  + " to turn it off"
                : "Designer box: aim it like a piece, resize it with the width / depth / height keys, "
                  + "tap " + key + " (or place a piece) to set it down, hold it to turn the box off");
        }

        private static void SetDown(Player player)
        {
            // Clearing Following first makes Placed true. RestorePiece only requests the restore,
            // and ApplyRestore carries it out on the next Update.
            Following = false;
            RestorePiece();
            _nextRefresh = 0f;
            Refresh(player);
            // With 1 piece inside the message says "1 piece"; with 0 or 3 it says "pieces".
            GameApi.Message(player, "Designer box set down: " + Inside + (Inside == 1 ? " piece" : " pieces")
                + " inside. Build in it, then " + GridPreview.KeyName(ModConfig.GridModifier.Value)
                + " + " + GridPreview.KeyName(ModConfig.KeyBlueprintSave.Value) + " to save");
        }

        public static void StartResize(Player player)
        {
            // Only a set-down box enters resize mode. A carried box already takes resize keys
            // through CanResize.
            if (!Placed)
            {
                return;
            }
            Resizing = true;
            if (player != null)
            {
                GameApi.Message(player, "Resizing the designer box: " + GridPreview.KeyName(ModConfig.AxisX.Value)
                    + " / " + GridPreview.KeyName(ModConfig.AxisZ.Value)
                    + " / both with Up / Down change its width / depth / height. " + GridPreview.KeyName(ModConfig.KeyDesigner.Value) + " when done");
            }
        }

        private static void FinishResize(Player player)
        {
            // Zeroing the timer makes the next Update rescan with the new size at once, not after
            // the interval.
            Resizing = false;
            _nextRefresh = 0f;
            // The sizes are rounded to whole metres by the "0" format, so 7.5 may show as 8.
            GameApi.Message(player, "Designer box " + Box.Size.x.ToString("0") + " x "
                + Box.Size.y.ToString("0") + " x " + Box.Size.z.ToString("0") + " m");
        }

        /// <summary>Placing a piece sets a carried box down.</summary>
        public static void OnPlaced(Player player)
        {
            // Without a box, or with a box already set down, placing a piece leaves the designer
            // box alone.
            if (Box == null || !Following)
            {
                return;
            }
            try
            {
                SetDown(player);
            }
            catch (System.Exception exception)
            {
                Plugin.LogOnce("designer-place", "Setting the designer box down failed: " + exception);
            }
        }

        /// <summary>
        /// Off, without the discard: the box goes but the selection stays for save or clear.
        /// </summary>
        public static void TurnOff(Player player)
        {
            if (Box == null)
            {
                return;
            }
            // TurnOff calls BlueprintSession.ForgetBox, whereas Discard calls
            // BlueprintSession.Clear. This is the only difference in how the two drop the box.
            RestorePiece();
            BlueprintSession.ForgetBox();
            Box = null;
            Following = false;
            Resizing = false;
            Inside = 0;
            if (player != null)
            {
                GameApi.Message(player, "Designer box off" + (BlueprintSession.Count > 0 ? ", the selection is kept" : ""));
            }
        }

        /// <summary>Off, and the selection with it.</summary>
        public static void Discard(Player player)
        {
            if (Box == null)
            {
                return;
            }
            RestorePiece();
            BlueprintSession.Clear();
            Box = null;
            Following = false;
            Resizing = false;
            Inside = 0;
            if (player != null)
            {
                GameApi.Message(player, "Designer box discarded");
            }
        }

        public static void Resize(int dx, int dy, int dz, bool big)
        {
            if (Box == null)
            {
                return;
            }
            // Each key press moves a side by 5 m when big and by 1 m otherwise, clamped to 1
            // through max(1, DesignerMaxSize). For example, a width of 8 with a big +1 gives 13,
            // and a maximum of 10 cuts that to 10.
            Box.Resize(dx, dy, dz, big ? 5f : 1f, ModConfig.DesignerMaxSize.Value);
            // The size is remembered so that the next Start uses it.
            _lastSize = Box.Size;
        }

        /// <summary>
        /// While carried, the box follows the placement ghost or the camera; once set down, its
        /// contents are rescanned at intervals.
        /// </summary>
        public static void Update(Player player)
        {
            // This check comes before the box check because TurnOff and Discard set Box to null in
            // the same call that requests the restore.
            if (_restorePending)
            {
                ApplyRestore(player);
            }
            if (Box == null)
            {
                return;
            }
            try
            {
                if (Following)
                {
                    GameObject ghost = player.m_placementGhost;
                    if (ghost != null)
                    {
                        Follow(ghost);
                    }
                    else
                    {
                        FreeAim(player);
                    }
                    // A carried box is never scanned; scanning starts only at SetDown.
                    return;
                }
                if (Time.time < _nextRefresh)
                {
                    return;
                }
                Refresh(player);
            }
            catch (System.Exception exception)
            {
                Plugin.LogOnce("designer-update", "Updating the designer box failed: " + exception);
            }
        }

        private static void Follow(GameObject ghost)
        {
            Transform transform = ghost.transform;
            // Ghost mesh corners are cached per instance ID, so a new ghost from a different piece
            // is measured again.
            if (_measuredGhost != ghost.GetInstanceID())
            {
                Measure(ghost);
            }
            Box.Yaw = YawOf(transform.rotation);
            // The corner goes to the lowest point of the ghost's meshes in the box frame. When
            // GhostPoints is empty, CornerFor returns the ghost's position.
            Box.Corner = DesignerBox.CornerFor(transform.position, Box.Yaw, transform.rotation, GhostPoints);
            // Holding either Shift key places the corner freely, with no snapping.
            if (!Keys.Held(KeyCode.LeftShift) && !Keys.Held(KeyCode.RightShift))
            {
                Box.Corner = SnapCorner(Box.Corner);
            }
        }

        /// <summary>
        /// True while the box is carried with no placement ghost: the wheel turns it and the corner
        /// goes where the camera points.
        /// </summary>
        public static bool FreeAiming
        {
            get
            {
                Player player = Player.m_localPlayer;
                return Box != null && Following && player != null && player.m_placementGhost == null;
            }
        }

        private static void FreeAim(Player player)
        {
            // The wheel turns the box only when neither an axis key nor the rotation key is held.
            // The wheel amount is multiplied by the rotation step in degrees, which is 22.5 when
            // the read fails.
            if (!Plugin.AxisKeyHeld() && !Keys.Held(ModConfig.KeyRotation.Value))
            {
                float step = Safe.Call(() => player.m_placeRotationDegrees, 22.5f, "Player.m_placeRotationDegrees");
                _freeYaw += Wheel.Take(player.m_scrollAmountThreshold) * step;
            }
            Box.Yaw = _freeYaw;

            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            // The ray starts at the camera and runs along its forward direction against the
            // player's placement mask. When it misses, the corner keeps its value from the last
            // frame.
            if (!Physics.Raycast(camera.transform.position, camera.transform.forward,
                    out RaycastHit hit, FreeAimReach, player.m_placeRayMask))
            {
                return;
            }
            Box.Corner = hit.point;
            if (!Keys.Held(KeyCode.LeftShift) && !Keys.Held(KeyCode.RightShift))
            {
                Box.Corner = SnapCorner(Box.Corner);
            }
        }

        // The piece that was in hand before the repair tool was selected for the box.
        private static Piece _restorePiece;
        private static bool _restorePending;

        private static void SelectRepair(Player player)
        {
            _restorePiece = null;
            _restorePending = false;
            Piece current = Safe.Call(() => player.GetSelectedPiece(), null, "Player.GetSelectedPiece");
            // When the repair tool is already in hand, _restorePiece stays null and nothing is
            // restored later.
            if (current != null && current.m_repairPiece)
            {
                return;
            }
            Piece repair = null;
            PieceTable table = player.m_buildPieces;
            if (table != null)
            {
                // The first piece in the build table marked m_repairPiece is used.
                foreach (GameObject prefab in table.m_pieces)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece != null && piece.m_repairPiece)
                    {
                        repair = piece;
                        break;
                    }
                }
            }
            if (repair == null)
            {
                return;
            }
            // The earlier piece is recorded only when the selection call yields true, so a failed
            // swap never leads to a restore.
            if (Safe.Call(() => player.SetSelectedPiece(repair), false, "Player.SetSelectedPiece"))
            {
                _restorePiece = current;
            }
        }

        /// <summary>
        /// Deferred to the next update, and only applied while the repair tool is still in hand.
        /// </summary>
        private static void RestorePiece()
        {
            // This only raises a flag, and only when there is a piece to put back.
            _restorePending = _restorePiece != null;
        }

        private static void ApplyRestore(Player player)
        {
            // State is cleared first so the restore runs at most once.
            _restorePending = false;
            Piece piece = _restorePiece;
            _restorePiece = null;
            if (piece == null)
            {
                return;
            }
            Piece current = Safe.Call(() => player.GetSelectedPiece(), null, "Player.GetSelectedPiece");
            // When the player has switched away from the repair tool in the meantime, their choice
            // is kept.
            if (current == null || !current.m_repairPiece)
            {
                return;
            }
            Safe.Call(() => player.SetSelectedPiece(piece), false, "Player.SetSelectedPiece");
        }

        /// <summary>
        /// The nearest of the game's snap points around the corner, or the corner itself when none is
        /// close enough.
        /// </summary>
        private static Vector3 SnapCorner(Vector3 corner)
        {
            NearTransforms.Clear();
            NearPieces.Clear();
            // Snap points are gathered within 1 m, but SnapTo accepts only those within
            // SnapDistance (0.5 m). A point 0.8 m away is gathered and then passed over.
            Piece.GetSnapPoints(corner, 1f, NearTransforms, NearPieces);
            if (NearTransforms.Count == 0)
            {
                return corner;
            }
            NearPoints.Clear();
            foreach (Transform point in NearTransforms)
            {
                // Null transforms are skipped, so NearPoints can hold fewer entries than
                // NearTransforms.
                if (point != null)
                {
                    NearPoints.Add(point.position);
                }
            }
            return DesignerBox.SnapTo(corner, NearPoints, SnapDistance);
        }

        private const float SnapDistance = 0.5f;
        private const float SnapSpacing = 1f;
        private const int MaxSnapPoints = 4000;
        private static GameObject _snapRoot;
        /// <summary>
        /// These lists are shared between calls and cleared before each use.
        /// </summary>
        private static readonly List<Transform> NearTransforms = new List<Transform>();
        private static readonly List<Piece> NearPieces = new List<Piece>();
        private static readonly List<Vector3> NearPoints = new List<Vector3>();
        private static readonly List<Transform> SnapPool = new List<Transform>();

        /// <summary>
        /// Adds the set-down box's face points near <paramref name="point"/> to the game's snap points,
        /// as pooled transforms, at most <see cref="MaxSnapPoints"/> of them.
        /// </summary>
        public static void AppendSnapPoints(Vector3 point, float radius, List<Transform> points)
        {
            if (!Placed || points == null)
            {
                return;
            }
            List<Vector3> magnets = Box.SnapPointsNear(point, radius, SnapSpacing);
            if (magnets.Count == 0)
            {
                return;
            }
            // A destroyed root also tests as null here, so a destroyed root is rebuilt as well.
            if (_snapRoot == null)
            {
                _snapRoot = new GameObject("SmartBuildDesignerSnapPoints");
                // The pooled points went with the old root.
                SnapPool.Clear();
            }
            // The pool only grows. With 5000 points near, the first 4000 in SnapPointsNear order
            // are placed and added, and the rest are left out.
            int needed = Mathf.Min(magnets.Count, MaxSnapPoints);
            while (SnapPool.Count < needed)
            {
                Transform snapPoint = new GameObject("designer box").transform;
                snapPoint.SetParent(_snapRoot.transform, false);
                SnapPool.Add(snapPoint);
            }
            for (int i = 0; i < needed; i++)
            {
                // The same transforms are reused on every call, so the transforms handed out
                // before are moved by the next call.
                SnapPool[i].position = magnets[i];
                points.Add(SnapPool[i]);
            }
        }

        /// <summary>
        /// The corners of the ghost's meshes, in the ghost's own frame.
        /// </summary>
        private static void Measure(GameObject ghost)
        {
            // The ID is stored before measuring. A ghost with no meshes is therefore not measured
            // again, and it leaves GhostPoints empty.
            _measuredGhost = ghost.GetInstanceID();
            GhostPoints.Clear();
            Transform root = ghost.transform;
            foreach (MeshFilter mesh in ghost.GetComponentsInChildren<MeshFilter>())
            {
                if (mesh.sharedMesh == null)
                {
                    continue;
                }
                Bounds bounds = mesh.sharedMesh.bounds;
                Matrix4x4 toWorld = mesh.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0 picks the x sign, bit 1 the y sign and bit 2 the z sign. For example,
                    // i = 5 gives (+, −, +).
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes through the child's own matrix and back into the ghost
                    // root's frame, so the child's offset, turn and scale are all included.
                    GhostPoints.Add(root.InverseTransformPoint(toWorld.MultiplyPoint3x4(corner)));
                }
            }
        }

        // The ghost's mesh corners, in the ghost's frame.
        private static readonly List<Vector3> GhostPoints = new List<Vector3>();
        private static int _measuredGhost;

        private static void Refresh(Player player)
        {
            // The timer is set before the scan, so a scan that throws is retried after the
            // interval and not on every frame.
            _nextRefresh = Time.time + RefreshInterval;
            Inside = BlueprintSession.SelectInBox(player, Box);
        }

        /// <summary>
        /// The yaw of the forward direction, or of the right direction when forward is near vertical.
        /// </summary>
        private static float YawOf(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            if (forward.x * forward.x + forward.z * forward.z >= 1E-06f)
            {
                // A forward of (1, 0, 0) gives atan2(1, 0) = 90°.
                return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            }
            Vector3 right = rotation * Vector3.right;
            // Straight up or down, right is used. A right of (1, 0, 0) gives atan2(0, 1) = 0°, the
            // same yaw an unturned forward would give.
            return Mathf.Atan2(-right.z, right.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// This holds the size carried from one box to the next.
        /// </summary>
        private static Vector3 _lastSize = DesignerBox.DefaultSize;
    }
}
