/*
 * Drives the plug-in from text commands. Start sets the BepInEx config folder and sends log lines
 * and HUD messages to the print callback. It then builds the world, adds every concrete
 * BaseUnityPlugin from the SmartBuild assembly and this one to a manager object, raises Jotunn's
 * prefab and GUI events, and equips the player with the hammer before a first frame. Run splits
 * each line into a verb and the rest and hands them to Command, which turns them into keys,
 * clicks, scrolls, camera moves, widget edits or printed read-outs. Start must run before Run,
 * because Command uses Player and the objects World.Create makes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SmartBuild.Example
{
    /// <summary>
    /// The host's part, as the game and BepInEx play it: makes the stand-in world, loads the plug-in,
    /// spawns the player with the Smart Hammer, runs the first frame, and turns typed commands into the
    /// player's keys, clicks and looks. Every command runs one frame unless it says otherwise.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Receives every line of output: command replies, plug-in log lines, and HUD messages
        /// prefixed with "&gt; ".
        /// </summary>
        private readonly Action<string> _print;

        public Host(Action<string> print) => _print = print;

        public Player Player { get; private set; }

        public void Start()
        {
            // Resolved to an absolute path under the working directory before any plug-in is
            // added, so anything a plug-in builds from Paths.ConfigPath while starting sees this
            // folder.
            Paths.ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
            _print("BepInEx config folder: " + Paths.ConfigPath);
            // Hooked before the plug-ins are added, so log lines they write while starting are
            // printed too.
            ManualLogSource.Written += _print;
            MessageHud.Shown += text => _print("> " + text);

            World.Create();
            var manager = new GameObject("BepInEx_Manager");
            // Scanning this assembly as well loads OtherMod beside SmartBuild, so its key binding
            // exists as a second plug-in's would.
            foreach (var assembly in new[] { Assembly.Load("SmartBuild"), typeof(Host).Assembly })
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                {
                    // Each concrete plug-in type found needs [BepInPlugin], whose GUID keys its
                    // entry in Chainloader.PluginInfos; a later type with the same GUID replaces
                    // the earlier entry.
                    var metadata = (BepInPlugin)type.GetCustomAttribute(typeof(BepInPlugin));
                    var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                    Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
                }
            // Raised once, after all plug-ins are added, so handlers they registered for these
            // Jotunn events run now: prefabs first, then GUI.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            GUIManager.RaiseCustomGUIAvailable();

            // Player is null until here, so Run must not be called before Start.
            Player = World.SpawnPlayer();
            var hammer = Player.GetInventory().AddItem("SmartHammer", 1, 1, 0, 0L, "");
            Player.EquipItem(hammer);
            Frame();
        }

        public void Run(string line)
        {
            // At most two parts, so "walk 1 2 3" gives the verb "walk" and the rest "1 2 3", with
            // the rest keeping its inner spaces.
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing and run no frame.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            string rest = words.Length > 1 ? words[1] : "";
            // Only input errors are caught. A bad number gives FormatException or
            // OverflowException, an unknown key name gives ArgumentException from Enum.Parse, and
            // too few coordinates, as in "aim 1 2", give IndexOutOfRangeException. Any other
            // exception leaves Run.
            try
            {
                if (!Command(words[0], rest)) _print("Unknown command: " + line);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
                _print("Could not run '" + line + "': " + ex.Message);
            }
        }

        private bool Command(string verb, string rest)
        {
            switch (verb)
            {
                // The key stays down across later commands until "release", so a held modifier
                // combines with later taps and clicks.
                case "hold": Control(rest).Press(); break;
                case "release": Control(rest).Release(); break;
                // Two frames in all: one here with the key down, then the shared frame after the
                // switch with it up.
                case "tap":
                    var key = Control(rest);
                    key.Press();
                    Frame();
                    key.Release();
                    break;
                // Click's single frame sees the button down; the release is only seen by the next
                // frame some later command runs.
                case "click": Click(UnityEngine.InputSystem.Mouse.current.leftButton); return true;
                case "middle": Click(UnityEngine.InputSystem.Mouse.current.middleButton); return true;
                case "scroll":
                    // The delta lasts exactly one frame and is reset to 0 so later frames do not
                    // keep scrolling.
                    ZInput.m_scrollDelta = Number(rest);
                    Frame();
                    ZInput.m_scrollDelta = 0f;
                    return true;
                case "aim": World.Look(Player, Point(rest)); break;
                case "walk":
                    // Re-aims at the point last looked at, so the camera turns from the new eye
                    // position toward the same target.
                    Player.transform.position = Point(rest);
                    World.Look(Player, Player.m_lookPoint);
                    break;
                case "select":
                    // Matches either the prefab's object name, such as "wood_floor", or its Piece
                    // name token, such as "$piece_woodfloor". No piece table in hand gives null
                    // and the message below.
                    var prefab = Player.m_buildPieces?.m_pieces.FirstOrDefault(p => p.name == rest || p.GetComponent<Piece>().m_name == rest);
                    if (prefab == null || !Player.SetSelectedPiece(prefab.GetComponent<Piece>())) _print("No piece '" + rest + "' in the build menu");
                    break;
                case "panel":
                    var button = Window()?.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>().text == rest);
                    if (button == null) _print("No button '" + rest + "' on screen");
                    else button.onClick.Invoke();
                    break;
                case "field":
                    // "field 2 My hut" sets the second field to "My hut"; with no text after the
                    // number, the field is cleared.
                    string[] parts = rest.Split(' ', 2);
                    var field = Widget<InputField>(parts[0]);
                    if (field == null) break;
                    field.text = parts.Length > 1 ? parts[1] : "";
                    // Setting text does not raise onEndEdit in Unity UI, so it is invoked here as
                    // if the player had finished typing.
                    field.onEndEdit.Invoke(field.text);
                    break;
                case "toggle":
                    var toggle = Widget<Toggle>(rest);
                    // The isOn setter raises onValueChanged when the value changes, as a click
                    // would.
                    if (toggle != null) toggle.isOn = !toggle.isOn;
                    break;
                case "equip":
                    // An item already carried whose drop prefab has this name is equipped first.
                    // Otherwise one is added, and a null from AddItem is taken to mean the game
                    // has no such item.
                    var carried = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == rest)
                        ?? Player.GetInventory().AddItem(rest, 1, 1, 0, 0L, "");
                    if (carried == null) _print("No item '" + rest + "' in the game");
                    else Player.EquipItem(carried);
                    break;
                case "type": TextInput.instance.Submit(rest); break;
                // With no yes/no popup open, these do nothing but still run the shared frame.
                case "yes": (UnifiedPopup.Current as YesNoPopup)?.m_yes(); break;
                case "no": (UnifiedPopup.Current as YesNoPopup)?.m_no(); break;
                case "frames":
                    // "frames 0" or a negative count runs no frame.
                    for (int i = int.Parse(rest); i > 0; i--) Frame();
                    return true;
                case "pieces": Pieces(); return true;
                case "inventory":
                    foreach (var item in Player.GetInventory().GetAllItems())
                        _print(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack);
                    return true;
                case "screen": ShowScreen(); return true;
                default: return false;
            }
            Frame();
            return true;
        }

        public void Frame() => PlayerLoop.RunFrame();

        private void Click(UnityEngine.InputSystem.Controls.ButtonControl button)
        {
            button.Press();
            Frame();
            button.Release();
        }

        // A key by its KeyCode name, as the Input System names it.
        private static UnityEngine.InputSystem.Controls.KeyControl Control(string name)
        {
            // KeyCode names become Input System names, e.g. "Return" to "Enter", "Alpha1" to
            // "Digit1", "LeftControl" to "LeftCtrl". Enum.Parse is case-sensitive here, so "space"
            // throws where "Space" works.
            string key = Enum.Parse<KeyCode>(name.Trim()).ToString()
                .Replace("Return", "Enter").Replace("Alpha", "Digit").Replace("Control", "Ctrl");
            return Keyboard.current[Enum.Parse<Key>(key)];
        }

        /// <summary>
        /// Invariant culture, so the decimal separator is always '.' whatever the machine's locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 Point(string text)
        {
            // Numbers past the third are ignored.
            float[] xyz = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }

        // The SmartBuild window on screen: the designer box's prompt or the control panel.
        private static GameObject Window() => GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>()
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == "SmartBuildDesignerPrompt" || g.name == "SmartBuildPanel");

        // The N-th field or toggle of the window on screen, or null with a line saying why.
        private T Widget<T>(string number) where T : Component
        {
            var widgets = Window()?.GetComponentsInChildren<T>();
            // Parsed before the window check, so a bad number throws even when no window is open.
            int n = int.Parse(number);
            if (widgets == null) _print("No window on screen");
            else if (n < 1 || n > widgets.Length) _print("No " + typeof(T).Name + " " + n + " in the window");
            else return widgets[n - 1];
            return null;
        }

        private void Pieces()
        {
            // Only pieces whose creator is this player are listed, so a ward built under another
            // creator id is left out.
            var pieces = ZNetScene.instance.BuiltPieces().Where(p => p.m_creator == Player.GetPlayerID()).ToList();
            _print(pieces.Count + " pieces built by you");
            int group = "smartbuild_group".GetStableHashCode();
            foreach (var piece in pieces)
            {
                // A piece with no stored group reads as 0 and is printed without one.
                long id = piece.GetComponent<ZNetView>().GetZDO().GetLong(group);
                // The colour is printed only when MaterialMan holds a _Color override for the
                // piece.
                string glow = MaterialMan.instance.TryGetValue(piece.gameObject, ShaderProps._Color, out var color) ? " glows " + color : "";
                _print(Utils.GetPrefabName(piece.gameObject) + " at " + piece.transform.position.ToString("0.##")
                    + (id != 0L ? " group " + id : "") + glow);
            }
        }

        private void ShowScreen()
        {
            var readout = GameObject.Find("SmartBuildReadout")?.GetComponent<Text>();
            if (readout != null) _print("Readout: " + readout.text);
            foreach (var label in GUI.Labels.Distinct()) _print("Label: " + label);
            var hud = Hud.instance;
            _print("Build HUD: " + hud.m_buildSelection.text + " | " + string.Join(", ", hud.m_requirementItems
                .Where(r => r.activeSelf).Select(r => r.GetComponent<Text>().text)));
            _print("Mouse: " + (Cursor.lockState == CursorLockMode.None ? "free" : "held by the game"));
            var window = Window();
            if (window != null)
            {
                _print("Window: " + string.Join(" | ", window.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text)));
                // Its labels, fields and toggles in order, each field and toggle with the number 'field' and 'toggle' take.
                int fields = 0, toggles = 0;
                // Numbering here matches Widget's, because both walk the window's active children
                // in the same order. Text inside a button or toggle is left out, since buttons are
                // listed above and each toggle prints its own label.
                _print("Contents: " + string.Join(" | ", window.GetComponentsInChildren<Component>().Select(c =>
                    c is InputField field ? "field " + ++fields + " [" + field.text + "]"
                    : c is Toggle toggle ? "toggle " + ++toggles + (toggle.isOn ? " [on] " : " [off] ") + toggle.GetComponentInChildren<Text>().text
                    : c is Text label && label.text != "" && label.GetComponentInParent<Button>() == null && label.GetComponentInParent<Toggle>() == null ? label.text
                    : null).Where(text => text != null)));
            }
            if (UnifiedPopup.Current is YesNoPopup popup) _print("Popup: " + popup.m_header + ": " + popup.m_text);
            if (TextInput.IsVisible()) _print("Text prompt: " + TextInput.instance.m_topic);
            _print("Player: " + (Player.RightItem != null ? Localization.instance.Localize(Player.RightItem.m_shared.m_name) : "hands empty")
                + ", emote " + (Player.m_emote ?? "none") + ", Guardian Power used " + Player.m_guardianPowerUses
                + " times, menu " + (Menu.IsVisible() ? "open" : "closed"));
        }
    }

    /// <summary>Another installed plug-in, with one key of its own, as players' setups have.</summary>
    [BepInPlugin("example.othermod", "OtherMod", "1.0.0")]
    public class OtherMod : BaseUnityPlugin
    {
        /// <summary>
        /// Binding in Awake puts the F9 key into this plug-in's configuration as soon as Start adds
        /// the component.
        /// </summary>
        private void Awake() => Config.Bind("Keys", "Toggle", KeyCode.F9, "The key that toggles OtherMod.");
    }
}
