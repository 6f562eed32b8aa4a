/*
 * Converts between 3MF packages and the shared Model3D scene. Read opens the ZIP, finds the root
 * model part, and Load parses each referenced part once into a cached ModelFile of raw object
 * definitions, material groups and build items. Instantiate then walks the build items and nested
 * components, and AddMesh emits transformed MeshParts, creating materials on first use through
 * MaterialIndex. The root part's unit scale and the turn from Z-up to Y-up are applied to the
 * finished parts only after all instancing. Write goes the other way: it emits content types,
 * relationships and one model part whose objects each hold one part's fused vertices and are
 * placed by plain build items.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Xml;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// The 3D Manufacturing Format (3MF): a ZIP package whose 3dmodel part is an XML document
/// describing objects (meshes and components) and how they're placed in the build.
///
/// Reading follows the spec's instancing model: every object is defined once, and each build
/// item instantiates it — recursively composing the object's components — with the accumulated
/// transform.
///
/// Objects without a pid take no material, triangles without one inherit the object's, and items
/// without a transform default to identity. Units convert to millimetres. Components and items may
/// refer to other .model parts of the package through the production extension's path attribute.
/// </summary>
internal static class ThreeMfFormat
{
    /// <summary>
    /// Namespace URIs of the core, material and production specifications: MaterialNs filters
    /// colour groups and prefixes written colours, ProductionNs qualifies the path attribute of
    /// components and items, and ModelRelationship picks the root part out of the package
    /// relationships.
    /// </summary>
    private const string CoreNs = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    private const string MaterialNs = "http://schemas.microsoft.com/3dmanufacturing/material/2015/02";
    private const string ProductionNs = "http://schemas.microsoft.com/3dmanufacturing/production/2015/06";
    private const string ModelRelationship = "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel";

    // Guards against pathological or corrupt files; far beyond anything a printer will produce.
    private const int MaxDepth = 32;

    /// <summary>
    /// Prohibit makes any DTD in a part raise an XmlException, which Load reports as invalid XML,
    /// and the null resolver stops external resources from being fetched; skipping comments and
    /// whitespace leaves the readers seeing only the nodes they test.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true
    };

    /// <summary>One model part: its objects (by resource id), material groups, and build items.</summary>
    private sealed class ModelFile
    {
        /// <summary>
        /// Set from the model element's unit attribute; Read applies only the root part's value, to
        /// the whole scene.
        /// </summary>
        public double Scale = 1; // millimetres per document unit
        /// <summary>
        /// Keyed by object id; an object whose id repeats replaces the earlier definition.
        /// </summary>
        public Dictionary<int, ObjectDef> Objects { get; } = [];
        /// <summary>
        /// Keyed by group id; each list is in base-element order, so a position in it is the pindex
        /// that triangles use, and colours are still sRGB as read.
        /// </summary>
        public Dictionary<int, List<(string Name, Vector4 Color)>> BaseMaterials { get; } = [];
        /// <summary>
        /// Colour group id mapped to its colours in document order, indexed by a triangle's p1, p2
        /// and p3.
        /// </summary>
        public Dictionary<int, List<Vector4>> ColorGroups { get; } = [];
        /// <summary>
        /// Build items in document order; Path is null when the object lives in this same part.
        /// </summary>
        public List<(int Object, string? Path, Matrix4x4 Transform)> Build { get; } = [];
    }

    /// <summary>
    /// An object definition kept unresolved, so every build item or component that instances it can
    /// apply its own transform and material fallbacks.
    /// </summary>
    private sealed class ObjectDef
    {
        // Raw mesh as read (flat xyz and per-triangle v1 v2 v3 pid p1 p2 p3, p = -1 when absent).
        public List<float> Vertices { get; } = [];
        /// <summary>
        /// Parse adds exactly seven ints per triangle, so AddMesh can walk the list in strides of
        /// seven.
        /// </summary>
        public List<int> Triangles { get; } = [];
        /// <summary>
        /// Child objects, each with its own transform and possibly in another part via Path; they
        /// are instanced recursively after this object's own mesh.
        /// </summary>
        public List<(int Object, string? Path, Matrix4x4 Transform)> Components { get; } = [];
        /// <summary>
        /// Object-level defaults for triangles whose pid or p1 is absent.
        /// </summary>
        public int? Pid;
        public int? PIndex;
        public string Name = "";
        /// <summary>
        /// Instantiate skips "support" and "other"; every other value, including an absent type, is
        /// treated as printable.
        /// </summary>
        public string Type = "model";
    }

    /// <summary>Millimetres per document-unit for the 3MF <c>unit</c> enumeration (case-sensitive, per the spec).</summary>
    private static double UnitScale(string? unit) => unit switch
    {
        "millimeter" or "" or null => 1.0,
        "micron" => 0.001,
        "centimeter" => 10.0,
        "inch" => 25.4,
        "foot" => 304.8,
        "meter" => 1000.0,
        _ => throw new InvalidDataException($"The 3MF model has an unknown unit \"{unit}\".")
    };

    /// <summary>
    /// Progress is reported once, at 0.6, after the root part is parsed; parts reached through item
    /// or component paths load lazily during instancing.
    /// </summary>
    public static Model3D Read(string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ZipArchive zip;
        // Only a malformed ZIP is rewrapped with a format message; other I/O errors, such as a
        // missing file, propagate unchanged.
        try
        {
            zip = ZipFile.OpenRead(path);
        }
        catch (InvalidDataException e)
        {
            throw new InvalidDataException("The file is not a 3MF package (it is not a valid ZIP file).", e);
        }

        // The archive stays open through instancing because components and items may load further
        // parts from it.
        using (zip)
        {
            var root = FindRootModel(zip);
            // Part cache shared with Load, keyed by path and ignoring case, so each part is parsed
            // at most once per read.
            var files = new Dictionary<string, ModelFile>(StringComparer.OrdinalIgnoreCase);
            var rootFile = Load(zip, root, files, cancellationToken);
            progress?.Report(0.6);

            var model = new Model3D();
            // Scene material per (model part, base material group, index).
            var instances = new Dictionary<(ModelFile File, int Object, int Material), int>();
            // Each build item instantiates its object at depth 0 with the item's transform; an
            // object that no item lists produces no geometry.
            foreach (var item in rootFile.Build)
            {
                var itemFile = item.Path is null ? rootFile : Load(zip, item.Path, files, cancellationToken);
                Instantiate(model, zip, files, itemFile, item.Object, item.Transform, instances, 0, cancellationToken);
            }

            // Z is up in 3MF; the scene's world is y-up. Convert the data once, after instancing.
            var toWorld = Matrix4x4.CreateScale((float)rootFile.Scale) * MeshMath.ZUpToYUp;
            // Parts already hold instanced positions, so each one is transformed in place exactly
            // once.
            foreach (var part in model.Parts)
                part.Transform(toWorld);
            return model;
        }
    }

    /// <summary>
    /// The root <c>.model</c> part: the target of the package relationship of the 3D model type,
    /// falling back to the first <c>.model</c> part in the archive.
    /// </summary>
    private static string FindRootModel(ZipArchive zip)
    {
        // Only the package-level relationships are read; the first relationship of the model type
        // that has a Target wins.
        var rels = zip.GetEntry("_rels/.rels");
        if (rels is not null)
        {
            using var stream = rels.Open();
            using var reader = XmlReader.Create(stream, Settings);
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship"
                    && reader.GetAttribute("Type") == ModelRelationship)
                {
                    // Targets are package-absolute, such as /3D/3dmodel.model, while ZIP entry
                    // names have no leading slash, so the slash is trimmed.
                    var target = reader.GetAttribute("Target");
                    if (target is not null)
                        return target.TrimStart('/');
                }
            }
        }

        // The fallback follows the archive's entry order, so with several .model parts and no
        // relationship, the first one stored becomes the root.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The 3MF package has no 3D model part.");
        return entry.FullName;
    }

    private static ModelFile Load(ZipArchive zip, string path, Dictionary<string, ModelFile> files, CancellationToken cancellationToken)
    {
        // Normalised before the cache lookup, so /3D/a.model and 3D/a.model share one entry.
        path = path.TrimStart('/');
        if (files.TryGetValue(path, out var loaded))
            return loaded;
        // A referenced path that the archive lacks stops the whole read.
        var entry = zip.GetEntry(path) ?? throw new InvalidDataException($"The 3MF package has no part \"{path}\".");
        var file = new ModelFile();
        files[path] = file; // before parsing, so a cyclic reference fails as "object not found" rather than recursing
        using var stream = entry.Open();
        try
        {
            Parse(stream, file, cancellationToken);
        }
        catch (XmlException e)
        {
            // Only XML syntax errors are rewrapped; an InvalidDataException from Parse's attribute
            // checks already carries its own message.
            throw new InvalidDataException($"The 3MF model \"{path}\" is not valid XML: {e.Message}", e);
        }

        return file;
    }

    /// <summary>
    /// Streams one part in a single pass and remembers only the currently open object, base group
    /// and colour group; elements are matched by local name whatever their namespace, except
    /// colorgroup.
    /// </summary>
    private static void Parse(Stream stream, ModelFile file, CancellationToken cancellationToken)
    {
        using var reader = XmlReader.Create(stream, Settings);
        ObjectDef? object_ = null;
        List<(string Name, Vector4 Color)>? baseGroup = null;
        List<Vector4>? colorGroup = null;
        int sinceCheck = 0;

        while (reader.Read())
        {
            // End elements close the matching context, so later vertices, triangles, bases or
            // colours don't attach to a parent that has finished.
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                switch (reader.LocalName)
                {
                    case "object": object_ = null; break;
                    case "basematerials": baseGroup = null; break;
                    case "colorgroup": colorGroup = null; break;
                }
                continue;
            }

            if (reader.NodeType != XmlNodeType.Element)
                continue;
            // Cancellation is polled on every 65536th element rather than on each one; the first
            // check happens at element 65536.
            if (((++sinceCheck) & 0xFFFF) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            var ns = reader.NamespaceURI;
            switch (reader.LocalName)
            {
                case "model":
                    // A unit outside the enumeration throws through UnitScale.
                    file.Scale = UnitScale(reader.GetAttribute("unit"));
                    break;
                case "vertex":
                    // Vertices outside an open object, such as ones after a self-closing object,
                    // are dropped.
                    if (object_ is null) break;
                    object_.Vertices.Add(Float(reader, "x"));
                    object_.Vertices.Add(Float(reader, "y"));
                    object_.Vertices.Add(Float(reader, "z"));
                    break;
                case "triangle":
                    if (object_ is null) break;
                    // Indices are stored unchecked here and validated in AddMesh against the final
                    // vertex count.
                    object_.Triangles.Add(Int(reader, "v1"));
                    object_.Triangles.Add(Int(reader, "v2"));
                    object_.Triangles.Add(Int(reader, "v3"));
                    // Absent properties are stored as -1 and resolved against the object's later.
                    object_.Triangles.Add(OptionalInt(reader, "pid") ?? -1);
                    object_.Triangles.Add(OptionalInt(reader, "p1") ?? -1);
                    object_.Triangles.Add(OptionalInt(reader, "p2") ?? -1);
                    object_.Triangles.Add(OptionalInt(reader, "p3") ?? -1);
                    break;
                case "object":
                    object_ = new ObjectDef
                    {
                        Name = reader.GetAttribute("name") ?? "",
                        Type = reader.GetAttribute("type") ?? "model",
                        Pid = OptionalInt(reader, "pid"),
                        PIndex = OptionalInt(reader, "pindex")
                    };
                    // A missing or non-numeric id throws; a repeated id replaces the earlier
                    // definition.
                    file.Objects[Int(reader, "id")] = object_;
                    // A self-closing object produces no end element, so its context is cleared
                    // here to keep the elements that follow from attaching to it.
                    if (reader.IsEmptyElement)
                        object_ = null;
                    break;
                case "component":
                    if (object_ is null) break;
                    // The path attribute is looked up in the production namespace only, so an
                    // unqualified path attribute is ignored.
                    object_.Components.Add((Int(reader, "objectid"), reader.GetAttribute("path", ProductionNs), Transform(reader)));
                    break;
                case "item":
                    // Items are collected from any part, but Read instantiates only the root
                    // part's items.
                    file.Build.Add((Int(reader, "objectid"), reader.GetAttribute("path", ProductionNs), Transform(reader)));
                    break;
                case "basematerials":
                    baseGroup = [];
                    // Bases are appended in order, so a base's position in this list is its
                    // pindex.
                    file.BaseMaterials[Int(reader, "id")] = baseGroup;
                    break;
                case "base":
                    if (baseGroup is not null)
                        baseGroup.Add((reader.GetAttribute("name") ?? "", MeshMath.ParseHex(reader.GetAttribute("displaycolor")) ?? Vector4.One));
                    break;
                case "colorgroup":
                    // Colour groups are kept only when they are in the material namespace or in
                    // none; for a colorgroup of another namespace colorGroup stays unset, so its
                    // color children are ignored.
                    if (ns is MaterialNs or "")
                    {
                        colorGroup = [];
                        file.ColorGroups[Int(reader, "id")] = colorGroup;
                    }

                    break;
                case "color":
                    if (colorGroup is not null)
                        colorGroup.Add(MeshMath.ParseHex(reader.GetAttribute("color")) ?? Vector4.One);
                    break;
            }
        }
    }

    /// <summary>
    /// Instantiates an object's mesh at <paramref name="transform"/>, then its components, each
    /// with its own transform applied before the parent's.
    /// </summary>
    private static void Instantiate(
        Model3D model,
        ZipArchive zip,
        Dictionary<string, ModelFile> files,
        ModelFile file,
        int objectId,
        Matrix4x4 transform,
        Dictionary<(ModelFile File, int Object, int Material), int> instances,
        int depth,
        CancellationToken cancellationToken)
    {
        // Depth grows by one per component level, so a chain deeper than MaxDepth, or a component
        // cycle, throws once depth reaches 33.
        if (depth > MaxDepth)
            throw new InvalidDataException("The 3MF model's components are nested too deeply (or refer to themselves).");
        // Object ids resolve only within the given part; a component with a path switches to its
        // part before recursing.
        if (!file.Objects.TryGetValue(objectId, out var definition))
            throw new InvalidDataException($"The 3MF model refers to object {objectId}, which does not exist.");
        // Support and other objects are not part of the printed model, so they are skipped.
        if (definition.Type is "support" or "other")
            return;

        // An object with only components adds no mesh of its own; one with both adds its mesh
        // before its children.
        if (definition.Triangles.Count > 0)
            AddMesh(model, file, definition, transform, instances, cancellationToken);

        foreach (var component in definition.Components)
        {
            var sub = component.Path is null ? file : Load(zip, component.Path, files, cancellationToken);
            // For example, a component translated by (5, 0, 0) inside an item translated by (0,
            // 10, 0) ends up at (5, 10, 0).
            Instantiate(model, zip, files, sub, component.Object, component.Transform * transform, instances, depth + 1, cancellationToken);
        }
    }

    /// <summary>
    /// Emits one object instance as new mesh parts, splitting its triangles by resolved material
    /// and moving positions into the instance's space; parts are never shared between instances, so
    /// every placement of an object yields its own parts.
    /// </summary>
    private static void AddMesh(Model3D model, ModelFile file, ObjectDef definition, Matrix4x4 transform, Dictionary<(ModelFile, int, int), int> instances, CancellationToken cancellationToken)
    {
        var vertexCount = definition.Vertices.Count / 3;
        // One part per material, each mapping (vertex, colour group, colour) → part vertex; group and colour are -1 without per-vertex colours.
        var parts = new Dictionary<int, (MeshPart Part, Dictionary<(int Vertex, int Group, int Color), int> Vertices)>();
        var triangles = definition.Triangles;
        Span<int> corners = stackalloc int[3];
        // Only complete seven-int records are read.
        for (int t = 0; t + 6 < triangles.Count; t += 7)
        {
            // t steps by seven, so this polls on the first triangle and then every 65536 triangles
            // (t = 458752, 917504, …).
            if ((t & 0xFFFF) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            // Triangle properties override the object's: pid falls back to the object's pid or -1,
            // and pindex takes p1, else the object's pindex, else 0.
            var pid = triangles[t + 3] >= 0 ? triangles[t + 3] : definition.Pid ?? -1;
            var pindex = triangles[t + 4] >= 0 ? triangles[t + 4] : definition.PIndex ?? 0;
            var material = -1;
            List<Vector4>? colorGroup = null;
            // A base group with pindex before its end selects a scene material, and a colour group
            // selects per-vertex colours; anything else, including pid -1 or a pindex past the
            // group's end, leaves the triangle without material.
            if (file.BaseMaterials.TryGetValue(pid, out var group) && pindex < group.Count)
                material = MaterialIndex(model, file, pid, pindex, group[pindex], instances);
            else if (file.ColorGroups.TryGetValue(pid, out colorGroup))
                material = -2; // per-vertex colours
            // Material keys are a scene material index, -1 for none, or -2 for per-vertex colours;
            // each key gets one part per instance, named after the object.
            if (!parts.TryGetValue(material, out var entry))
            {
                var name = definition.Name.Length > 0 ? definition.Name : "Object";
                // Per-vertex colour parts carry no scene material, so both negative keys give -1.
                var created = new MeshPart { Name = name, Material = material >= 0 ? material : -1 };
                // A non-null Colors list marks the part as vertex-coloured, which Write checks
                // before emitting a colour group.
                if (material == -2)
                    created.Colors = new List<float>();
                entry = (created, new Dictionary<(int, int, int), int>());
                parts[material] = entry;
                model.Parts.Add(created);
            }

            for (int i = 0; i < 3; i++)
            {
                var vertex = triangles[t + i];
                // The unsigned comparison also rejects negatives: -1 becomes 4294967295 and fails
                // against any count.
                if ((uint)vertex >= (uint)vertexCount)
                    throw new InvalidDataException($"A triangle of 3MF object \"{definition.Name}\" refers to vertex {vertex}, but it has only {vertexCount}.");
                var color = -1;
                if (colorGroup is not null)
                {
                    // Corner 0 uses pindex, which already holds p1 or its fallback; corners 1 and
                    // 2 use p2 and p3 and fall back to pindex when those are absent.
                    var ci = i == 0 ? pindex : triangles[t + 4 + i] >= 0 ? triangles[t + 4 + i] : pindex;
                    // A colour index past the group's end becomes -1, which the new vertex below
                    // turns into opaque white.
                    color = ci < colorGroup.Count ? ci : -1;
                }

                // Part vertices are shared per source vertex, colour group and colour: corners with
                // the same vertex and colour reuse one, while the same vertex in two colours is split
                // into two.
                var key = (vertex, colorGroup is not null ? pid : -1, color);
                if (!entry.Vertices.TryGetValue(key, out var index))
                {
                    var position = Vector3.Transform(new Vector3(
                        definition.Vertices[vertex * 3],
                        definition.Vertices[vertex * 3 + 1],
                        definition.Vertices[vertex * 3 + 2]), transform);
                    // No normal or texture coordinate is supplied; the colour is white when the
                    // part has no per-vertex colours or the index was out of range.
                    index = entry.Part.AddVertex(position, null, null, color >= 0 ? colorGroup![color] : Vector4.One);
                    entry.Vertices[key] = index;
                }

                corners[i] = index;
            }

            // A mirrored instance (negative determinant) reverses surface orientation; restore it.
            if (transform.GetDeterminant() < 0)
                entry.Part.AddTriangle(corners[0], corners[2], corners[1]);
            else
                entry.Part.AddTriangle(corners[0], corners[1], corners[2]);
        }
    }

    /// <summary>
    /// The scene material for a (base material group, index) pair, created once with the
    /// group's sRGB displaycolor converted to linear.
    /// </summary>
    private static int MaterialIndex(Model3D model, ModelFile file, int pid, int index, (string Name, Vector4 Color) material, Dictionary<(ModelFile, int, int), int> instances)
    {
        // Keyed by part, group id and index, so each base material becomes one scene material
        // however many triangles or instances use it; the first one created gets index 0 and, if
        // unnamed, the name Material 1.
        if (instances.TryGetValue((file, pid, index), out var existing))
            return existing;
        var created = model.Materials.Count;
        model.Materials.Add(new Material3D
        {
            Name = material.Name.Length > 0 ? material.Name : $"Material {created + 1}",
            BaseColor = MeshMath.SrgbToLinear(material.Color)
        });
        instances[(file, pid, index)] = created;
        return created;
    }

    /// <summary>
    /// A missing or blank transform gives identity.
    /// </summary>
    private static Matrix4x4 Transform(XmlReader reader)
    {
        var attribute = reader.GetAttribute("transform");
        if (string.IsNullOrWhiteSpace(attribute))
            return Matrix4x4.Identity;
        // Splitting on any run of whitespace tolerates line breaks and repeated spaces; an
        // unparseable token becomes NaN, so the finiteness check rejects it.
        var values = attribute.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : float.NaN)
            .ToArray();
        // Exactly twelve finite numbers are required; for example, "1 0 0 0 1 0 0 0 1 10 20 30" is
        // identity rotation plus a translation of (10, 20, 30).
        if (values.Length != 12 || values.Any(v => !float.IsFinite(v)))
            throw new InvalidDataException($"The 3MF model has an invalid transform \"{attribute}\".");
        // 3MF writes transforms row-vector style (point * M, translation in the last row), as
        // System.Numerics does, so the twelve values fill the first three columns row by row.
        return new Matrix4x4(
            values[0], values[1], values[2], 0,
            values[3], values[4], values[5], 0,
            values[6], values[7], values[8], 0,
            values[9], values[10], values[11], 1);
    }

    /// <summary>
    /// Required coordinate: a missing, unparseable, infinite or NaN value throws, naming the
    /// element and the attribute.
    /// </summary>
    private static float Float(XmlReader reader, string name)
    {
        if (!float.TryParse(reader.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !float.IsFinite(value))
            throw new InvalidDataException($"The 3MF model has a {reader.LocalName} with an invalid \"{name}\".");
        return value;
    }

    /// <summary>
    /// Required integer: a missing or unparseable attribute throws.
    /// </summary>
    private static int Int(XmlReader reader, string name) =>
        OptionalInt(reader, name)
        ?? throw new InvalidDataException($"The 3MF model has a {reader.LocalName} without a valid \"{name}\".");

    /// <summary>
    /// Absent and unparseable text both give null, so a malformed optional property is treated as
    /// missing rather than as an error.
    /// </summary>
    private static int? OptionalInt(XmlReader reader, string name) =>
        int.TryParse(reader.GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    #region Write

    /// <summary>
    /// Builds the package from content types, a package relationship to /3D/3dmodel.model, and the
    /// model part; resource ids count up from 1 in write order, so each colour group is written
    /// just before the object that refers to it.
    /// </summary>
    public static void Write(Model3D model, Stream output, CancellationToken cancellationToken)
    {
        // The third argument leaves output open after the archive is disposed, so the caller keeps
        // the stream.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
        WriteText(zip, "[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
            + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
        WriteText(zip, "_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
            + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");

        // A ZIP in create mode allows one open entry at a time, and this entry stays open until
        // the method returns, so it must be the last one created.
        using var stream = zip.CreateEntry("3D/3dmodel.model", CompressionLevel.Optimal).Open();
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        using var writer = XmlWriter.Create(stream, settings);
        writer.WriteStartDocument();
        writer.WriteStartElement("model", CoreNs);
        // Positions are written unscaled, so millimetre is declared; Read scales every unit to
        // millimetres, so scene sizes survive a round trip.
        writer.WriteAttributeString("unit", "millimeter");
        writer.WriteAttributeString("xml", "lang", null, "en-US");
        // The m prefix is declared on the root only when some part has colours; the colour
        // elements below are written with that prefix.
        if (model.Parts.Any(p => p.Colors is not null))
            writer.WriteAttributeString("xmlns", "m", null, MaterialNs);
        writer.WriteStartElement("metadata", CoreNs);
        writer.WriteAttributeString("name", "Application");
        writer.WriteString("Pelritor");
        writer.WriteEndElement();
        writer.WriteStartElement("resources", CoreNs);
        // For example, two materials and parts A (plain) then B (coloured) give basematerials 1,
        // object A 2, colour group 3 and object B 4.
        int nextId = 1;
        // Stays 0 without materials; a part refers to it only when its material index is in range,
        // which needs Materials to be non-empty.
        int defaultMaterial = 0;
        if (model.Materials.Count > 0)
        {
            defaultMaterial = nextId++;
            writer.WriteStartElement("basematerials", CoreNs);
            writer.WriteAttributeString("id", Text(defaultMaterial));
            for (int i = 0; i < model.Materials.Count; i++)
            {
                writer.WriteStartElement("base", CoreNs);
                writer.WriteAttributeString("name", model.Materials[i].Name.Length > 0 ? model.Materials[i].Name : $"Material {i + 1}");
                // Scene colours are linear, so they are converted back to sRGB, the reverse of
                // MaterialIndex's conversion on read.
                writer.WriteAttributeString("displaycolor", MeshMath.ToHex(MeshMath.LinearToSrgb(model.Materials[i].BaseColor)));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        var objects = new List<int>();
        foreach (var part in model.Parts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Fused file vertex per distinct Z-up position, so the vertex pool stays shared.
            var unique = new Dictionary<Vector3, int>();
            // via maps each part vertex to its fused file vertex; only positions are written, so
            // vertices that differ only in other attributes collapse into one.
            var via = new int[part.VertexCount];
            var positions = new List<Vector3>();
            for (int v = 0; v < part.VertexCount; v++)
            {
                // Adding zero turns any negative-zero component into positive zero before the
                // position is used as a key and written.
                var position = MeshMath.ToZUp(part.Position(v)) + Vector3.Zero;
                if (!unique.TryGetValue(position, out var fused))
                {
                    fused = positions.Count;
                    positions.Add(position);
                    unique[position] = fused;
                }

                via[v] = fused;
            }

            var colorGroup = 0;
            int[]? colors = null;
            if (part.Colors is not null)
            {
                // Each coloured part gets its own group, written before the object that uses it.
                colorGroup = nextId++;
                var unique2 = new Dictionary<uint, int>(); // rgba8 → colorgroup index
                colors = new int[part.VertexCount];
                writer.WriteStartElement("m", "colorgroup", MaterialNs);
                writer.WriteAttributeString("id", Text(colorGroup));
                for (int v = 0; v < part.VertexCount; v++)
                {
                    var c = part.Color(v);
                    // Packs the four ToByte channels as R, G, B, A into one key, so colours that
                    // are equal after that conversion share one group entry, written with the hex
                    // of the first one seen.
                    var key = (uint)MeshMath.ToByte(c.X) << 24 | (uint)MeshMath.ToByte(c.Y) << 16 | (uint)MeshMath.ToByte(c.Z) << 8 | MeshMath.ToByte(c.W);
                    if (!unique2.TryGetValue(key, out var index))
                    {
                        index = unique2.Count;
                        unique2[key] = index;
                        writer.WriteStartElement("m", "color", MaterialNs);
                        writer.WriteAttributeString("color", MeshMath.ToHex(c));
                        writer.WriteEndElement();
                    }

                    // Indexed by the original part vertex, not the fused one, so corners that fuse
                    // can still carry different colours.
                    colors[v] = index;
                }

                writer.WriteEndElement();
            }

            var id = nextId++;
            objects.Add(id);
            writer.WriteStartElement("object", CoreNs);
            writer.WriteAttributeString("id", Text(id));
            writer.WriteAttributeString("type", "model");
            if (part.Name.Length > 0)
                writer.WriteAttributeString("name", part.Name);
            // A coloured part takes its colour group with index 0 as the object default; each
            // triangle below still names its own colours.
            if (colorGroup > 0)
            {
                writer.WriteAttributeString("pid", Text(colorGroup));
                writer.WriteAttributeString("pindex", "0");
            }
            else if (part.Material >= 0 && part.Material < model.Materials.Count)
            {
                writer.WriteAttributeString("pid", Text(defaultMaterial));
                writer.WriteAttributeString("pindex", Text(part.Material));
            }

            writer.WriteStartElement("mesh", CoreNs);
            writer.WriteStartElement("vertices", CoreNs);
            foreach (var position in positions)
            {
                writer.WriteStartElement("vertex", CoreNs);
                writer.WriteAttributeString("x", Text(position.X));
                writer.WriteAttributeString("y", Text(position.Y));
                writer.WriteAttributeString("z", Text(position.Z));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteStartElement("triangles", CoreNs);
            var indexes = part.IndexSpan;
            // Indices are read in threes; a trailing incomplete triple is ignored.
            for (int t = 0; t + 2 < indexes.Length; t += 3)
            {
                // For example, part vertices 4 and 9 at one position both map to the same fused
                // index, so a triangle using both collapses and is dropped below.
                var a = via[indexes[t]];
                var b = via[indexes[t + 1]];
                var c = via[indexes[t + 2]];
                if (a == b || b == c || a == c) // degenerate once coincident vertices are fused
                    continue;
                writer.WriteStartElement("triangle", CoreNs);
                writer.WriteAttributeString("v1", Text(a));
                writer.WriteAttributeString("v2", Text(b));
                writer.WriteAttributeString("v3", Text(c));
                if (colors is not null)
                {
                    writer.WriteAttributeString("pid", Text(colorGroup));
                    // Colour indices are looked up by part vertex, matching how colors was filled
                    // above.
                    writer.WriteAttributeString("p1", Text(colors[indexes[t]]));
                    writer.WriteAttributeString("p2", Text(colors[indexes[t + 1]]));
                    writer.WriteAttributeString("p3", Text(colors[indexes[t + 2]]));
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteStartElement("build", CoreNs);
        // Each object is placed once with no transform, because its positions are already final.
        foreach (var id in objects)
        {
            writer.WriteStartElement("item", CoreNs);
            writer.WriteAttributeString("objectid", Text(id));
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Non-finite coordinates are written as 0, so every vertex attribute stays a valid number.
    /// </summary>
    private static string Text(float value) => (float.IsFinite(value) ? value : 0).ToString(CultureInfo.InvariantCulture);

    private static void WriteText(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte order mark, as in the model part; disposing the writer closes the
        // entry before the next one is created.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    #endregion
}
