/*
 * Reads and writes material library text for wavefront objects. Read walks the lines and files
 * each directive under the latest newmtl, as a Material3D in the caller's dictionary, taking
 * diffuse color, opacity and a diffuse texture resolved beside the library file. Write emits a
 * "Default" material, then one per model material paired by index with names, and references
 * textures relative to the output file. Numbers are parsed and formatted with invariant culture.
 */
using System.Globalization;
using System.Numerics;

namespace Pelritor.Engines.Models3D;

/// <summary>The material library beside a wavefront object.</summary>
internal static class MtlFormat
{
    public static void Read(string path, Dictionary<string, Material3D> library)
    {
        var directory = Path.GetDirectoryName(path);
        Material3D? current = null;

        foreach (var line in File.ReadLines(path))
        {
            var span = line.AsSpan().Trim();
            if (span.IsEmpty || span[0] == '#')
                continue;

            // The directive runs up to the first space or tab, and the trimmed rest is split into
            // values; "Kd 1 0.5 0" gives directive "Kd" and values "1", "0.5", "0".
            var space = span.IndexOfAny([' ', '\t']);
            var directive = (space < 0 ? span : span[..space]).ToString();
            var arguments = space < 0 ? "" : span[(space + 1)..].Trim().ToString();
            var values = arguments.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

            // Unlike the other directives, newmtl is matched case-sensitively. A repeated name
            // replaces the earlier entry, and lines before any newmtl are skipped.
            if (directive == "newmtl")
            {
                current = new Material3D { Name = arguments };
                library[arguments] = current;
                continue;
            }
            if (current == null)
                continue;

            switch (directive.ToLowerInvariant())
            {
                // Kd keeps the current alpha. If any of the first three values fails to parse, the
                // line is ignored.
                case "kd" when values.Length >= 3 && Floats(values, 3) is { } kd:
                    current.BaseColor = new Vector4(kd[0], kd[1], kd[2], current.BaseColor.W);
                    break;
                // Only the last value is read, which skips any leading option tokens. Tr is
                // inverted, so Tr 0.25 gives alpha 0.75, and whichever of d or Tr comes last wins.
                case "d" when values.Length >= 1 && Floats(values[^1..], 1) is { } dissolve:
                    current.BaseColor = current.BaseColor with { W = Math.Clamp(dissolve[0], 0, 1) };
                    break;
                case "tr" when values.Length >= 1 && Floats(values[^1..], 1) is { } transparency:
                    current.BaseColor = current.BaseColor with { W = Math.Clamp(1 - transparency[0], 0, 1) };
                    break;
                case "map_kd":
                    if (TextureFile(values) is { } file
                        && ObjFormat.Resolve(directory, file) is { } resolved)
                    {
                        // Texture bytes are read at once, and the format is sniffed from the bytes
                        // and the extension.
                        var bytes = File.ReadAllBytes(resolved);
                        current.BaseColorTexture = new Texture3D(bytes,
                            Texture3D.Sniff(bytes, Path.GetExtension(resolved)),
                            Path.GetFileNameWithoutExtension(resolved));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Returns null as soon as any of the first count values fails to parse. The caller must supply
    /// at least count values.
    /// </summary>
    private static float[]? Floats(string[] values, int count)
    {
        var result = new float[count];
        for (var i = 0; i < count; i++)
        {
            if (!float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                return null;
        }
        return result;
    }

    /// <summary>
    /// Options precede the file name and carry one, two or three numbers. What follows the options is
    /// the remainder of the line, joined with single spaces.
    /// </summary>
    private static string? TextureFile(string[] values)
    {
        var i = 0;
        // An unknown option consumes no numbers. With "-s 2 tex.png", -s expects three numbers but
        // takes only "2"; "tex.png" fails to parse at j=1, so the file name is "tex.png". The
        // first number of an option is consumed without being checked.
        while (i < values.Length && values[i].StartsWith('-'))
        {
            var name = values[i++].ToLowerInvariant();
            int numbers = name switch
            {
                "-o" or "-s" or "-t" => 3,
                "-mm" => 2,
                "-cc" or "-bm" or "-blendu" or "-blendv" or "-texres" or "-boost" or "-clamp"
                    or "-imfchan" or "-type" => 1,
                _ => 0,
            };
            for (var j = 0; j < numbers && i < values.Length; i++, j++)
            {
                if (numbers == 3 && j > 0
                    && !float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    // A three-number option may give fewer numbers; what follows is then the file name.
                    break;
                }
            }
        }
        // Returns null when the line holds only options.
        return i < values.Length ? string.Join(' ', values[i..]) : null;
    }

    public static void Write(Model3D model, IReadOnlyList<string> names, string path,
                             IReadOnlyDictionary<Texture3D, string> texturePaths)
    {
        // Writes UTF-8 without a byte order mark, with LF line endings.
        using var writer = new StreamWriter(path, append: false, new System.Text.UTF8Encoding(false))
        {
            NewLine = "\n",
        };
        writer.WriteLine("# Written by Pelritor");

        void WriteMaterial(string name, Material3D material)
        {
            var c = material.BaseColor;
            writer.WriteLine();
            writer.WriteLine("newmtl " + name);
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Kd {c.X} {c.Y} {c.Z}"));
            writer.WriteLine("Ka 0 0 0");
            writer.WriteLine("Ks 0 0 0");
            // The dissolve line is written only when alpha is below 1.
            if (c.W < 1)
                writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"d {c.W}"));
            writer.WriteLine("illum 1");
            // A texture with no entry in texturePaths is left out.
            if (material.BaseColorTexture is { } texture && texturePaths.TryGetValue(texture, out var target))
                writer.WriteLine("map_Kd " + ObjFormat.RelativeReference(path, target));
        }

        // names needs at least as many entries as model.Materials.
        WriteMaterial("Default", new Material3D());
        for (var i = 0; i < model.Materials.Count; i++)
            WriteMaterial(names[i], model.Materials[i]);
    }
}
