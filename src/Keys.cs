using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// Reads key state from whichever input system is available: the new Input System's keyboard
    /// when it is there and the key maps onto it, else the game's ZInput key methods, else
    /// Unity's classic Input. Any failure reads as "not pressed".
    /// </summary>
    internal static class Keys
    {
        private static bool _resolved;
        private static MethodInfo _zGetKey;
        private static MethodInfo _zGetKeyDown;

        // Looks up ZInput's GetKey/GetKeyDown overloads once, by reflection, so the class still
        // works when the type or its methods are missing.
        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            // Set before the lookup, so a missing ZInput type or method is searched for only once;
            // the null fields then send reads on to Unity's Input.
            _resolved = true;

            Type zInput = AccessTools.TypeByName("ZInput");
            if (zInput == null)
            {
                return;
            }

            _zGetKey = FindKeyMethod(zInput, "GetKey");
            _zGetKeyDown = FindKeyMethod(zInput, "GetKeyDown");
        }

        private static MethodInfo FindKeyMethod(Type type, string name)
        {
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                ParameterInfo[] p = m.GetParameters();
                // Only static public overloads whose first parameter is a KeyCode qualify; the
                // first one found is used, whatever its other parameters.
                if (m.Name == name && p.Length >= 1 && p[0].ParameterType == typeof(KeyCode))
                {
                    return m;
                }
            }

            return null;
        }

        // Invokes a resolved ZInput.GetKey/GetKeyDown overload positionally: its first parameter
        // is the KeyCode, every bool parameter gets false and every other one its declared default.
        private static bool Call(MethodInfo method, KeyCode key)
        {
            ParameterInfo[] p = method.GetParameters();
            object[] args = new object[p.Length];
            args[0] = key;

            for (int i = 1; i < p.Length; i++)
            {
                // A non-bool parameter with no declared default gets DBNull.Value, which makes
                // Invoke throw; Held and Down catch that and read it as not pressed.
                args[i] = p[i].ParameterType == typeof(bool) ? false : p[i].DefaultValue;
            }

            return (bool)method.Invoke(null, args);
        }

        // UnityEngine.KeyCode and UnityEngine.InputSystem.Key are two different enums that cover the
        // same keyboard, but their member names differ in a few places (Return vs Enter, the number
        // row, the control keys) — so those are mapped by hand, the rest by name, and the result is
        // memoized rather than parsed again every frame.
        private static readonly Dictionary<KeyCode, UnityEngine.InputSystem.Key> Mapped =
            new Dictionary<KeyCode, UnityEngine.InputSystem.Key>();

        private static bool TryMap(KeyCode code, out UnityEngine.InputSystem.Key key)
        {
            if (Mapped.TryGetValue(code, out key))
            {
                // A cached None marks a key the Input System has no name for; HeldRaw and Down
                // then fall back to ZInput or Input for it.
                return key != UnityEngine.InputSystem.Key.None;
            }

            switch (code)
            {
                case KeyCode.Return: key = UnityEngine.InputSystem.Key.Enter; break;
                case KeyCode.Alpha0: key = UnityEngine.InputSystem.Key.Digit0; break;
                case KeyCode.Alpha1: key = UnityEngine.InputSystem.Key.Digit1; break;
                case KeyCode.Alpha2: key = UnityEngine.InputSystem.Key.Digit2; break;
                case KeyCode.Alpha3: key = UnityEngine.InputSystem.Key.Digit3; break;
                case KeyCode.Alpha4: key = UnityEngine.InputSystem.Key.Digit4; break;
                case KeyCode.Alpha5: key = UnityEngine.InputSystem.Key.Digit5; break;
                case KeyCode.Alpha6: key = UnityEngine.InputSystem.Key.Digit6; break;
                case KeyCode.Alpha7: key = UnityEngine.InputSystem.Key.Digit7; break;
                case KeyCode.Alpha8: key = UnityEngine.InputSystem.Key.Digit8; break;
                case KeyCode.Alpha9: key = UnityEngine.InputSystem.Key.Digit9; break;
                case KeyCode.LeftControl: key = UnityEngine.InputSystem.Key.LeftCtrl; break;
                case KeyCode.RightControl: key = UnityEngine.InputSystem.Key.RightCtrl; break;
                default:
                    // Names are matched case-sensitively, e.g. KeyCode.Space gives Key.Space; a
                    // code with no keyboard Key, such as KeyCode.Mouse0, ends up None.
                    if (!Enum.TryParse(code.ToString(), out key))
                    {
                        key = UnityEngine.InputSystem.Key.None;
                    }

                    break;
            }

            // Failures are cached too, so each KeyCode is parsed at most once.
            Mapped[code] = key;
            return key != UnityEngine.InputSystem.Key.None;
        }

        // A left ctrl or left shift binding counts either physical key, left or right.
        public static bool Held(KeyCode key)
        {
            try
            {
                if (key == KeyCode.LeftControl)
                {
                    return HeldRaw(KeyCode.LeftControl) || HeldRaw(KeyCode.RightControl);
                }

                if (key == KeyCode.LeftShift)
                {
                    return HeldRaw(KeyCode.LeftShift) || HeldRaw(KeyCode.RightShift);
                }

                return HeldRaw(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool HeldRaw(KeyCode key)
        {
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Whenever a keyboard device exists and the key maps, the Input System alone decides
            // and ZInput is not asked.
            if (keyboard != null && TryMap(key, out UnityEngine.InputSystem.Key inputKey))
            {
                return keyboard[inputKey].isPressed;
            }

            Resolve();

            if (_zGetKey != null)
            {
                return Call(_zGetKey, key);
            }

            return Input.GetKey(key);
        }

        /// <summary>
        /// Whether the player is holding anything but a ctrl key — any other keyboard key or any
        /// of the left, right or middle mouse buttons.
        /// </summary>
        public static bool AnyOtherThanCtrlHeld()
        {
            try
            {
                // Only the Input System is read here; with neither keyboard nor mouse present the
                // answer is false.
                foreach (UnityEngine.InputSystem.Controls.KeyControl control in UnityEngine.InputSystem.Keyboard
                             .current?.allKeys ?? System.Array.Empty<UnityEngine.InputSystem.Controls.KeyControl>())
                {
                    if (control != null && control.isPressed
                        && control.keyCode != UnityEngine.InputSystem.Key.LeftCtrl
                        && control.keyCode != UnityEngine.InputSystem.Key.RightCtrl)
                    {
                        return true;
                    }
                }

                UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
                return mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed
                    || mouse.middleButton.isPressed);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only the exact key counts: unlike Held, a LeftControl or LeftShift binding ignores the
        /// right-hand key.
        /// </summary>
        public static bool Down(KeyCode key)
        {
            try
            {
                UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
                if (keyboard != null && TryMap(key, out UnityEngine.InputSystem.Key inputKey))
                {
                    return keyboard[inputKey].wasPressedThisFrame;
                }

                Resolve();

                // GetKeyDown is looked up separately, so Input.GetKeyDown may answer here even
                // when ZInput's GetKey was found.
                return _zGetKeyDown != null ? Call(_zGetKeyDown, key) : Input.GetKeyDown(key);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
