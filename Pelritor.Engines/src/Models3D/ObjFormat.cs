using System.Globalization;
using System.Numerics;
using System.Text;

namespace Pelritor.Engines.Models3D;

/// <summary>Reads and writes the Wavefront OBJ format.</summary>
/// <remarks>
/// Each part is written as its own object. Materials live in the companion .mtl file.
/// </remarks>
internal static class ObjFormat
{
    /// <summary>The material name used for parts without a material; no other material may take it.</summary>
    internal const string DefaultMaterial = "Default";

    /// <summary>
    /// Reads an OBJ file. OBJ has no colour space, so vertex colours are read unchanged.
    /// </summary>
    public static Model3D Read(string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Model3D model = new();
        List<float> positions = [];
        List<float>? vertexColors = null;
        List<float> uvs = [];
        List<float> normals = [];
        Dictionary<string, Material3D> library = new(StringComparer.Ordinal);

        // OBJ faces share indices, but parts and materials change at any point in the file,
        // so faces are collected into one part for each group and material.
        Dictionary<(string Group, string? Material), PartBuilder> parts = [];
        Dictionary<string, int> materials = new(StringComparer.Ordinal);
        PartBuilder CurrentPart(string group, string? materialName)
        {
            if (!parts.TryGetValue((group, materialName), out PartBuilder? part))
            {
                int materialIndex = -1;
                if (materialName != null && !materials.TryGetValue(materialName, out materialIndex))
                {
                    materialIndex = model.Materials.Count;
                    model.Materials.Add(library.GetValueOrDefault(materialName) ?? new Material3D { Name = materialName });
                    materials[materialName] = materialIndex;
                }
                part = new PartBuilder(new MeshPart { Name = group.Length > 0 ? group : materialName ?? "OBJ", Material = materialIndex });
                parts[(group, materialName)] = part;
            }
            return part;
        }

        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        long total = Math.Max(1, stream.Length);
        using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 1 << 16);
        string group = "", smoothing = "";
        string? materialName = null;
        PartBuilder? current = null;
        Span<int> corners = stackalloc int[256];
        Span<float> numbers = stackalloc float[7];
        int lineNumber = 0;
        while (reader.ReadLine() is { } rawLine)
        {
            lineNumber++;
            if ((lineNumber & 0xFFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(stream.Position / (double)total);
            }

            // A trailing backslash continues the statement on the next line.
            string line = rawLine;
            while (line.EndsWith('\\') && reader.ReadLine() is { } next)
            {
                line = line[0..^1] + ' ' + next;
                lineNumber++;
            }

            ReadOnlySpan<char> text = line.AsSpan().Trim();
            if (text.IsEmpty || text[0] == '#')
                continue;

            int split = text.IndexOfAny(' ', '\t');
            ReadOnlySpan<char> keyword = split < 0 ? text : text[..split];
            ReadOnlySpan<char> value = split < 0 ? default : text[(split + 1)..].Trim();
            switch (keyword.Length)
            {
                case 1 when keyword[0] == 'v':
                    {
                        Span<float> components = numbers;
                        int count = ParseFloats(value, components, lineNumber);
                        if (count < 3)
                            throw new InvalidDataException($"Line {lineNumber} of the OBJ file has a vertex with fewer than three coordinates.");
                        positions.Add(components[0]); positions.Add(components[1]); positions.Add(components[2]);
                        if (count >= 6)
                        {
                            // Files saved by other programs use either 0 to 1 or 0 to 255.
                            vertexColors ??= Enumerable.Repeat(1f, (positions.Count / 3 - 1) * 3).ToList();
                            float scale = components[3] > 1 || components[4] > 1 || components[5] > 1 ? 1f / 255f : 1f;
                            vertexColors.Add(Math.Clamp(components[3] * scale, 0f, 1f));
                            vertexColors.Add(Math.Clamp(components[4] * scale, 0f, 1f));
                            vertexColors.Add(Math.Clamp(components[5] * scale, 0f, 1f));
                        }
                        else if (vertexColors != null)
                        {
                            vertexColors.Add(1); vertexColors.Add(1); vertexColors.Add(1);
                        }
                        break;
                    }
                case 2 when keyword is "vt":
                    {
                        Span<float> components = numbers[..3];
                        int count = ParseFloats(value, components, lineNumber);
                        uvs.Add(count > 0 ? components[0] : 0); uvs.Add(count > 1 ? components[1] : 0);
                        break;
                    }
                case 2 when keyword is "vn":
                    {
                        Span<float> components = numbers[..3];
                        if (ParseFloats(value, components, lineNumber) < 3)
                            throw new InvalidDataException($"Line {lineNumber} of the OBJ file has a normal with fewer than three values.");
                        normals.Add(components[0]); normals.Add(components[1]); normals.Add(components[2]);
                        break;
                    }
                case 1 when keyword[0] == 'f':
                case 2 when keyword is "fo":
                    {
                        current ??= CurrentPart(smoothing.Length > 0 ? smoothing : group, materialName);
                        int count = 0;
                        foreach (Range range in value.SplitAny([' ', '\t']))
                        {
                            ReadOnlySpan<char> token = value[range];
                            if (token.IsEmpty)
                                continue;
                            if (count == corners.Length)
                                throw new InvalidDataException($"Line {lineNumber} of the OBJ file has a face with more than {corners.Length} corners.");
                            corners[count++] = current.Corner(token, positions, vertexColors, uvs, normals, lineNumber);
                        }
                        Triangulator.AddPolygon(current.Part, corners[..count]);
                        break;
                    }
                case 1 when keyword is "o":
                    group = value.ToString();
                    smoothing = "";
                    current = null;
                    break;
                case 1 when keyword is "g":
                    smoothing = value.ToString();
                    current = null;
                    break;
                case 6 when keyword is "usemtl":
                    materialName = value.ToString();
                    current = null;
                    break;
                case 6 when keyword is "mtllib":
                    // Which library a usemtl refers to depends on its position relative to mtllib,
                    // so the files must be read as they appear.
                    foreach (string URI in LibraryNames(value.ToString(), directory))
                        MtlFormat.Read(URI, library);
                    break;
            }
        }

        foreach (PartBuilder part in parts.Values)
        {
            // Corners that reference no normal in a part that has some get 0, 0, 0; such a
            // part is shaded from its geometry instead.
            MeshPart p = part.Part;
            if (p.Normals != null && HasZeroNormal(p.Normals))
                p.ComputeNormals();
            model.Parts.Add(p);
        }
        return model;
    }

    /// <summary>Whether any vertex has the zero normal that stands in for a missing one.</summary>
    private static bool HasZeroNormal(List<float> normals)
    {
        for (int i = 0; i + 2 < normals.Count; i += 3)
            if (normals[i] == 0 && normals[i + 1] == 0 && normals[i + 2] == 0)
                return true;
        return false;
    }

    /// <summary>The existing .mtl files an mtllib statement names, which may list several.</summary>
    private static IEnumerable<string> LibraryNames(string text, string directory)
    {
        if (Resolve(directory, text) is { } whole)
            return [whole];
        // Otherwise the names are separated by whitespace.
        return text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                   .Select(name => Resolve(directory, name))
                   .OfType<string>();
    }

    /// <summary>
    /// The file a reference names, as an absolute, normalized path, when it identifies an
    /// existing file. References come from files, so a path that wanders above the directory
    /// does not name a file.
    /// </summary>
    internal static string? Resolve(string directory, string reference)
    {
        reference = reference.Trim().Trim('"').Replace('\\', '/');
        if (reference.Length == 0)
            return null;
        try
        {
            string root = Path.GetFullPath(directory);
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;
            StringComparison compare = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            string path = Path.GetFullPath(Path.Combine(root, reference));
            if (path.StartsWith(root, compare) && File.Exists(path))
                return path;
            // Otherwise the file of the same name beside the .obj file is tried.
            path = Path.Combine(root, Path.GetFileName(reference));
            return File.Exists(path) ? path : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Reads whitespace-separated numbers into <paramref name="values"/>, returning how many were found.</summary>
    private static int ParseFloats(ReadOnlySpan<char> text, Span<float> values, int lineNumber)
    {
        int count = 0;
        foreach (Range range in text.SplitAny([' ', '\t']))
        {
            ReadOnlySpan<char> token = text[range];
            if (token.IsEmpty)
                continue;
            if (count == values.Length)
                break;
            if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out values[count++]))
                throw new InvalidDataException($"Line {lineNumber} of the OBJ file has an invalid number: \"{token}\".");
        }
        return count;
    }
    public static void Write(Model3D model, string objPath, string? mtlPath, IReadOnlyDictionary<Texture3D, string> texturePaths, CancellationToken cancellationToken)
    {
        // Colours are written for every vertex of the file or for none.
        bool vertexColors = model.Parts.Any(p => p.Colors != null);

        // Material names must be unique and free of whitespace, and the same in both files.
        List<string> materialNames = UniqueNames(model.Materials.Select(m => m.Name), "Material");
        using StreamWriter writer = new(objPath, false, new UTF8Encoding(false), 1 << 16) { NewLine = "\n" };
        writer.WriteLine("# Written by Pelritor");
        if (mtlPath != null)
            writer.WriteLine($"mtllib {RelativeReference(objPath, mtlPath)}");

        // o names are separated by whitespace when read back, so they must be unique too.
        List<string> partNames = UniqueNames(model.Parts.Select(p => p.Name), "Part");
        int vBase = 1, tBase = 1, nBase = 1;
        Span<char> lineBuffer = stackalloc char[256];
        for (int i = 0; i < model.Parts.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            MeshPart part = model.Parts[i];
            writer.WriteLine($"o {partNames[i]}");

            // Parts without vertex colours take their material's base colour, in sRGB.
            Vector4 tint = MeshMath.LinearToSrgb(model.MaterialOf(part)?.BaseColor ?? Vector4.One);
            for (int v = 0; v < part.VertexCount; v++)
            {
                Vector3 p = part.Position(v);
                LineBuilder line = new(lineBuffer);
                line.Append("v"); line.Append(p.X); line.Append(p.Y); line.Append(p.Z);
                if (vertexColors)
                {
                    Vector4 c = part.Colors == null ? tint : part.Color(v);
                    line.Append(c.X); line.Append(c.Y); line.Append(c.Z);
                }
                writer.WriteLine(line.Text);
            }
            if (part.TexCoords != null)
                for (int v = 0; v < part.VertexCount; v++)
                {
                    Vector2 uv = part.TexCoord(v);
                    LineBuilder line = new(lineBuffer);
                    line.Append("vt"); line.Append(uv.X); line.Append(uv.Y);
                    writer.WriteLine(line.Text);
                }
            if (part.Normals != null)
                for (int v = 0; v < part.VertexCount; v++)
                {
                    Vector3 n = part.Normal(v);
                    LineBuilder line = new(lineBuffer);
                    line.Append("vn"); line.Append(n.X); line.Append(n.Y); line.Append(n.Z);
                    writer.WriteLine(line.Text);
                }

            if (mtlPath != null)
                writer.WriteLine($"usemtl {(part.Material >= 0 && part.Material < model.Materials.Count ? materialNames[part.Material] : DefaultMaterial)}");
            ReadOnlySpan<int> indices = part.IndexSpan;
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                LineBuilder line = new(lineBuffer);
                line.Append("f");
                for (int c = 0; c < 3; c++)
                    line.AppendCorner(indices[t + c], vBase, part.TexCoords == null ? -1 : tBase, part.Normals == null ? -1 : nBase);
                writer.WriteLine(line.Text);
            }
            vBase += part.VertexCount;
            if (part.TexCoords != null)
                tBase += part.VertexCount;
            if (part.Normals != null)
                nBase += part.VertexCount;
        }

        if (mtlPath != null)
            MtlFormat.Write(model, materialNames, mtlPath, texturePaths);
    }

    /// <summary>
    /// Makes names safe to repeat as lines of their own: unique, and free of the whitespace
    /// and control characters that would split them into separate names when read back.
    /// </summary>
    internal static List<string> UniqueNames(IEnumerable<string> names, string fallback)
    {
        HashSet<string> used = new(StringComparer.Ordinal) { DefaultMaterial };
        List<string> result = [];
        foreach (string name in names)
        {
            string safe = new(name.Select(c => char.IsWhiteSpace(c) || char.IsControl(c) ? '_' : c).ToArray());
            if (safe.Length == 0)
                safe = fallback;
            string unique = safe;
            for (int n = 2; !used.Add(unique); n++)
                unique = $"{safe}_{n}";
            result.Add(unique);
        }
        return result;
    }

    /// <summary>A path from one file to another, relative and with the slashes OBJ expects.</summary>
    internal static string RelativeReference(string from, string target) =>
        Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(from))!, Path.GetFullPath(target)).Replace('\\', '/');

    /// <summary>Builds one part's polygons from the whole file's vertices.</summary>
    private sealed class PartBuilder(MeshPart part)
    {
        private readonly Dictionary<(int Vertex, int TexCoord, int Normal), int> _corners = [];

        public MeshPart Part { get; } = part;

        /// <param name="token">
        /// A face corner as index/texture/normal; missing references are -1 here, and the
        /// optional attributes join the part only once one of its faces references them.
        /// </param>
        public int Corner(ReadOnlySpan<char> token, List<float> positions, List<float>? colors, List<float> uvs, List<float> normals, int lineNumber)
        {
            int vertex = -1, texCoord = -1, normal = -1;
            int slot = 0;
            foreach (Range range in token.Split('/'))
            {
                ReadOnlySpan<char> field = token[range];
                if (slot > 2)
                    break;
                if (!field.IsEmpty)
                {
                    if (!int.TryParse(field, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int reference) || reference == 0)
                        throw new InvalidDataException($"Line {lineNumber} of the OBJ file has an invalid face index: \"{token}\".");
                    int count = slot switch { 0 => positions.Count / 3, 1 => uvs.Count / 2, _ => normals.Count / 3 };
                    int index = reference > 0 ? reference - 1 : count + reference;
                    if ((uint)index >= (uint)count)
                        throw new InvalidDataException($"Line {lineNumber} of the OBJ file refers to {(slot == 0 ? "vertex" : slot == 1 ? "texture coordinate" : "normal")} {reference}, which does not exist (there are {count}).");
                    switch (slot)
                    {
                        case 0: vertex = index; break;
                        case 1: texCoord = index; break;
                        default: normal = index; break;
                    }
                }
                slot++;
            }
            if (vertex < 0)
                throw new InvalidDataException($"Line {lineNumber} of the OBJ file has a face corner without a vertex: \"{token}\".");

            if (_corners.TryGetValue((vertex, texCoord, normal), out int existing))
                return existing;

            // Optional attributes join the part with the first corner that references them,
            // and the vertices added before get neutral values.
            if (texCoord >= 0 && Part.TexCoords == null)
                Part.TexCoords = new List<float>(new float[Part.VertexCount * 2]);
            if (normal >= 0 && Part.Normals == null)
                Part.Normals = new List<float>(new float[Part.VertexCount * 3]);
            if (colors != null && Part.Colors == null)
                Part.Colors = Enumerable.Repeat(1f, Part.VertexCount * 4).ToList();

            int added = Part.AddVertex(
                new Vector3(positions[vertex * 3], positions[vertex * 3 + 1], positions[vertex * 3 + 2]),
                normal < 0 ? null : new Vector3(normals[normal * 3], normals[normal * 3 + 1], normals[normal * 3 + 2]),
                texCoord < 0 ? null : new Vector2(uvs[texCoord * 2], uvs[texCoord * 2 + 1]),
                colors == null ? null : new Vector4(colors[vertex * 3], colors[vertex * 3 + 1], colors[vertex * 3 + 2], 1));
            _corners[(vertex, texCoord, normal)] = added;
            return added;
        }
    }

    /// <summary>
    /// Builds one .obj line out of stack storage, formatting numbers with
    /// <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    private ref struct LineBuilder
    {
        private readonly Span<char> _buffer;
        private int _length;

        public LineBuilder(Span<char> buffer)
        {
            _length = 0;
            _buffer = buffer;
        }

        public readonly ReadOnlySpan<char> Text => _buffer[.._length];

        public void Append(string keyword)
        {
            keyword.AsSpan().CopyTo(_buffer[_length..]);
            _length += keyword.Length;
        }

        public void Append(float value)
        {
            _buffer[_length++] = ' ';
            if (!float.IsFinite(value))
                value = 0;
            value.TryFormat(_buffer[_length..], out int written, provider: CultureInfo.InvariantCulture);
            _length += written;
        }

        public void AppendCorner(int index, int vBase, int tBase, int nBase)
        {
            _buffer[_length++] = ' ';
            AppendInt(index + vBase);
            if (tBase < 0 && nBase < 0)
                return;
            _buffer[_length++] = '/';
            if (tBase >= 0)
                AppendInt(index + tBase);
            if (nBase >= 0)
            {
                _buffer[_length++] = '/';
                AppendInt(index + nBase);
            }
        }

        private void AppendInt(int value)
        {
            value.TryFormat(_buffer[_length..], out int written, provider: CultureInfo.InvariantCulture);
            _length += written;
        }
    }
}
