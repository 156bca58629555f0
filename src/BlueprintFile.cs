using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace SmartBuild;

/// <summary>
/// The <c>.blueprint</c> text as the Valheim blueprint tools lay it out: <c>#</c> header lines,
/// a <c>#Pieces</c> line, then one piece a line,
/// <c>prefab;category;posX;posY;posZ;rotX;rotY;rotZ;rotW;additionalInfo[;scaleX;scaleY;scaleZ]</c>.
/// <c>.vbuild</c> files are read too: <c>prefab rotX rotY rotZ rotW posX posY posZ</c> a line.
/// </summary>
internal static class BlueprintFile
{
    private const string Extension = ".blueprint";

    /// <summary>Characters no file name may hold on any system the game runs on.</summary>
    private static readonly HashSet<char> Unsafe =
        new(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

    private static readonly char[] Spaces = { ' ', '\t' };

    public static string FileNameFor(string name)
    {
        var builder = new StringBuilder(name.Length + Extension.Length);
        foreach (var c in name)
        {
            // '%' is escaped too, so an escape cannot be confused with a literal "%". Example:
            // "a/b" gives "a%2Fb.blueprint". X2 is a minimum width, so characters above 0xFF give
            // more digits.
            builder.Append(Unsafe.Contains(c) || c == '%' ? "%" + ((int)c).ToString("X2") : c.ToString());
        }
        return builder.Append(Extension).ToString();
    }

    public static string Serialize(Blueprint blueprint)
    {
        var text = new StringBuilder();
        text.Append("#Name:").Append(blueprint.Name).Append('\n');
        text.Append("#Pieces\n");
        foreach (var item in blueprint.Items)
        {
            text.Append(item.Prefab).Append(';').Append(item.Category);
            foreach (var value in new[]
                     {
                         item.Position.x, item.Position.y, item.Position.z,
                         item.Rotation.x, item.Rotation.y, item.Rotation.z, item.Rotation.w
                     })
            {
                // "R" round-trips each float, so a reload gives the same values; invariant culture
                // keeps '.' as the decimal mark.
                text.Append(';').Append(value.ToString("R", CultureInfo.InvariantCulture));
            }
            // No scale fields are written. A null Info appends nothing and reads back as null.
            text.Append(';').Append(item.Info).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Reads a blueprint, or says which line could not be read. The pieces are taken as given,
    /// already in the blueprint's frame.
    /// </summary>
    public static bool TryParse(string text, string fileName, out Blueprint blueprint, out string problem)
    {
        blueprint = null;
        // Only the extension decides the format, and .vbuild lines are never treated as headers.
        var vbuild = fileName.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase);
        var name = Path.GetFileNameWithoutExtension(fileName);
        var items = new List<WorldPiece>();

        // Other sections (#SnapPoints, #Terrain) hold lines that are not pieces.
        var inPieces = true;
        // Splits on '\n' only; the Trim below removes the '\r' of CRLF files.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (!vbuild && line[0] == '#')
            {
                // "#Name:" with nothing after it keeps the file name as the blueprint name.
                if (line.StartsWith("#Name:", StringComparison.OrdinalIgnoreCase) && line.Length > 6)
                {
                    name = line.Substring(6).Trim();
                }
                else if (line.IndexOf(':') < 0)
                {
                    // Only a header without ':' changes section, so piece lines before any header
                    // still count.
                    inPieces = line.Equals("#Pieces", StringComparison.OrdinalIgnoreCase);
                }
                continue;
            }
            if (!inPieces)
            {
                continue;
            }

            problem = ReadPiece(line, vbuild, items);
            if (problem != null)
            {
                // Line numbers are 1-based and include blank lines; the first bad line stops the
                // whole read.
                problem = "line " + (i + 1) + ": " + problem;
                return false;
            }
        }

        if (items.Count == 0)
        {
            problem = "no pieces";
            return false;
        }

        blueprint = new Blueprint(name, items);
        problem = null;
        return true;
    }

    /// <summary>Adds one line's piece, or returns what is wrong with the line.</summary>
    private static string ReadPiece(string line, bool vbuild, List<WorldPiece> items)
    {
        var fields = vbuild ? line.Split(Spaces, StringSplitOptions.RemoveEmptyEntries) : line.Split(';');
        // Extra fields, such as the optional scale, are ignored.
        var expected = vbuild ? 8 : 10;
        if (fields.Length < expected)
        {
            return "expected " + expected + " fields, found " + fields.Length;
        }

        // .blueprint lines give the position first, .vbuild lines the rotation.
        var numbers = new float[7];
        // The seven numbers start after prefab and category in .blueprint lines, and right after
        // the prefab in .vbuild lines.
        var first = vbuild ? 1 : 2;
        for (var i = 0; i < numbers.Length; i++)
        {
            var field = fields[first + i].Trim();
            if (!float.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return "'" + field + "' is not a number";
            }
        }
        var at = vbuild ? 4 : 0;
        var turn = vbuild ? 0 : 3;
        items.Add(new WorldPiece(
            fields[0].Trim(),
            new Vector3(numbers[at], numbers[at + 1], numbers[at + 2]),
            new Quaternion(numbers[turn], numbers[turn + 1], numbers[turn + 2], numbers[turn + 3]),
            vbuild ? null : Optional(fields[1]),
            vbuild ? null : Optional(fields[9])));
        return null;
    }

    /// <summary>An optional field, null when empty. The blueprint tools quote the additional info.</summary>
    private static string Optional(string field)
    {
        field = field.Trim().Trim('"');
        return field.Length == 0 ? null : field;
    }
}
