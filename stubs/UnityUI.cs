// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, RectTransform) and its Input System
// (UnityEngine.InputSystem): widgets that a host can find by label, click and type into, and a
// keyboard and mouse whose keys the host presses and releases.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta;

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size;
            else sizeDelta.y = size;
        }

        // Where it sits on screen, from its anchor on a full-screen parent.
        internal Rect ScreenRect => new Rect(anchorMin.x * Screen.width + anchoredPosition.x - pivot.x * sizeDelta.x,
            anchorMin.y * Screen.height + anchoredPosition.y - pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored here, and the rect is placed as if its parent filled the screen.
        /// Unity uses the camera to map the point into the rect's plane.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera) =>
            rect.ScreenRect.Contains(screenPoint);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action listener) => _listeners.Add(listener);
        public void Invoke() { foreach (var listener in _listeners.ToArray()) listener(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> listener) => _listeners.Add(listener);
        public void Invoke(T value) { foreach (var listener in _listeners.ToArray()) listener(value); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        /// <summary>
        /// Unity measures the laid-out text with its font. Here each line takes fontSize + 4
        /// whatever the width or wrapping, so fontSize 14 over two lines gives (14 + 4) × 2 = 36.
        /// </summary>
        public float preferredHeight => (fontSize + 4f) * (text.Count(c => c == '\n') + 1);
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType { Standard }
        public class SubmitEvent : UnityEvent<string> { }

        public string text = "";
        public bool isFocused;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public void SetTextWithoutNotify(string value) => text = value;
    }

    public class Toggle : MonoBehaviour
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, Delete,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightCtrl, LeftCtrl, RightAlt, LeftAlt,
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl[] allKeys { get; } = Enum.GetValues<Key>().Where(k => k != Key.None)
            .Select(k => new KeyControl { keyCode = k }).ToArray();

        public KeyControl this[Key key] => allKeys.First(k => k.keyCode == key);
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }

    /// <summary>The stand-in's own: what a host presses goes through here, and lasts its frame.</summary>
    public static class InputState
    {
        public static IEnumerable<ButtonControl> All => Keyboard.current.allKeys.Cast<ButtonControl>()
            .Concat(new[] { Mouse.current.leftButton, Mouse.current.rightButton, Mouse.current.middleButton });

        internal static void EndFrame()
        {
            foreach (var control in All) control.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; internal set; }

        // The stand-in's own: the host presses and lets go.
        public void Press()
        {
            wasPressedThisFrame = !isPressed;
            isPressed = true;
        }

        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
}
