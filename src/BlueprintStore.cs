using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SmartBuild;

/// <summary>
/// What was found on disk, and what could not be read.
/// </summary>
internal sealed class BlueprintLoadResult
{
    public readonly List<Blueprint> Blueprints = new();
    public readonly List<string> Problems = new();
}

/// <summary>
/// Blueprints on disk, one file each. New ones are named after the blueprint;
/// files already written under another name stay under it.
/// </summary>
internal sealed class BlueprintStore
{
    private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

    public string Directory { get; }

    /// <summary>Name (folded) => the file it was loaded from or saved to.</summary>
    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

    public BlueprintStore(string directory)
    {
        Directory = directory;
    }

    private string PathFor(string name)
    {
        // A name already tied to a file keeps that file, so a blueprint loaded from a differently
        // named file is saved back over it instead of being duplicated.
        return _files.TryGetValue(name, out var path) ? path : Path.Combine(Directory, BlueprintFile.FileNameFor(name));
    }

    /// <summary>Writes a blueprint, returning the file it went to.</summary>
    public string Save(Blueprint blueprint)
    {
        System.IO.Directory.CreateDirectory(Directory); // the directory creates itself on first save
        var path = PathFor(blueprint.Name);
        File.WriteAllText(path, BlueprintFile.Serialize(blueprint), Utf8WithoutBom);
        // This is recorded only after the write succeeds, so a failed write leaves no mapping for
        // a new name.
        _files[blueprint.Name] = path;
        return path;
    }

    /// <summary>Reads every blueprint on disk; broken files are reported, not fatal.</summary>
    public BlueprintLoadResult LoadAll()
    {
        var result = new BlueprintLoadResult();
        // This is cleared before the existence check, so a missing directory also drops every
        // stale mapping.
        _files.Clear();

        if (!System.IO.Directory.Exists(Directory))
        {
            return result;
        }

        var paths = new List<string>();
        foreach (var path in System.IO.Directory.GetFiles(Directory))
        {
            if (path.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase))
            {
                paths.Add(path);
            }
        }
        // The sort keeps the load order stable. When two files hold the same name, the later file
        // wins the mapping.
        paths.Sort((a, b) => string.Compare(
            Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase));

        foreach (var path in paths)
        {
            var fileName = Path.GetFileName(path);
            string text;
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Problems.Add(fileName + ": could not be read (" + ex.Message + ")");
                continue;
            }

            if (BlueprintFile.TryParse(text, fileName, out var blueprint, out var problem))
            {
                result.Blueprints.Add(blueprint);
                _files[blueprint.Name] = path;
            }
            else
            {
                result.Problems.Add(fileName + ": " + problem);
            }
        }

        return result;
    }

    /// <summary>Removes a blueprint from disk. False when there was no file.</summary>
    public bool Delete(string name)
    {
        var path = PathFor(name);
        // The mapping is removed even when no file exists, so a later save goes to the name-based
        // file.
        _files.Remove(name);

        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }
}
