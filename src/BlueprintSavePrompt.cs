/*
 * Gives a name to the current blueprint selection through the game's text prompt, using one shared
 * receiver. Show opens the prompt with a 40-character limit, and GetText fills it with the last
 * text entered. SetText saves through BlueprintSession.Save and shows the result to the player.
 * The text is cleared only when the result starts with "Saved", so a failed name shows up again
 * the next time the prompt opens.
 */
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// A naming prompt for <see cref="BlueprintSession.Save"/>. The entered
    /// text is kept until a save succeeds.
    /// </summary>
    internal class BlueprintSavePrompt : TextReceiver
    {
        private static readonly BlueprintSavePrompt Instance = new BlueprintSavePrompt();
        private static string _lastText = "";

        public static void Show(Player player)
        {
            if (TextInput.instance == null)
            {
                GameApi.Message(player, "Could not open the naming prompt, see the BepInEx log");
                Plugin.Log.LogError("Could not save a blueprint: TextInput.instance is null");
                return;
            }

            // Clears IMGUI keyboard focus before the prompt opens, so no IMGUI control still holds
            // it. A failure here is handled by Safe.Run and does not stop the prompt from opening.
            Safe.Run(() => UnityEngine.GUI.FocusControl(null), "GUI.FocusControl");
            TextInput.instance.RequestText(Instance, "Name this blueprint", 40);
        }

        public string GetText()
        {
            return _lastText;
        }

        public void SetText(string text)
        {
            _lastText = text;
            var message = BlueprintSession.Save(Player.m_localPlayer, text);
            GameApi.Message(Player.m_localPlayer, message);
            // The check is an ordinal prefix match on the returned message. Any other message
            // keeps the text for another try.
            if (message.StartsWith("Saved", System.StringComparison.Ordinal))
            {
                _lastText = "";
            }
        }
    }
}
