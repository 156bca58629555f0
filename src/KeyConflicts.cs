using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// Spots a key bound both to SmartBuild and to another loaded mod's binding, and logs it.
    /// Nothing here changes a binding: which of the two to change cannot be known here.
    /// </summary>
    internal static class KeyConflicts
    {
        /// <summary>Logs every clash found, or that there is none.</summary>
        public static void Report()
        {
            // Ours, and what each one is for — so a clash can say which part clashes.
            Dictionary<KeyCode, string> mine = new Dictionary<KeyCode, string>();

            // When two of our settings share a key, the first one added keeps the label, so this
            // order decides which one a clash names.
            Add(mine, ModConfig.AxisX.Value, "width key (AxisX)");
            Add(mine, ModConfig.AxisZ.Value, "depth key (AxisZ)");
            Add(mine, ModConfig.KeyRotation.Value, "rotation key");
            Add(mine, ModConfig.KeyRotationAxis.Value, "rotation axis key");
            Add(mine, ModConfig.KeyStagger.Value, "stagger key");
            Add(mine, ModConfig.KeyHold.Value, "Hold key");
            Add(mine, ModConfig.KeyPanel.Value, "control panel key");
            Add(mine, ModConfig.KeyTerrain.Value, "follow terrain key");
            Add(mine, ModConfig.KeyBlueprintSelect.Value, "blueprint select key");
            Add(mine, ModConfig.KeyDeleteBlueprint.Value, "blueprint delete key");
            Add(mine, ModConfig.KeyDesigner.Value, "designer box key");
            Add(mine, ModConfig.KeyBlueprintSave.Value, "blueprint save key (with the grid modifier)");
            Add(mine, ModConfig.GapModifier.Value, "gap key");
            Add(mine, ModConfig.KeyUp.Value, "Up key");
            Add(mine, ModConfig.KeyDown.Value, "Down key");
            Add(mine, ModConfig.KeyNudgeForward.Value, "nudge forward key");
            Add(mine, ModConfig.KeyNudgeBack.Value, "nudge back key");
            Add(mine, ModConfig.KeyNudgeLeft.Value, "nudge left key");
            Add(mine, ModConfig.KeyNudgeRight.Value, "nudge right key");
            Add(mine, ModConfig.KeyNudgeRaise.Value, "nudge up key");
            Add(mine, ModConfig.KeyNudgeLower.Value, "nudge down key");

            int clashes = 0;

            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                BaseUnityPlugin instance = info.Instance;
                // Skipping ourselves keeps every one of our keys from clashing with its own entry.
                // Plugins without an instance have no config to read.
                if (instance == null || instance == Plugin.Instance) continue;

                // A mod whose config cannot be read is logged and skipped, and the remaining mods
                // are still checked.
                try
                {
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in instance.Config)
                    {
                        if (!TryGetKey(pair.Value, out KeyCode key, out bool hasModifiers)) continue;
                        // Only the main key is compared, so a shortcut that uses modifiers still
                        // counts as a clash. An unbound entry yields None, which is never in our
                        // map.
                        if (!mine.TryGetValue(key, out string what)) continue;

                        clashes++;
                        Plugin.Log.LogWarning($"Key clash: {info.Metadata.Name} binds '{pair.Key.Key}' to "
                            + $"{key}{(hasModifiers ? " (with modifiers)" : "")}, which is SmartBuild's {what}. "
                            + "SmartBuild still works (it blocks other item use while its keys are held), "
                            + "but rebind one of them if anything misbehaves.");
                    }
                }
                // Another mod's config is none of this one's business beyond what the report is for.
                catch (System.Exception ex)
                {
                    Plugin.Log.LogDebug($"Could not read the config of {info.Metadata.Name}: {ex.Message}");
                }
            }

            if (clashes == 0) Plugin.Log.LogInfo("No key clashes found with other loaded mods.");
        }

        private static void Add(Dictionary<KeyCode, string> map, KeyCode key, string what)
        {
            // None is left out so that unbound settings cannot match, and a repeated key keeps its
            // first label.
            if (key != KeyCode.None && !map.ContainsKey(key)) map[key] = what;
        }

        /// <summary>
        /// The key an entry binds, if it binds one — mods bind either a bare key or a shortcut
        /// combining one with modifiers, so both are looked at. Anything else is not a key.
        /// </summary>
        private static bool TryGetKey(ConfigEntryBase entry, out KeyCode key, out bool hasModifiers)
        {
            key = KeyCode.None;
            hasModifiers = false;

            if (entry.SettingType == typeof(KeyCode))
            {
                // SettingType was checked above, so the boxed value unboxes to this type.
                key = (KeyCode)entry.BoxedValue;
                return true;
            }

            if (entry.SettingType == typeof(KeyboardShortcut))
            {
                KeyboardShortcut shortcut = (KeyboardShortcut)entry.BoxedValue;
                key = shortcut.MainKey;
                // Any first element means there is at least one modifier, so the full list is not
                // needed.
                hasModifiers = shortcut.Modifiers.GetEnumerator().MoveNext();
                return true;
            }

            return false;
        }
    }
}
