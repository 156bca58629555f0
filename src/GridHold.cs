using UnityEngine;

namespace SmartBuild
{
    // Holding the computed grid still so the builder can walk away and judge it from elsewhere, then moving it by
    // the builder's own view.
    internal static class GridHold
    {
        private static Vector3 _position;
        private static Quaternion _rotation;
        /// <summary>
        /// Instance id of the ghost that was held; Apply drops the hold once the shown ghost has
        /// another id.
        /// </summary>
        private static int _ghostId;

        // True from the moment the grid is held until it is released.
        public static bool Frozen { get; private set; }

        // Flips the hold, and only ever holds a grid that is actually being shown.
        public static void Toggle(Player player)
        {
            if (Frozen)
            {
                Release();
                GameApi.Message(player, "Blueprint released");
                return;
            }
            var ghost = player.m_placementGhost;
            // Nothing is held while no ghost exists or it is hidden, so Frozen stays false.
            if (ghost == null || !ghost.activeSelf)
            {
                return;
            }
            // The stored rotation drops the current tilt; Apply adds the tilt back on restore.
            _position = ghost.transform.position;
            _rotation = ghost.transform.rotation * GridMath.Inverse(GridState.TiltRotation);
            _ghostId = ghost.GetInstanceID();
            Frozen = true;
            GameApi.Message(player, "Blueprint held (" + ModConfig.KeyHold.Value + " again to release)");
        }

        // Lets the grid follow the builder again.
        public static void Release()
        {
            Frozen = false;
        }

        // Moves the held grid one step along or across the builder's view and up or down in the world, holding
        // it first if it is not held yet.
        public static void Nudge(Player player, int right, int forward, int up, float step)
        {
            if (!Frozen)
            {
                Toggle(player);
            }
            // Checked again because Toggle holds nothing when no ghost is shown; the nudge is then
            // dropped.
            if (!Frozen)
            {
                return;
            }
            var camera = Camera.main;
            // Without a main camera the player's own facing stands in for the view.
            var view = camera != null ? camera.transform.forward : player.transform.forward;
            _position += GridMath.NudgeOffset(view, _rotation, right, forward, up, step);
        }

        // Puts the held grid back on screen exactly where it sat. The id keys the hold to one ghost, so a
        // different ghost releases the hold.
        public static void Apply(Player player)
        {
            if (!Frozen)
            {
                return;
            }
            var ghost = player.m_placementGhost;
            if (ghost == null || ghost.GetInstanceID() != _ghostId)
            {
                // Cleared without a message, unlike a release through Toggle.
                Frozen = false;
                return;
            }
            // Reactivated so the held grid stays visible even if the ghost was switched off.
            ghost.SetActive(true);
            // The tilt is reapplied here, so changing the tilt while held turns the grid in place.
            ghost.transform.SetPositionAndRotation(_position, _rotation * GridState.TiltRotation);
        }

        // Why the held grid cannot be built from here, or null while it is close enough. Judged by raw distance
        // from the builder, then by whether the grid lies outside the loaded area.
        public static string OutOfReach(Player player)
        {
            var distance = Vector3.Distance(player.transform.position, _position);
            if (distance > ModConfig.HoldReach.Value)
            {
                return "Too far from the held grid (" + Mathf.RoundToInt(distance) + " m, HoldReach is "
                    + Mathf.RoundToInt(ModConfig.HoldReach.Value) + " m)";
            }
            // With no scene instance the check yields false and the grid counts as loaded.
            if (Safe.Call(() => ZNetScene.instance != null && ZNetScene.instance.OutsideActiveArea(_position),
                false, "ZNetScene.OutsideActiveArea"))
            {
                return "The held grid is outside the loaded area (" + Mathf.RoundToInt(distance)
                    + " m away); move closer to place it";
            }
            return null;
        }
    }
}
