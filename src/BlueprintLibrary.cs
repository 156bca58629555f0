using System;
using System.Collections.Generic;
using System.IO;

namespace SmartBuild;

/// <summary>
/// The saved blueprints: read from disk once at start, then kept in step with every save and
/// delete, and with the build menu's entries.
/// </summary>
internal static class BlueprintLibrary
{
    private static readonly List<Blueprint> Blueprints = new();
    private static BlueprintStore _store;

    public static IReadOnlyList<Blueprint> All => Blueprints;

    public static void Load()
    {
        // Load must run before Save or Delete, because the store is created only here.
        _store = new BlueprintStore(Path.Combine(BepInEx.Paths.ConfigPath, "SmartBuild", "blueprints"));
        var result = _store.LoadAll();
        foreach (var problem in result.Problems)
        {
            Plugin.Log.LogWarning("Skipped a blueprint file: " + problem);
        }
        // Cleared first, so loading again replaces the list instead of adding to it.
        Blueprints.Clear();
        Blueprints.AddRange(result.Blueprints);
        Plugin.Log.LogInfo("Loaded " + Blueprints.Count + " blueprint(s) from " + _store.Directory);
    }

    /// <summary>Writes a blueprint, replacing any of the same name, and adds it to the build menu.</summary>
    public static void Save(Blueprint blueprint, Player player)
    {
        // Written to disk first; if that throws, the list and the menu stay as they were.
        _store.Save(blueprint);
        var index = IndexOf(blueprint.Name);
        if (index >= 0)
        {
            // A name differing only in case would leave the old entry in the menu.
            if (Blueprints[index].Name != blueprint.Name)
            {
                BlueprintPieces.Unregister(Blueprints[index].Name);
            }
            Blueprints[index] = blueprint;
        }
        else
        {
            Blueprints.Add(blueprint);
        }
        BlueprintPieces.Register(blueprint, player);
    }

    public static void Delete(string name)
    {
        _store.Delete(name);
        // Names compare ignoring case, like IndexOf and the stub map in BlueprintPieces.
        Blueprints.RemoveAll(kept => StringComparer.OrdinalIgnoreCase.Equals(kept.Name, name));
        BlueprintPieces.Unregister(name);
    }

    private static int IndexOf(string name)
    {
        return Blueprints.FindIndex(kept => StringComparer.OrdinalIgnoreCase.Equals(kept.Name, name));
    }
}
