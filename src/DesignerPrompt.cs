/*
 * Shows a centred wooden panel for a designer box that has been set down, with a title, a question
 * and five buttons. The panel is built on the first Show and is only hidden afterwards. Show
 * builds the window if needed, closes the control panel, raises the window above its siblings and
 * activates it. Close deactivates it and records the frame in ClosedFrame. Each action button
 * closes the panel before it calls DesignerSession or BlueprintSavePrompt with the local player,
 * so the panel is already hidden when the chosen action runs.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SmartBuild
{
    /// <summary>
    /// The panel that asks what to do with a set-down designer box.
    /// </summary>
    internal static class DesignerPrompt
    {
        /// <summary>
        /// The width fits exactly five buttons with six gaps: 5 × 110 + 6 × 15 = 550 + 90 = 640.
        /// </summary>
        private const float Width = 640f;
        private const float Height = 170f;
        private const float ButtonWidth = 110f;
        private const float ButtonHeight = 36f;

        /// <summary>
        /// This stays null until Build succeeds. It also stays null while the GUI manager or its
        /// front canvas is missing, so Show tries Build again on a later call.
        /// </summary>
        private static GameObject _window;

        /// <summary>The frame the panel was last closed in.</summary>
        public static int ClosedFrame { get; private set; } = -1;

        /// <summary>
        /// A panel that was never built counts as closed.
        /// </summary>
        public static bool IsOpen => _window != null && _window.activeSelf;

        public static void Show()
        {
            try
            {
                if (_window == null)
                {
                    Build();
                }
                // Build returns without creating a window when the GUI is not ready, so this
                // second check stops Show before _window is dereferenced.
                if (_window == null)
                {
                    return;
                }
                ControlPanel.Close();
                _window.transform.SetAsLastSibling();
                _window.SetActive(true);
                GameApi.FreeMouse(true);
            }
            catch (System.Exception exception)
            {
                // A failure while building or showing is caught and logged under a fixed key
                // instead of reaching the caller.
                Plugin.LogOnce("designer-prompt", "Could not open the designer box prompt: " + exception);
            }
        }

        public static void Close()
        {
            // Closing a hidden or unbuilt panel does nothing, so FreeMouse(false) and ClosedFrame
            // change only on a real close.
            if (!IsOpen)
            {
                return;
            }
            _window.SetActive(false);
            GameApi.FreeMouse(false);
            // This starts at -1, so no frame matches it before the first close.
            ClosedFrame = Time.frameCount;
        }

        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            Transform parent = GUIManager.CustomGUIFront.transform;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            _window = gui.CreateWoodpanel(parent, centre, centre, Vector2.zero, Width, Height);
            _window.name = "SmartBuildDesignerPrompt";
            // The window is created hidden, so Build on its own never shows it; Show activates it.
            _window.SetActive(false);

            // The title is anchored to the top centre and sits 28 units below the top edge; the
            // question below it sits 68 units down.
            GameObject title = gui.CreateText("Designer box", _window.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -28f),
                gui.AveriaSerifBold, 20, gui.ValheimOrange, true, Color.black, 600f, 30f, false);
            title.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            GameObject text = gui.CreateText(
                "Save what is selected as a blueprint, discard it, turn the box off and keep the selection, or resize the box where it stands?",
                _window.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -68f),
                gui.AveriaSerif, 15, Color.white, true, Color.black, 600f, 40f, false);
            text.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            // Five buttons in one row, evenly spaced out:
            const float gap = 15f;
            // Every button closes the panel first and then hands over to the next step with the
            // local player.
            AddButton(0, gap, "Save...", () => { Close(); BlueprintSavePrompt.Show(Player.m_localPlayer); });
            AddButton(1, gap, "Discard", () => { Close(); DesignerSession.Discard(Player.m_localPlayer); });
            AddButton(2, gap, "Turn off", () => { Close(); DesignerSession.TurnOff(Player.m_localPlayer); });
            AddButton(3, gap, "Resize", () => { Close(); DesignerSession.StartResize(Player.m_localPlayer); });
            AddButton(4, gap, "Cancel", Close);
        }

        private static void AddButton(int index, float gap, string text, System.Action onClick)
        {
            // This is the button's centre from the left edge. Index 0 gives 15 + 0 + 55 = 70, and
            // index 4 gives 15 + 4 × 125 + 55 = 570. The last button's right edge is therefore
            // 625, which leaves a 15 gap to the 640 width.
            float left = gap + index * (ButtonWidth + gap) + ButtonWidth / 2f;
            GameObject button = GUIManager.Instance.CreateButton(text, _window.transform,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(left, 38f), ButtonWidth, ButtonHeight);
            // The action is wrapped in a lambda so that any System.Action, including the Close
            // method group, can be attached as a listener.
            button.GetComponent<Button>().onClick.AddListener(() => onClick());
        }
    }
}
