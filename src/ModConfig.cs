/*
 * ModConfig holds the mod's settings as BepInEx config entries in static fields, which are only
 * assigned when Init runs, so anything reading them must come after Init. Init switches off
 * per-change saving, binds every entry through BindAll, restores the saving flag even if binding
 * throws, and then writes the file once. Every entry goes through the Bind helpers. When one is
 * given an older section name, it copies a value the player changed there into the new section and
 * then removes the old definition.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SmartBuild
{
    internal static class ModConfig
    {
        /// <summary>
        /// Each field's key name, not the field name, is what identifies the setting in the file,
        /// so renaming a key string in BindAll would leave a player's saved value behind under the
        /// old key.
        /// </summary>
        public static ConfigEntry<KeyCode> GridModifier;
        public static ConfigEntry<KeyCode> GapModifier;
        public static ConfigEntry<KeyCode> UndoKey;
        public static ConfigEntry<KeyCode> KeyUp;
        public static ConfigEntry<KeyCode> KeyDown;
        public static ConfigEntry<KeyCode> KeyNudgeForward;
        public static ConfigEntry<KeyCode> KeyNudgeBack;
        public static ConfigEntry<KeyCode> KeyNudgeLeft;
        public static ConfigEntry<KeyCode> KeyNudgeRight;
        public static ConfigEntry<KeyCode> KeyNudgeRaise;
        public static ConfigEntry<KeyCode> KeyNudgeLower;
        public static ConfigEntry<float> NudgeStep;
        public static ConfigEntry<float> NudgeBigStep;
        public static ConfigEntry<KeyCode> KeyRotation;
        public static ConfigEntry<KeyCode> KeyRotationAxis;
        public static ConfigEntry<KeyCode> KeyStagger;
        public static ConfigEntry<KeyCode> KeyHold;
        public static ConfigEntry<KeyCode> KeyPanel;
        public static ConfigEntry<KeyCode> KeyTerrain;
        public static ConfigEntry<KeyCode> KeyBlueprintSelect;
        public static ConfigEntry<KeyCode> KeyDeleteBlueprint;
        public static ConfigEntry<KeyCode> KeyDesigner;
        public static ConfigEntry<float> DesignerMaxSize;
        public static ConfigEntry<bool> DesignerSelectsRepair;
        public static ConfigEntry<KeyCode> KeyBlueprintSave;
        public static ConfigEntry<KeyCode> AxisX;
        public static ConfigEntry<KeyCode> AxisZ;
        public static ConfigEntry<KeyCode> BigStepModifier;
        public static ConfigEntry<int> MaxGridSize;
        public static ConfigEntry<int> MaxCells;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<bool> ShowControlsHint;
        public static ConfigEntry<bool> PanelShowControls;
        public static ConfigEntry<float> MaxGap;
        public static ConfigEntry<float> GapStep;
        public static ConfigEntry<float> RotationStep;
        public static ConfigEntry<float> GapBigStep;
        public static ConfigEntry<float> RotationBigStep;
        public static ConfigEntry<float> StaggerStep;
        public static ConfigEntry<float> MaxStagger;
        public static ConfigEntry<int> PlacePerFrame;
        public static ConfigEntry<int> PreviewMaxCells;
        public static ConfigEntry<int> BigStep;
        public static ConfigEntry<float> HoldReach;
        public static ConfigEntry<float> SelectReach;

        // Section names.
        private const string Size = "Size";
        private const string Gap = "Gap";
        private const string Stagger = "Stagger";
        private const string Rotation = "Rotation";
        private const string Nudge = "Nudge";
        private const string Hold = "Hold";
        /// <summary>
        /// Section names are free text, so this one keeps its space; it only has to match between
        /// the Bind calls and the file.
        /// </summary>
        private const string Terrain = "Follow terrain";
        private const string Undo = "Undo";
        private const string Panel = "Control panel";
        private const string Blueprints = "Blueprints";
        private const string Modifiers = "Modifiers";
        private const string Display = "Display";
        private const string Performance = "Performance";

        /// <summary>
        /// Must run before anything reads the static entries; they stay null until BindAll has
        /// assigned them.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Bind all the keys with saving off, then save the file once.
            bool wasSaving = config.SaveOnConfigSet;

            // With saving on, each Bind and each carried-over value assignment would rewrite the
            // config file on its own; turning it off batches them into the single Save below.
            config.SaveOnConfigSet = false;

            try
            {
                // If BindAll throws, the finally still restores the flag, but the exception skips
                // the Save below, so nothing from this run is written.
                BindAll(config);
            }
            finally
            {
                config.SaveOnConfigSet = wasSaving;
            }

            // One write adds every newly bound key with its default and leaves out the old-section
            // keys that Bind removed.
            config.Save();
        }

        private static void BindAll(ConfigFile config)
        {
            // The fourth argument is the section this key used to live in ("Controls" or "Grid"),
            // or null when there is nothing to carry over.
            GridModifier = Bind(config, Modifiers, "GridModifier", "Controls", KeyCode.LeftControl,
                "Hold with the undo key to undo the last grid, or with the blueprint save key to save a blueprint. " +
                "Tap it on its own to switch the rotation key (R) between turning each piece and tilting the whole grid.");
            BigStepModifier = Bind(config, Modifiers, "BigStepModifier", "Controls", KeyCode.LeftShift,
                "Hold for bigger steps: size by BigStep instead of 1, and the gap, rotation and nudge by their own big step.");
            AxisX = Bind(config, Size, "AxisX", "Controls", KeyCode.X,
                "Hold, then press Up/Down or scroll, to change the width (X). " +
                "Hold together with the depth key to change the height (Y) instead. " +
                "Sitting is blocked while this is held with a piece showing.");
            AxisZ = Bind(config, Size, "AxisZ", "Controls", KeyCode.Z,
                "Hold, then press Up/Down or scroll, to change the depth (Z). " +
                "Hold together with the width key to change the height (Y) instead.");
            KeyUp = Bind(config, Size, "KeyUp", "Controls", KeyCode.UpArrow,
                "Grow the held axis (or its gap, stagger or rotation). Scrolling up does the same.");
            KeyDown = Bind(config, Size, "KeyDown", "Controls", KeyCode.DownArrow,
                "Shrink the held axis (or its gap, stagger or rotation). Scrolling down does the same.");
            // The AcceptableValueRange makes BepInEx clamp out-of-range values, so a BigStep of 60
            // typed into the file reads back as 50.
            BigStep = Bind(config, Size, "BigStep", "Grid", 10,
                new ConfigDescription("Size change per key press while the big step modifier is held.",
                    new AcceptableValueRange<int>(2, 50)));
            MaxGridSize = Bind(config, Size, "MaxGridSize", "Grid", 100,
                new ConfigDescription("Largest size along any one axis (width, height or depth). Can be raised to 1000.",
                    new AcceptableValueRange<int>(1, 1000)));
            // The range caps the setting at 1,000,000; the default of 100,000 sits well below
            // that, as the description warns.
            MaxCells = Bind(config, Size, "MaxCells", "Grid", 100000,
                new ConfigDescription("Largest total number of pieces in one placement. Can be raised to 1,000,000, but that many pieces takes minutes to place, cannot be cancelled and makes a world heavy.",
                    new AcceptableValueRange<int>(1, 1000000)));
            GapModifier = Bind(config, Gap, "GapModifier", "Controls", KeyCode.G,
                "Hold together with the width key (X), the depth key (Z), or both (height), and press Up/Down or scroll, to change the gap on that axis instead of the size.");
            // The key is "GapIncrement" while the field is GapStep; the file knows only the key,
            // so a player's saved value stays attached to it.
            GapStep = Bind(config, Gap, "GapIncrement", "Grid", 0.1f,
                new ConfigDescription("Gap change per key press, in meters.", new AcceptableValueRange<float>(0.01f, 5f)));
            GapBigStep = Bind(config, Gap, "GapBigStep", "Grid", 0.5f,
                new ConfigDescription("Gap change per key press while the big step modifier (Shift) is held, in meters.",
                    new AcceptableValueRange<float>(0.01f, 10f)));
            // The range is 0 to 50 because this is a magnitude; the description applies it to gaps
            // in both directions.
            MaxGap = Bind(config, Gap, "MaxGap", "Grid", 10f,
                new ConfigDescription("Largest gap between pieces, in meters, either direction (negative overlaps them).",
                    new AcceptableValueRange<float>(0f, 50f)));
            KeyStagger = Bind(config, Stagger, "KeyStagger", "Controls", KeyCode.B,
                "Hold together with the width key (X) to stagger along X, the depth key (Z) along Z, or both to stagger up (Y), and press Up/Down or scroll: " +
                "each piece shifts a little further than the one before, along whichever way the grid runs.");
            StaggerStep = Bind(config, Stagger, "StaggerStep", "Grid", 0.25f,
                new ConfigDescription("Stagger change per key press, in meters.", new AcceptableValueRange<float>(0.05f, 2f)));
            MaxStagger = Bind(config, Stagger, "MaxStagger", "Grid", 10f,
                new ConfigDescription("Largest stagger per row, column or layer, in meters (either direction).",
                    new AcceptableValueRange<float>(0.25f, 50f)));
            // This same key is checked by HolsterBlockPatch, which blocks the holster while it is
            // held in place mode.
            KeyRotation = Bind(config, Rotation, "KeyRotation", "Controls", KeyCode.R,
                "Hold, then press Up/Down or scroll, to turn each piece a bit more than the one before it (pieces stay flush): " +
                "alone about the vertical (yaw), with the width key (X) about X (pitch), with the depth key (Z) about Z (roll), " +
                "along whichever way the grid runs. Vanilla's holster is blocked while this is held with a piece showing.");
            KeyRotationAxis = Bind(config, Rotation, "KeyRotationAxis", "Controls", KeyCode.T,
                "Choose which axis the rotation key turns (D77): auto (columns if the grid is more than one wide, else rows, else layers), then columns (X), rows (Z), layers (Y). " +
                "Each press says the new choice on screen; the readout shows it.");
            // The key "RotationIncrement" differs from the field name RotationStep, for the same
            // reason as GapIncrement.
            RotationStep = Bind(config, Rotation, "RotationIncrement", "Grid", 0.5f,
                new ConfigDescription("Degrees added per piece for each key press of the rotation control.", new AcceptableValueRange<float>(0.05f, 45f)));
            RotationBigStep = Bind(config, Rotation, "RotationBigStep", "Grid", 5f,
                new ConfigDescription("Degrees added per piece for each key press of the rotation control while the big step modifier (Shift) is held.",
                    new AcceptableValueRange<float>(0.05f, 45f)));
            // UpArrow is also KeyUp's default; the description separates the two by whether an
            // axis or rotation key is held. This entry and KeyNudgeBack pass null, so they carry
            // nothing over from an old section.
            KeyNudgeForward = Bind(config, Nudge, "KeyNudgeForward", null, KeyCode.UpArrow,
                "Nudge the held grid away from the camera (D59). Only while no axis or rotation key is held. " +
                "Nudging a grid that is not held yet holds it first.");
            KeyNudgeBack = Bind(config, Nudge, "KeyNudgeBack", null, KeyCode.DownArrow,
                "Nudge the held grid towards the camera.");
            KeyNudgeLeft = Bind(config, Nudge, "KeyNudgeLeft", "Controls", KeyCode.LeftArrow,
                "Nudge the held grid left.");
            KeyNudgeRight = Bind(config, Nudge, "KeyNudgeRight", "Controls", KeyCode.RightArrow,
                "Nudge the held grid right.");
            KeyNudgeRaise = Bind(config, Nudge, "KeyNudgeRaise", "Controls", KeyCode.PageUp,
                "Nudge the held grid straight up.");
            KeyNudgeLower = Bind(config, Nudge, "KeyNudgeLower", "Controls", KeyCode.PageDown,
                "Nudge the held grid straight down.");
            NudgeStep = Bind(config, Nudge, "NudgeStep", "Grid", 0.1f,
                new ConfigDescription("How far one nudge moves a held grid, in meters.", new AcceptableValueRange<float>(0.01f, 5f)));
            NudgeBigStep = Bind(config, Nudge, "NudgeBigStep", "Grid", 1f,
                new ConfigDescription("How far one nudge moves a held grid while the big step modifier (Shift) is held, in meters.",
                    new AcceptableValueRange<float>(0.01f, 20f)));
            KeyHold = Bind(config, Hold, "KeyHold", "Controls", KeyCode.H,
                "Hold: press to freeze the grid or blueprint where it is (so you can walk around and look), press again to release.");
            HoldReach = Bind(config, Hold, "HoldReach", null, 100f,
                new ConfigDescription("How far away (in meters) you can still place a held grid or blueprint. " +
                    "It also has to be inside the area the game has loaded around you, whatever this is set to.", new AcceptableValueRange<float>(5f, 1000f)));
            KeyTerrain = Bind(config, Terrain, "KeyTerrain", "Controls", KeyCode.L,
                "Press to turn follow terrain on or off: each piece in the grid then rises and falls with the ground under it instead of staying level with the first piece.");
            // Z is also AxisZ's default; the description ties undo to the grid modifier (Ctrl)
            // being held as well.
            UndoKey = Bind(config, Undo, "UndoKey", "Controls", KeyCode.Z,
                "Press together with the grid modifier (Ctrl) to undo the last grid.");
            KeyPanel = Bind(config, Panel, "KeyPanel", "Controls", KeyCode.K,
                "Press to open or close the control panel, where the size, gap, rotation and stagger can be typed in. The mouse is freed while it is open.");
            // GuardianPowerBlockPatch reads this key to block Guardian Power while it is held in
            // place mode.
            KeyBlueprintSelect = Bind(config, Blueprints, "KeyBlueprintSelect", "Controls", KeyCode.F,
                "While building, aim at a built piece and press this to add it to (or remove it from) the blueprint " +
                "you are putting together. Hold Shift to do the whole group it was placed with, or Alt for it and every piece connected to it. " +
                "This is vanilla's Guardian Power key, so Guardian Power is blocked while you are building.");
            KeyBlueprintSave = Bind(config, Blueprints, "KeyBlueprintSave", "Controls", KeyCode.S,
                "Press together with the grid modifier (Ctrl) to name and save the current blueprint selection - the same as the K panel's Save... button.");
            KeyDeleteBlueprint = Bind(config, Blueprints, "KeyDeleteBlueprint", "Controls", KeyCode.Delete,
                "With a saved blueprint selected in the build menu (its ghost showing), press this to delete it.");
            KeyDesigner = Bind(config, Blueprints, "KeyDesigner", null, KeyCode.J,
                "Designer box (D74): tap to start a box that follows the piece you are aiming (its corner at the piece's lowest corner), tap again (or place a piece) to set it down " +
                "(everything inside it joins the blueprint selection; F still works). A tap on a set-down box asks: Save, Discard or Turn off. " +
                "Hold it to turn the box off (the selection is kept). While it follows, the width / depth / height keys resize it.");
            DesignerMaxSize = Bind(config, Blueprints, "DesignerMaxSize", null, 64f,
                new ConfigDescription("The largest the designer box can be on each side, in meters.", new AcceptableValueRange<float>(8f, 256f)));
            DesignerSelectsRepair = Bind(config, Blueprints, "DesignerSelectsRepair", null, true,
                "Starting the designer box (D76) switches the hammer to Repair, so no piece ghost shows or gets placed while you aim the box; " +
                "the piece you had comes back when the box is set down. Off: the box follows whatever piece is selected.");
            SelectReach = Bind(config, Blueprints, "SelectReach", null, 50f,
                new ConfigDescription("How far away (in meters) F, Shift+F and Alt+F can select a built piece, and middle-click can delete a selection.", new AcceptableValueRange<float>(2f, 200f)));
            ShowHud = Bind(config, Display, "ShowHud", null, true,
                "Show SmartBuild's on-screen readout (size, gap, piece count, blocked) and controls legend while a piece is showing. " +
                "The K panel, the ghost preview and the outline are not affected. Turn it on or off in the K panel.");
            ShowControlsHint = Bind(config, Display, "ShowControlsHint", "Grid", true,
                "Show the controls legend on the left of the screen while the hammer shows a piece (only when ShowHud is also on).");
            PanelShowControls = Bind(config, Display, "PanelShowControls", null, true,
                "Show the list of every shortcut in the right-hand column of the K panel. Turn it off for a narrower panel; the K panel has a checkbox for it.");
            PlacePerFrame = Bind(config, Performance, "PlacePerFrame", null, 25,
                new ConfigDescription("Pieces spawned per frame when placing a grid.", new AcceptableValueRange<int>(1, 500)));
            PreviewMaxCells = Bind(config, Performance, "PreviewMaxCells", null, 400,
                new ConfigDescription("Largest grid drawn as real ghost pieces. Bigger grids show an outline.", new AcceptableValueRange<int>(1, 2000)));
        }

        /// <summary>
        /// A convenience overload that wraps a plain text description in a ConfigDescription
        /// without an acceptable-value range.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, string oldSection,
            T defaultValue, string description)
        {
            return Bind(config, section, key, oldSection, defaultValue,
                new ConfigDescription(description));
        }

        /// <summary>
        /// Binds the entry in its current section and, if oldSection is given, migrates and drops
        /// the same key from that section. Both bindings use the same type and default, so the
        /// comparisons below are like for like.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, string oldSection,
            T defaultValue, ConfigDescription description)
        {
            // Binding the new definition first reads whatever the file already holds for it, or
            // the default when the key is absent.
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);

            if (oldSection == null)
            {
                return entry;
            }

            // Older settings lived under the old section names.
            // Carry a player's value over if they changed it there, so they do not quietly
            // lose it - and then drop the old section.
            ConfigDefinition oldDefinition = new ConfigDefinition(oldSection, key);
            // Binding the old definition picks up any value still stored under the old section; if
            // the file has none, this is just the default.
            ConfigEntry<T> oldEntry = config.Bind(oldDefinition, defaultValue);
            // The default comparer works for the KeyCode, int, float and bool entries used here;
            // floats are compared exactly.
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;

            // The old value is copied only when it differs from the default and the new entry
            // still holds the default. Example: the file has Controls.KeyRotation = Q and no
            // Rotation.KeyRotation, so the new entry reads R and the old reads Q, and the new one
            // becomes Q. If the new section already holds a non-default value, that value wins. A
            // new entry explicitly set to the default still takes a non-default old value.
            if (!comparer.Equals(oldEntry.Value, defaultValue) && comparer.Equals(entry.Value, defaultValue))
            {
                // Assigning Value raises the entry's change event; with saving off during Init,
                // this does not write the file.
                entry.Value = oldEntry.Value;
            }

            // The old definition is removed whether or not a value was carried over, so the later
            // Save no longer writes it.
            config.Remove(oldDefinition);
            return entry;
        }
    }
}
