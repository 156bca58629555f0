using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace SmartBuild {
    /// <summary>
    /// Entry point: sets up the config, the Smart Hammer, the panel and the blueprints, patches the
    /// game, then handles the keys each frame while the Smart Hammer is out in build mode.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin {
        public const string PluginGuid = "com.mivoto.smartbuild";
        public const string PluginName = "SmartBuild";
        public const string PluginVersion = "1.21.0";

        /// <summary>
        /// With these two values a held key fires on the press, again 0.4 s later, then every 0.07
        /// s after that, about 14 times a second.
        /// </summary>
        private const float InitialRepeatDelay = 0.4f;
        private const float RepeatInterval = 0.07f;

        /// <summary>
        /// Set in Awake. Other classes start their coroutines on it.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Set once R has adjusted something during the current hold. Read when R is let go to
        /// decide whether that was a holster tap.
        /// </summary>
        internal static bool RotationAdjusted { get; private set; }

        // The problems LogOnce has already logged, by key.
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private bool _keyClashesChecked;
        private KeyCode _repeatKey;
        private float _repeatAt;
        private bool _rotateHeldLast;
        private bool _ctrlHeldLast;

        // Whether every key seen since you pressed CTRL has been CTRL itself. A chord with R
        // presses one of our keys, so it is never a tap: that is what stops it switching the
        // rotation mode and announcing the switch over a normal axis-rotate.
        private bool _ctrlTapClean;
        // The moment Designer was first pressed, -1 when it is not down.
        private float _designerDownAt = -1f;
        // Whether a hold already turned the Designer off, so the hold doesn’t fire a second time
        // while the key is still down.
        private bool _designerHoldFired;
        // The axis the last frame's rotation was about, so we can say when holding R starts
        // turning the piece about a different one.
        private GridAxis _lastRotationAxis;
        /// <summary>
        /// Whether the grid ran along the last axis. Passed to GridState.AnnounceAxisChange next
        /// frame with the last axis.
        /// </summary>
        private bool _lastRotationAxisRan;

        private void Awake() {
            Instance = this;
            Log = Logger;
            ModConfig.Init(Config);
            // Each setup step has its own try, so one failing still lets the others and the
            // Harmony patching run.
            try { SmartHammer.Init(); }
            catch (Exception ex) { Log.LogError("Could not set up the Smart Hammer: " + ex); }
            try { ControlPanel.Init(); }
            catch (Exception ex) { Log.LogError("Could not set up the SmartBuild panel: " + ex); }
            try { BlueprintLibrary.Load(); }
            catch (Exception ex) { Log.LogError("Could not load the saved blueprints: " + ex); }
            // Harmony skips a patch class that fails and keeps the rest, instead of aborting the
            // whole assembly when one target has moved.
            var harmony = new Harmony(PluginGuid);
            var applied = new List<string>();
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) {
                // Only classes with [HarmonyPatch] declared directly on them are patched.
                // Inherited attributes are not looked at.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try {
                    harmony.CreateClassProcessor(type).Patch();
                    applied.Add(type.Name);
                } catch (Exception ex) { Log.LogError("Failed to apply " + type.Name + ": " + ex); }
            }
            Log.LogInfo("Applied " + applied.Count + " patches: " + string.Join(", ", applied));
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        // Logs each distinct problem once. Per-frame errors would bury the log file.
        internal static void LogOnce(string key, string message) {
            if (Logged.Add(key)) Log.LogError(message);
        }

        private void Update() {
            try {
                var player = Player.m_localPlayer;

                // Runs once per game launch, on the first frame a local player exists, because
                // registering the blueprints needs that player. It is never reset on logout.
                if (!_keyClashesChecked && player != null) {
                    _keyClashesChecked = true;
                    KeyConflicts.Report();
                    BlueprintPieces.RegisterAll(BlueprintLibrary.All, player);
                }

                SmartHammer.Sync();

                // Putting the hammer away or leaving build mode drops every piece of SmartBuild
                // state, so nothing carries over to the next time it comes out.
                if (player == null || !player.InPlaceMode() || !SmartHammer.Equipped(player)) {
                    GridPreview.Hide();
                    ControlPanel.Close();
                    DesignerPrompt.Close();
                    GridHold.Release();
                    GridState.ResetAll();
                    Wheel.Discard();
                    BlueprintSession.Clear();
                    BlueprintPlacer.Disarm();
                    // An R press that takes the hammer out is not the holster tap.
                    RotationAdjusted = _rotateHeldLast = Keys.Held(ModConfig.KeyRotation.Value);
                    return;
                }
                // Passing false clears a Designer press without acting on it, so a press that
                // began before a menu opened does nothing when it is let go.
                if (UiBlocking()) {
                    ControlPanel.Close();
                    TrackDesignerKey(player, false);
                    DesignerPrompt.Close();
                    return;
                }

                // While the Designer prompt is open, only Escape is handled. Every other key is
                // ignored.
                if (DesignerPrompt.IsOpen) {
                    TrackDesignerKey(player, false);
                    BlueprintSession.Highlight();
                    if (Keys.Down(KeyCode.Escape)) DesignerPrompt.Close();
                    return;
                }

                // Must run every frame, so holding R stays recognised until it is let go.
                TrackRotationHold(player);
                // CTRL taps are not tracked while the panel takes typing, so they never switch the
                // rotation mode then.
                if (!ControlPanel.Typing) TrackCtrlTap(player);
                BlueprintSession.Highlight();
                // The Designer key only acts while the panel is closed. Otherwise its press is
                // dropped on release.
                TrackDesignerKey(player, !ControlPanel.IsOpen);
                DesignerSession.Update(player);
                // Runs before the panel check so the axis hint stays current while the panel is
                // open.
                TrackRotationAxis(player);

                if (ControlPanel.IsOpen) {
                    ControlPanel.Refresh();
                    if (Keys.Down(ModConfig.KeyPanel.Value) && !ControlPanel.Typing) ControlPanel.Close();
                    // With the panel open, this save shortcut and the panel key are the only keys
                    // honoured.
                    if (Keys.Held(ModConfig.GridModifier.Value) && Keys.Down(ModConfig.KeyBlueprintSave.Value))
                        BlueprintSavePrompt.Show(player);
                    return;
                }

                HandleKeys(player);
            } catch (Exception ex) {
                // Every failure in here shares one log key, so only the first exception of the
                // session is written.
                LogOnce("update", "Key handling failed: " + ex);
            }
        }

        // Tapping CTRL switches between the two rotation modes. The modifier is only a modifier
        // while it is held, so this watches for CTRL being let go without any other key having
        // gone down in between. R is itself a grid key, so keeping it held with a wheel would
        // otherwise make every one of those an accidental mode switch.
        private void TrackCtrlTap(Player player) {
            bool ctrlHeld = Keys.Held(ModConfig.GridModifier.Value);
            // On the frame CTRL goes down, the tap counts only if no other key is already held.
            // Holding R and then pressing CTRL is never a tap.
            if (ctrlHeld && !_ctrlHeldLast) _ctrlTapClean = !Keys.AnyOtherThanCtrlHeld();
            else if (ctrlHeld && Keys.AnyOtherThanCtrlHeld()) _ctrlTapClean = false;
            else if (!ctrlHeld && _ctrlHeldLast && _ctrlTapClean) {
                // Only reached on the release frame of a clean tap. Holding CTRL any length of
                // time without another key still counts.
                GridState.ToggleTiltMode();
                string rotation = GridPreview.KeyName(ModConfig.KeyRotation.Value);
                string ctrl = GridPreview.KeyName(ModConfig.GridModifier.Value);
                string held = " (+ " + GridPreview.KeyName(ModConfig.AxisX.Value)
                    + " / " + GridPreview.KeyName(ModConfig.AxisZ.Value) + ")";
                GameApi.Message(player, GridState.TiltMode
                    ? "Switched to whole-grid tilt: hold " + rotation + held + " and press Up / Down to tilt every piece together. Tap " + ctrl + " for per-piece rotation"
                    : "Switched to per-piece rotation: hold " + rotation + held + " and press Up / Down to turn each piece a bit more than the last. Tap " + ctrl + " for whole-grid tilt");
            }
            _ctrlHeldLast = ctrlHeld;
        }

        // Tapping Designer opens the editor, holding it (half a second) turns it off.
        private void TrackDesignerKey(Player player, bool active) {
            if (active && Keys.Held(ModConfig.KeyDesigner.Value)) {
                if (_designerDownAt < 0f) {
                    _designerDownAt = Time.time;
                    _designerHoldFired = false;
                } else if (!_designerHoldFired && Time.time - _designerDownAt >= DesignerSession.HoldToRemoveSeconds) {
                    _designerHoldFired = true;
                    DesignerSession.TurnOff(player);
                }
            } else if (_designerDownAt >= 0f) {
                // Acted on the release rather than the press, so holding the key to turn the
                // editor off doesn't also open it.
                if (active && !_designerHoldFired) DesignerSession.OnKey(player);
                // -1 marks the key as up, so the next press starts a fresh timing.
                _designerDownAt = -1f;
            }
        }

        // Keeps the shortcut's hint in step with the axis R really turns the piece about.
        private void TrackRotationAxis(Player player) {
            GridAxis axis = GridState.RotationAxis;
            // Only announced in auto-axis mode, outside tilt mode, and while a grid is active. A
            // fixed choice never changes by itself.
            if (GridState.RotationAxisChoice == null && !GridState.TiltMode && GridState.IsGrid
                && GridState.AnnounceAxisChange(_lastRotationAxis, _lastRotationAxisRan, axis)) {
                GameApi.Message(player, GridPreview.KeyName(ModConfig.KeyRotation.Value) + " now turns "
                    + GridState.AxisLabel(axis) + " (was " + GridState.AxisLabel(_lastRotationAxis)
                    + "). " + GridPreview.KeyName(ModConfig.KeyRotationAxis.Value) + " picks the axis");
            }
            // Updated every frame, even with no message, so switching back to auto doesn't
            // announce an old change.
            _lastRotationAxis = axis;
            _lastRotationAxisRan = GridState.AxisRuns(axis);
        }

        // Tapping R on its own puts the hammer away; holding it to adjust the rotation leaves
        // the weapon alone.
        private void TrackRotationHold(Player player) {
            bool rotateHeld = Keys.Held(ModConfig.KeyRotation.Value);
            // A new press clears the flag. Any wheel or Up/Down step while R is held sets it
            // again, and then the release doesn't holster.
            if (rotateHeld && !_rotateHeldLast) RotationAdjusted = false;
            else if (!rotateHeld && _rotateHeldLast && !RotationAdjusted) GameApi.Holster(player);
            _rotateHeldLast = rotateHeld;
        }

        private void HandleKeys(Player player) {
            // Letting go of the select key ends a drag-select.
            if (BlueprintSession.Sweeping) {
                if (Keys.Held(ModConfig.KeyBlueprintSelect.Value)) BlueprintSession.SweepStep(player);
                else BlueprintSession.EndSweep(player);
            }

            // Only the first match in this chain acts in a frame, so the CTRL combinations are
            // checked before the plain keys.
            if (Keys.Held(ModConfig.GridModifier.Value) && Keys.Down(ModConfig.UndoKey.Value)) {
                PlacementHistory.Undo(player);
            } else if (Keys.Held(ModConfig.GridModifier.Value) && Keys.Down(ModConfig.KeyBlueprintSave.Value)) {
                BlueprintSavePrompt.Show(player);
            } else if (Keys.Down(ModConfig.KeyPanel.Value)) {
                ControlPanel.Toggle();
            } else if (Keys.Down(ModConfig.KeyRotationAxis.Value)) {
                GridState.CycleRotationAxis();
                // Records the axis chosen here, so TrackRotationAxis doesn't announce the same
                // change again next frame.
                _lastRotationAxis = GridState.RotationAxis;
                _lastRotationAxisRan = GridState.AxisRuns(_lastRotationAxis);
                string key = GridPreview.KeyName(ModConfig.KeyRotation.Value);
                GameApi.Message(player, GridState.RotationAxisChoice == null
                    ? key + " turns: auto (whichever way the grid runs, now " + GridState.AxisLabel(GridState.RotationAxis) + ")"
                    : key + " turns: " + GridState.AxisLabel(GridState.RotationAxis) + ", whatever the grid's size");
            } else if (Keys.Down(ModConfig.KeyTerrain.Value)) {
                GridState.SetFollowTerrain(!GridState.FollowTerrain);
                GameApi.Message(player, "Follow terrain: " + (GridState.FollowTerrain ? "on" : "off"));
            } else if (Keys.Down(ModConfig.KeyHold.Value)) {
                GridHold.Toggle(player);
            } else if (Keys.Down(ModConfig.KeyBlueprintSelect.Value)) {
                // Select key: with Alt held it grows the selection, otherwise it selects.
                if (Keys.Held(KeyCode.LeftAlt) || Keys.Held(KeyCode.RightAlt)) BlueprintSession.OnGrowKey(player);
                else BlueprintSession.OnSelectKey(player, Keys.Held(ModConfig.BigStepModifier.Value));
            } else if (Keys.Down(ModConfig.KeyDeleteBlueprint.Value)) {
                BlueprintSession.OnDeleteKey(player);
            } else {
                bool rotateHeld = Keys.Held(ModConfig.KeyRotation.Value);
                bool tiltHeld = rotateHeld && GridState.TiltMode;
                // Without R or an axis key the wheel isn't ours, so drop what it gathered.
                if (!rotateHeld && !AxisKeyHeld()) {
                    Wheel.Discard();
                    // The nudge keys are ignored while the gap or stagger key is held, so those
                    // keys can be pressed first without moving the piece.
                    if (!Keys.Held(ModConfig.GapModifier.Value) && !Keys.Held(ModConfig.KeyStagger.Value)) HandleNudge(player);
                    return;
                }

                int direction = 0;
                if (Pressed(ModConfig.KeyUp.Value)) direction = 1;
                // If Up and Down fire in the same frame, Down wins.
                if (Pressed(ModConfig.KeyDown.Value)) direction = -1;
                // The wheel is used only when no key fired this frame. It gives ±1 once enough
                // scroll has built up past the game's threshold.
                if (direction == 0) direction = Wheel.Take(player.m_scrollAmountThreshold);
                if (direction == 0) return;

                if (tiltHeld) {
                    RotationAdjusted = true;
                    bool big = Keys.Held(ModConfig.BigStepModifier.Value);
                    // For example, scrolling down (direction -1) with RotationStep 15 gives -15.
                    // With the big-step modifier held it gives -RotationBigStep.
                    float step = direction * (big ? ModConfig.RotationBigStep.Value : ModConfig.RotationStep.Value);
                    GridState.AdjustTilt(GridState.TiltTarget(Keys.Held(ModConfig.AxisX.Value), Keys.Held(ModConfig.AxisZ.Value)), step);
                } else if (rotateHeld) {
                    RotationAdjusted = true;
                    bool big = Keys.Held(ModConfig.BigStepModifier.Value);
                    float step = direction * (big ? ModConfig.RotationBigStep.Value : ModConfig.RotationStep.Value);
                    var rotation = GridState.RotationTarget(Keys.Held(ModConfig.AxisX.Value), Keys.Held(ModConfig.AxisZ.Value));
                    GridState.AdjustTurn(rotation.Item1, rotation.Item2, step);
                } else {
                    // Which combination of keys is held decides which axis is being changed,
                    // so the direction and the gap or stagger key can all be held together.
                    bool x = Keys.Held(ModConfig.AxisX.Value);
                    // We only get here with an axis key held, so exactly one of height, width and
                    // altitude below is true.
                    bool z = Keys.Held(ModConfig.AxisZ.Value);
                    // Both at once changes the height.
                    bool height = x && z;
                    bool width = x && !z;
                    bool altitude = z && !x;

                    if (Keys.Held(ModConfig.KeyStagger.Value)) {
                        GridState.AdjustStagger(GridState.StaggerTarget(x, z), direction * ModConfig.StaggerStep.Value);
                    } else if (Keys.Held(ModConfig.GapModifier.Value)) {
                        // A gap only exists between two pieces, so a 1-piece axis has nothing
                        // to open up and the key warns instead of adding one gap to nothing.
                        if (!(width && GridState.HasGapAxis(0)) && !(height && GridState.HasGapAxis(1)) && !(altitude && GridState.HasGapAxis(2))) {
                            // The message names the axis being changed: Width for the X key,
                            // Height for both keys, Depth for the Z key.
                            GameApi.Message(player, (width ? "Width" : height ? "Height" : "Depth") + " is 1 piece, so there is no gap to set. Add pieces on that axis first");
                        } else {
                            float change = direction * (Keys.Held(ModConfig.BigStepModifier.Value) ? ModConfig.GapBigStep.Value : ModConfig.GapStep.Value);
                            GridState.AdjustGap(width ? change : 0f, height ? change : 0f, altitude ? change : 0f);
                        }
                    } else if (DesignerSession.CanResize) {
                        // While the Designer allows resizing, it takes the size change instead of
                        // the grid.
                        DesignerSession.Resize(width ? direction : 0, height ? direction : 0, altitude ? direction : 0, Keys.Held(ModConfig.BigStepModifier.Value));
                    } else {
                        // For example, with BigStep 5, the modifier held and the wheel down, each
                        // axis being changed shrinks by 5 pieces.
                        int change = direction * (Keys.Held(ModConfig.BigStepModifier.Value) ? ModConfig.BigStep.Value : 1);
                        GridState.AdjustSize(width ? change : 0, height ? change : 0, altitude ? change : 0);
                    }
                }
            }
        }

        // Moves the held piece one click with the nudge keys.
        private void HandleNudge(Player player) {
            int forward = 0, right = 0, raise = 0;
            // One direction per frame. The first key in this list that fires wins, and the rest
            // are not read.
            if (Pressed(ModConfig.KeyNudgeForward.Value)) forward = 1;
            else if (Pressed(ModConfig.KeyNudgeBack.Value)) forward = -1;
            else if (Pressed(ModConfig.KeyNudgeRight.Value)) right = 1;
            else if (Pressed(ModConfig.KeyNudgeLeft.Value)) right = -1;
            else if (Pressed(ModConfig.KeyNudgeRaise.Value)) raise = 1;
            else if (Pressed(ModConfig.KeyNudgeLower.Value)) raise = -1;
            if (forward == 0 && right == 0 && raise == 0) return;
            float step = Keys.Held(ModConfig.BigStepModifier.Value) ? ModConfig.NudgeBigStep.Value : ModConfig.NudgeStep.Value;
            GridHold.Nudge(player, right, forward, raise, step);
        }

        /// <summary>
        /// Also used by Wheel to decide whether the scroll belongs to SmartBuild.
        /// </summary>
        internal static bool AxisKeyHeld() =>
            SmartHammer.Equipped(Player.m_localPlayer) && (Keys.Held(ModConfig.AxisX.Value) || Keys.Held(ModConfig.AxisZ.Value));

        // True on the first press and then while the key is held, at a repeat rate.
        private bool Pressed(KeyCode key) {
            if (Keys.Down(key)) {
                _repeatKey = key;
                _repeatAt = Time.unscaledTime + InitialRepeatDelay;
                return true;
            }
            if (Keys.Held(key) && _repeatKey == key && Time.unscaledTime >= _repeatAt) {
                _repeatAt = Time.unscaledTime + RepeatInterval;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True while the menu, console, a text input, chat or the build search has focus. The
        /// hotkeys stand down for all of these.
        /// </summary>
        private static bool UiBlocking() =>
            Safe(() => Menu.IsVisible())
            || Safe(() => Console.IsVisible())
            || Safe(() => TextInput.IsVisible())
            || Safe(() => Chat.instance != null && Chat.instance.HasFocus())
            || Safe(() => GameApi.BuildSearchFocused());

        // A UI state check that throws shouldn't mean the hotkeys stop working.
        private static bool Safe(Func<bool> check) {
            // A check that throws counts as not blocking. The failure is logged once under one
            // shared key.
            try { return check(); } catch (Exception ex) { LogOnce("ui", "UI state check unavailable: " + ex.Message); return false; }
        }

        private void OnGUI() {
            // Errors are logged once, since OnGUI can run several times a frame.
            try { GridPreview.Draw(Player.m_localPlayer); }
            catch (Exception ex) { LogOnce("gui", "Readout failed: " + ex); }
        }
    }
}
