using UnityEngine;

namespace SmartBuild {
    // Reads the hammer's scroll without also turning the camera or changing weapon.
    internal static class Wheel {
        /// <summary>
        /// Scroll recorded by Intercept and not yet taken. Take moves it into _accumulated.
        /// </summary>
        private static float _pending;
        private static float _accumulated;
        private static int _capturedFrame = -1;

        // Whether the scroll belongs to SmartBuild this frame: the hammer is out and the wheel
        // would otherwise turn the camera or change weapon.
        public static bool Claimed() {
            Player player = Player.m_localPlayer;
            return player != null
                && SmartHammer.Equipped(player)
                && !ControlPanel.IsOpen
                && player.InPlaceMode()
                && (Plugin.AxisKeyHeld() || Keys.Held(ModConfig.KeyRotation.Value) || DesignerSession.FreeAiming);
        }

        // The scroll can be read several times a frame; only the first value each frame is
        // counted, before it is zeroed below.
        public static void Intercept(ref float value) {
            // Only the first read of a frame is counted, so several reads don't multiply the
            // scroll.
            if (Time.frameCount != _capturedFrame) {
                _capturedFrame = Time.frameCount;
                _pending += value;
            }
            // The scroll is always recorded, but it is only hidden from the game while claimed.
            if (Claimed()) value = 0f;
        }

        public static int Take(float threshold) {
            _accumulated += _pending;
            _pending = 0f;
            // For example, with threshold 0.1, two scrolls of 0.06 make 0.12 and return 1. The
            // total then resets to 0, leftover included.
            if (_accumulated > threshold) { _accumulated = 0f; return 1; }
            if (_accumulated < -threshold) { _accumulated = 0f; return -1; }
            return 0;
        }

        /// <summary>
        /// Drops both the pending and the built-up scroll, so an old scroll can't fire a step
        /// later.
        /// </summary>
        public static void Discard() {
            _pending = 0f;
            _accumulated = 0f;
        }
    }
}
