/*
 * Turns the bytes of an FBX file into a Model3D. A Scene indexes the parsed node tree: its
 * constructor files every object under its key and sorts the Connections into parent, geometry,
 * material, texture and video maps, and its Build then walks the Model objects in file order. For
 * each model with geometry, a world matrix is built from the geometric, local and parent
 * transforms plus the scene's axis and unit conversion. Every polygon is then split by material
 * into mesh parts, which are triangulated, transformed and added. World matrices, material indices
 * and textures are cached per object key, and parser errors and most build errors reach the caller
 * as InvalidDataException.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// Autodesk FBX. The scene is read from the node tree. Each model's local transform, with pre- and post-rotation, offsets, pivots and
/// its geometric transform, is combined with its parents into one world matrix per mesh. That matrix is converted to the axes the file
/// records and scaled to millimetres. Each material of a mesh becomes a mesh part of the common model. The part carries the material
/// colour, opacity and diffuse texture, an embedded texture as well as a neighbouring file. Normals, texture coordinates and vertex
/// colours come along per corner.
/// </summary>
internal static class FbxFormat
{
    /// <summary>
    /// Treats a file unit, after UnitScaleFactor, as centimetres, so a factor of 2.54 gives 25.4
    /// millimetres per file unit.
    /// </summary>
    private const float MillimetresPerCentimetre = 10f;

    /// <summary>
    /// The whole file is read into memory first, and progress is reported once, as complete, only
    /// after the model has been built.
    /// </summary>
    public static Model3D Read(string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // GetFullPath comes before GetDirectoryName so that a bare file name still yields a folder
        // against which relative texture paths can resolve.
        Model3D model = Read(File.ReadAllBytes(path), Path.GetDirectoryName(Path.GetFullPath(path)), cancellationToken);
        progress?.Report(1);
        return model;
    }

    // A seam driven by raw bytes so the reader can be tested without the file system.
    internal static Model3D Read(byte[] data, string? directory, CancellationToken cancellationToken)
    {
        FbxNode document;
        // Only these four exception types become InvalidDataException, with the original kept as
        // the inner exception; any other exception, cancellation included, passes through
        // unchanged.
        try
        {
            document = FbxParser.Parse(data, cancellationToken);
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException or OverflowException or FormatException)
        {
            throw new InvalidDataException("The FBX file is cut short or damaged.", exception);
        }

        // The filter lets cancellation, memory exhaustion, an InvalidDataException already raised
        // (such as a bad vertex reference) and file errors from texture loading through as they
        // are, and wraps anything else with its message.
        try
        {
            return new Scene(document, directory).Build(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException and not InvalidDataException and not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException($"The FBX model could not be read: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Object IDs may arrive as long or as string; both become one ordinal dictionary key, so
    /// 12345L and "12345" meet. Any other type yields null, and the node or connection carrying it
    /// is skipped.
    /// </summary>
    private static string? KeyOf(object value) => value switch
    {
        long number => number.ToString(CultureInfo.InvariantCulture),
        string text => text,
        _ => null
    };

    /// <summary>
    /// All maps are filled in the constructor and only read or cached into by Build, so Build must
    /// not run before construction finishes.
    /// </summary>
    private sealed class Scene
    {
        private readonly string? _directory;
        /// <summary>
        /// Keeps the first occurrence of each key in file order, which fixes the order in which
        /// Build emits parts and first references materials.
        /// </summary>
        private readonly List<(string Key, FbxNode Node)> _ordered = [];
        /// <summary>
        /// On a duplicate key the first node wins; the later one is ignored everywhere.
        /// </summary>
        private readonly Dictionary<string, FbxNode> _objects = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by object type name, which is the node name, so a "Model" instance falls back to
        /// the "Model" template.
        /// </summary>
        private readonly Dictionary<string, FbxNode> _templates = new(StringComparer.Ordinal);
        private readonly FbxNode? _settings;
        /// <summary>
        /// Child model key to parent model key; only the first Model-&gt;Model connection of a
        /// child counts.
        /// </summary>
        private readonly Dictionary<string, string> _parents = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<FbxNode>> _geometries = new(StringComparer.Ordinal);
        /// <summary>
        /// Model key to material keys in connection order; that order gives the slot numbers the
        /// material layer of a geometry refers to.
        /// </summary>
        private readonly Dictionary<string, List<string>> _materials = new(StringComparer.Ordinal);
        /// <summary>
        /// Material key to texture key, plus whether the connection named exactly DiffuseColor or
        /// nothing at all.
        /// </summary>
        private readonly Dictionary<string, (string Texture, bool Diffuse)> _textures = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _videos = new(StringComparer.Ordinal);
        /// <summary>
        /// World matrices per model key, filled lazily by World and shared by children that reach
        /// the same parent.
        /// </summary>
        private readonly Dictionary<string, Matrix4x4> _world = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _materialIndex = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds null results too, so a texture that could not be found is not searched for again.
        /// </summary>
        private readonly Dictionary<string, Texture3D?> _loaded = new(StringComparer.Ordinal);

        public Scene(FbxNode document, string? directory)
        {
            _directory = directory;
            _settings = document.Child("GlobalSettings");

            // Nodes without properties, or whose first property is not an ID, cannot be connected
            // and are skipped.
            foreach (FbxNode node in document.Child("Objects")?.Children ?? [])
            {
                if (node.Properties.Count == 0 || KeyOf(node.Properties[0]) is not { } key)
                {
                    continue;
                }

                if (_objects.TryAdd(key, node))
                {
                    _ordered.Add((key, node));
                }
            }

            // The first template per type name wins.
            foreach (FbxNode type in document.Child("Definitions")?.ChildrenNamed("ObjectType") ?? [])
            {
                if (type.Text(0) is { } typeName && type.Child("PropertyTemplate") is { } template)
                {
                    _templates.TryAdd(typeName, template);
                }
            }

            // Property 1 is the child and 2 the parent; both must be known objects, so a link to a
            // parent outside Objects is dropped and that model simply gets no parent entry.
            foreach (FbxNode connection in document.Child("Connections")?.Children ?? [])
            {
                if (connection.Name is not ("C" or "Connect") || connection.Properties.Count < 3
                    || KeyOf(connection.Properties[1]) is not { } child || KeyOf(connection.Properties[2]) is not { } parent
                    || !_objects.TryGetValue(child, out FbxNode? childNode) || !_objects.TryGetValue(parent, out FbxNode? parentNode))
                {
                    continue;
                }

                // The fourth value, present on object-to-property connections, names the slot the
                // child plugs into.
                string? property = connection.Text(3);
                // Any other pairing of node names is ignored.
                switch (childNode.Name + "->" + parentNode.Name)
                {
                    case "Geometry->Model":
                        Add(_geometries, parent, childNode);
                        break;
                    case "Model->Model":
                        _parents.TryAdd(child, parent);
                        break;
                    case "Material->Model":
                        Add(_materials, parent, child);
                        break;
                    case "Texture->Material":
                        // Only a diffuse connection; a normal or emissive map on that slot is not what the colour should show.
                        if (!IsDiffuse(property))
                        {
                            break;
                        }

                        // Example: a texture first arrives on "DiffuseFactor" and is stored with
                        // false, then a second one arrives on "DiffuseColor" and replaces it; a
                        // later third texture on "DiffuseColor" does not.
                        bool diffuse = property is null or "DiffuseColor";
                        if (!_textures.TryGetValue(parent, out (string, bool) existing) || (diffuse && !existing.Item2))
                        {
                            _textures[parent] = (child, diffuse);
                        }

                        break;
                    // Only the first video of a texture is kept.
                    case "Video->Texture":
                        _videos.TryAdd(parent, child);
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the list on first use, so a key is present only once it has at least one value.
        /// </summary>
        private static void Add<T>(Dictionary<string, List<T>> lists, string key, T value)
        {
            if (!lists.TryGetValue(key, out List<T>? list))
            {
                lists[key] = list = [];
            }

            list.Add(value);
        }

        /// <summary>
        /// A null slot counts as diffuse; otherwise a case-insensitive substring test, so
        /// "DiffuseFactor" and "Maya|baseColor" pass while "NormalMap" does not.
        /// </summary>
        private static bool IsDiffuse(string? property) => property is null || property.Contains("Diffuse", StringComparison.OrdinalIgnoreCase) || property.Contains("BaseColor", StringComparison.OrdinalIgnoreCase) || property.Contains("base_color", StringComparison.OrdinalIgnoreCase);

        public Model3D Build(CancellationToken cancellationToken)
        {
            Model3D model = new();
            // With UnitScaleFactor 1 the scale is 10; the scale is uniform, so it commutes with
            // the axis swap.
            Matrix4x4 scene = AxisConversion() * Matrix4x4.CreateScale(UnitScale() * MillimetresPerCentimetre);
            foreach ((string key, FbxNode node) in _ordered)
            {
                if (node.Name != "Model")
                {
                    continue;
                }

                // A mesh node that the geometry connection did not name still holds its own vertex list, and is read instead of being skipped.
                List<FbxNode>? geometries = _geometries.GetValueOrDefault(key)
                    ?? (node.Child("PolygonVertexIndex") != null ? [node] : null);
                // A model with neither contributes no mesh, but it can still sit in a parent chain
                // through World.
                if (geometries is null)
                {
                    continue;
                }

                // The node's geometric transform, then its local transform through its parents, then the scene's axis and unit conversion.
                Matrix4x4 worldMatrix = Geometric(node) * World(key, 0) * scene;
                // MaterialIndex appends a material to the model on first reference, so
                // model.Materials follows the order of first use. A model without materials gets
                // empty slots, and its polygons all land in part -1.
                List<int>? slots = _materials.GetValueOrDefault(key)?.Select(m => MaterialIndex(model, m)).ToList();
                slots ??= [];
                foreach (FbxNode geometry in geometries)
                {
                    // Every geometry of the model shares the same world matrix and slot list.
                    AddMesh(model, geometry, NameOf(node), worldMatrix, slots, cancellationToken);
                }
            }

            return model;
        }

        // The axis conversion the modelling tool recorded, as the Y-up right-handed space the rest of the reader speaks: the channel swap,
        // the matching sign flips, and the inverted depth axis that keeps a right-handed scene a right-handed space rather than a mirror image.
        private Matrix4x4 AxisConversion()
        {
            // Missing settings default to Y up (1) and X as the coordinate axis (0).
            int up = (int)(Number(_settings, "UpAxis") ?? 1);
            int coord = (int)(Number(_settings, "CoordAxis") ?? 0);
            if (up is < 0 or > 2)
            {
                up = 1;
            }

            // A coordinate axis equal to the up axis, or out of range, is replaced by the first
            // other axis.
            if (coord is < 0 or > 2 || coord == up)
            {
                coord = up == 0 ? 1 : 0;
            }

            // The axes 0, 1 and 2 sum to 3, so this is the remaining axis; for up 2 and coord 0 it
            // is 1.
            int depth = 3 - up - coord;
            Matrix4x4 matrix = Matrix4x4.Identity;
            // Clears the diagonal so that each output column gets exactly one non-zero entry
            // below.
            matrix[0, 0] = matrix[1, 1] = matrix[2, 2] = 0;
            // With row vectors, entry [i, j] feeds input axis i into output axis j, so the file's
            // coordinate axis becomes X and its up axis becomes Y.
            matrix[coord, 0] = Number(_settings, "CoordAxisSign") is not null and < 0 ? -1 : 1;
            matrix[up, 1] = Number(_settings, "UpAxisSign") is not null and < 0 ? -1 : 1;
            matrix[depth, 2] = 1;
            // Example: up 2, coord 0, depth 1 is a swap of two axes with determinant -1, so depth
            // turns to -1 and (x, y, z) maps to (x, z, -y).
            if (matrix.GetDeterminant() < 0)
            {
                matrix[depth, 2] = -1;
            }

            return matrix;
        }

        private float UnitScale()
        {
            double scale = Number(_settings, "UnitScaleFactor") ?? 1;
            // NaN fails the comparison and infinity fails IsFinite, so both, like zero or a
            // negative factor, fall back to 1.
            return scale is > 0 and var value && double.IsFinite(value) ? (float)value : 1;
        }

        /// <summary>
        /// The local matrix is followed by the parent's world matrix, since System.Numerics
        /// multiplies row vectors left to right.
        /// </summary>
        private Matrix4x4 World(string key, int depth)
        {
            if (_world.TryGetValue(key, out Matrix4x4 cached))
            {
                return cached;
            }

            // Every key reaching here is a model key or a parent recorded only after both ends
            // were found in _objects, so the lookup holds.
            Matrix4x4 local = Local(_objects[key]);
            // The depth cap ends the recursion on a very long or cyclic parent chain; a cycle is
            // walked until the cap is reached and then cut.
            if (depth < 512 && _parents.TryGetValue(key, out string? parent))
            {
                local *= World(parent, depth + 1);
            }

            return _world[key] = local;
        }

        private Matrix4x4 Local(FbxNode node)
        {
            Vector3 translation = Vector(node, "Lcl Translation") ?? Vector3.Zero;
            Vector3 rotation = Vector(node, "Lcl Rotation") ?? Vector3.Zero;
            Vector3 scaling = Vector(node, "Lcl Scaling") ?? Vector3.One;
            Vector3 preRotation = Vector(node, "PreRotation") ?? Vector3.Zero;
            Vector3 postRotation = Vector(node, "PostRotation") ?? Vector3.Zero;
            Vector3 rotationOffset = Vector(node, "RotationOffset") ?? Vector3.Zero;
            Vector3 rotationPivot = Vector(node, "RotationPivot") ?? Vector3.Zero;
            Vector3 scalingOffset = Vector(node, "ScalingOffset") ?? Vector3.Zero;
            Vector3 scalingPivot = Vector(node, "ScalingPivot") ?? Vector3.Zero;
            // Only Lcl Rotation follows this order; pre- and post-rotation are always composed as
            // XYZ.
            int order = (int)(Number(node, "RotationOrder") ?? 0);

            // The pivot chain FBX stores, T·Roff·Rp·PreRotation·Rotation·PostRotation⁻¹·Rp⁻¹·Soff·Sp·Scaling·Sp⁻¹,
            // written in row-vector order with the neighbouring translations folded together.
            Matrix4x4 postRotationInverse;
            // A rotation matrix always has an inverse, so the return value of Invert is not
            // consulted.
            Matrix4x4.Invert(Euler(postRotation, 0), out postRotationInverse);
            // Example: a RotationPivot of (1,0,0) with a 90° Z rotation leaves the point (1,0,0)
            // in place: it moves to the origin, rotates, and moves back.
            return Matrix4x4.CreateTranslation(-scalingPivot) * Matrix4x4.CreateScale(scaling)
                * Matrix4x4.CreateTranslation(scalingPivot + scalingOffset - rotationPivot) * postRotationInverse
                * Euler(rotation, order) * Euler(preRotation, 0)
                * Matrix4x4.CreateTranslation(rotationPivot + rotationOffset + translation);
        }

        /// <summary>
        /// The geometric transform applies only to this node's own mesh; it is kept out of World,
        /// so children do not inherit it.
        /// </summary>
        private Matrix4x4 Geometric(FbxNode node)
        {
            Vector3 scale = Vector(node, "GeometricScaling") ?? Vector3.One;
            Vector3 rotation = Vector(node, "GeometricRotation") ?? Vector3.Zero;
            Vector3 translation = Vector(node, "GeometricTranslation") ?? Vector3.Zero;
            return Matrix4x4.CreateScale(scale) * Euler(rotation, 0) * Matrix4x4.CreateTranslation(translation);
        }

        // A Euler rotation about each axis combined by order: 0 is the FBX default XYZ, 1-5 the five other permutations.
        private static Matrix4x4 Euler(Vector3 degrees, int order)
        {
            // A zero rotation returns an exact identity rather than one carrying floating-point
            // noise.
            if (degrees == Vector3.Zero)
            {
                return Matrix4x4.Identity;
            }

            Matrix4x4 x = Matrix4x4.CreateRotationX(degrees.X * MathF.PI / 180);
            Matrix4x4 y = Matrix4x4.CreateRotationY(degrees.Y * MathF.PI / 180);
            Matrix4x4 z = Matrix4x4.CreateRotationZ(degrees.Z * MathF.PI / 180);
            // The leftmost factor is applied first, so 0 rotates about X, then Y, then Z; 1 to 5
            // are XZY, YZX, YXZ, ZXY and ZYX, and any other value falls back to XYZ.
            return order switch
            {
                1 => x * z * y,
                2 => y * z * x,
                3 => y * x * z,
                4 => z * x * y,
                5 => z * y * x,
                _ => x * y * z
            };
        }

        // A property is read from the instance first and then, through the type name the instance carries, from the type's
        // template: the way a value the modelling tool left at its default stays legible.
        private FbxNode? Property(FbxNode? node, string name)
        {
            if (node is null)
            {
                return null;
            }

            if (FindProperty(node, name) is { } local)
            {
                return local;
            }

            // The GlobalSettings node goes through this lookup too and returns null when no
            // template exists under its name.
            return _templates.TryGetValue(node.Name, out FbxNode? template) ? FindProperty(template, name) : null;
        }

        /// <summary>
        /// Searches every Properties70 or Properties60 child in order and returns the first P or
        /// Property entry whose first value matches the name.
        /// </summary>
        internal static FbxNode? FindProperty(FbxNode owner, string name)
        {
            foreach (FbxNode container in owner.Children)
            {
                if (container.Name is not "Properties70" and not "Properties60")
                {
                    continue;
                }

                foreach (FbxNode property in container.Children)
                {
                    // The first value of a property entry is its name; the type, flags and values
                    // follow it.
                    if (property.Name is "P" or "Property" && property.Text(0) == name)
                    {
                        return property;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty list when the property is missing, so callers see absence as a count of
        /// zero.
        /// </summary>
        private List<double> Numbers(FbxNode? node, string name)
        {
            List<double> values = [];
            FbxNode? property = Property(node, name);
            if (property != null)
            {
                // Skips the name, and AsNumber drops the string type fields: P: "Lcl Translation",
                // "Lcl Translation", "", "A", 1, 2, 3 gives [1, 2, 3].
                foreach (double value in from v in property.Properties.Skip(1) select AsNumber(v) into n where n.HasValue select n.Value)
                {
                    values.Add(value);
                }
            }

            return values;
        }

        /// <summary>
        /// The first numeric value, or null when there is none.
        /// </summary>
        private double? Number(FbxNode? node, string name) => Numbers(node, name) is [var first, ..] ? first : null;

        private Vector3? Vector(FbxNode node, string name)
        {
            List<double> numbers = Numbers(node, name);
            if (numbers.Count < 3)
            {
                return null;
            }

            Vector3 value = new((float)numbers[0], (float)numbers[1], (float)numbers[2]);
            // A value that overflows float, such as 1e300, becomes infinity and yields null, so
            // the caller falls back to its default.
            return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) ? value : null;
        }

        /// <summary>
        /// Booleans read as 1 or 0; any other type, strings included, yields null.
        /// </summary>
        private static double? AsNumber(object value) => value switch
        {
            long number => number,
            double number => number,
            bool flag => flag ? 1 : 0,
            _ => null
        };

        private static string NameOf(FbxNode node)
        {
            // A Model's name property is "Name\0\x01Type"; older exports write "Type::Name".
            string text = node.Properties.OfType<string>().FirstOrDefault() ?? "";
            // Example: "Cube\0\x01Model" gives "Cube", "Model::Cube" gives "Cube", plain text is
            // kept, and a node with no string property gives "".
            int separator = text.IndexOf("\0\x01", StringComparison.Ordinal);
            if (separator >= 0)
            {
                return text[..separator];
            }

            int nested = text.IndexOf("::", StringComparison.Ordinal);
            return nested < 0 ? text : text[(nested + 2)..];
        }

        private int MaterialIndex(Model3D model, string key)
        {
            if (_materialIndex.TryGetValue(key, out int cached))
            {
                return cached;
            }

            FbxNode node = _objects[key];
            // Falls back from DiffuseColor to the older Diffuse property, then to a mid grey of
            // 0.8.
            Vector3 color = Vector(node, "DiffuseColor") ?? Vector(node, "Diffuse") ?? new Vector3(0.8f);
            // Colour channels and opacity are clamped to 0..1, so an opacity of 2 becomes 1.
            float opacity = Math.Clamp((float)(Number(node, "Opacity") ?? 1), 0, 1);
            Material3D material = new()
            {
                Name = NameOf(node),
                BaseColor = new Vector4(Vector3.Clamp(color, Vector3.Zero, Vector3.One), opacity),
                BaseColorTexture = _textures.TryGetValue(key, out (string Texture, bool Diffuse) bound) ? Texture(bound.Texture) : null
            };
            // The slot is the material's position in model.Materials, taken before appending, so
            // the first material referenced gets 0.
            int index = model.Materials.Count;
            model.Materials.Add(material);
            return _materialIndex[key] = index;
        }

        // A texture is loaded once per texture object, from the embedded content or else from the first file that resolves.
        private Texture3D? Texture(string key)
        {
            if (_loaded.TryGetValue(key, out Texture3D? cached))
            {
                return cached;
            }

            FbxNode node = _objects[key];
            // The video holding embedded content is found through the texture's connection, if it
            // has one.
            FbxNode? video = _videos.TryGetValue(key, out string? attached) ? _objects[attached] : null;
            // Candidates come from the texture's children and then the video's, with backslashes
            // turned into forward slashes, so "C:\tex\wood.png" becomes "C:/tex/wood.png"; empty
            // strings and repeats are dropped.
            string[] candidates = new[] { node, video }
                 .OfType<FbxNode>().SelectMany(n => n.Children).Where(c => c.Name is "RelativeFilename" or "FileName" or "Filename")
                 .Select(c => c.Text(0)?.Replace('\\', '/')).OfType<string>().Where(s => s.Length > 0).Distinct().ToArray();
            // The name comes from the first candidate with a non-empty file name, or else from the
            // texture node's own name.
            string name = candidates.Select(Path.GetFileNameWithoutExtension).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? NameOf(node);
            // The extension serves only as a hint for sniffing embedded bytes; files are sniffed
            // by their own resolved extension.
            string extension = candidates.Select(Path.GetExtension).FirstOrDefault(e => !string.IsNullOrEmpty(e)) ?? "";
            Texture3D? texture = null;

            // An embedded image rides in the Video node; the candidate paths resolve against the model's folder.
            if (video?.Child("Content") is { } content && Embedded(content) is { Length: > 0 } inline)
            {
                // Embedded content takes precedence over any file path.
                texture = new Texture3D(inline, Texture3D.Sniff(inline, extension), name);
            }
            else
            {
                // The first candidate that ObjFormat.Resolve turns into a path is read, and a read
                // error there propagates unwrapped.
                foreach (string relative in candidates)
                {
                    if (ObjFormat.Resolve(_directory, relative) is { } path)
                    {
                        byte[] bytes = File.ReadAllBytes(path);
                        texture = new Texture3D(bytes, Texture3D.Sniff(bytes, Path.GetExtension(path)), name);
                        break;
                    }
                }
            }

            _loaded[key] = texture;
            return texture;
        }

        private static byte[]? Embedded(FbxNode content)
        {
            // Exactly one property holding a byte array is taken as the raw image.
            if (content.Properties is [byte[] raw])
            {
                return raw;
            }

            // Some exporters base64-encode the byte array into the node text.
            string text = string.Concat(content.Properties.OfType<string>());
            // Every string property is concatenated before decoding; empty text or invalid base64
            // gives null, so the file candidates are tried instead.
            if (text.Length == 0)
            {
                return null;
            }

            try
            {
                return Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static void AddMesh(Model3D model, FbxNode geometry, string name, Matrix4x4 transform, List<int> slots, CancellationToken cancellationToken)
        {
            // Vertices are flat x, y, z triples; both arrays must exist, or the geometry adds
            // nothing.
            double[]? vertices = Doubles(geometry.Child("Vertices"));
            int[]? indices = Ints(geometry.Child("PolygonVertexIndex"));
            if (vertices is null || indices is null)
            {
                return;
            }

            // Integer division ignores a trailing partial triple.
            int controlPoints = vertices.Length / 3;
            Layer? normals = Layer.Of(geometry, "LayerElementNormal", "Normals", "NormalsIndex", 3);
            Layer? texCoords = Layer.Of(geometry, "LayerElementUV", "UV", "UVIndex", 2);
            Layer? colors = Layer.Of(geometry, "LayerElementColor", "Colors", "ColorIndex", 4);
            // The material layer has no index table name, so its values are read directly even
            // when the layer declares an index reference.
            Layer? materials = Layer.Of(geometry, "LayerElementMaterial", "Materials", null, 1);

            // One part per material, because a part binds a single surface; a geometry with none still gets one.
            Dictionary<int, PartBuilder> parts = [];
            // Holds the part vertex indices of the current polygon and is reused for each polygon.
            List<int> polygon = [];
            int start = 0, polygonIndex = 0;
            for (int i = 0; i < indices.Length; i++)
            {
                // Cancellation is checked once every 65,536 indices.
                if ((i & 0xFFFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // A negative index closes its polygon, the last corner stored as the bitwise complement of its index.
                if (indices[i] >= 0 && i + 1 < indices.Length)
                {
                    continue;
                }

                // Read at the polygon's closing corner; with ByPolygon this is the polygon's
                // entry, and an absent sample gives -1.
                int observed = materials == null ? 0 : (int)(materials.Get1(i, 0, polygonIndex) ?? -1);
                // The unsigned cast sends negative values out of range: with slots [4, 7], 1 gives
                // material 7, while 2 or -1 gives -1. Two slots bound to the same material share a
                // single part.
                int material = (uint)observed < slots.Count ? slots[observed] : -1;
                // A part gets an attribute list only for each layer the geometry has, so its lists
                // match the layers found.
                if (!parts.TryGetValue(material, out PartBuilder? builder))
                {
                    parts[material] = builder = new PartBuilder(new MeshPart
                    {
                        Name = name,
                        Material = material,
                        Normals = normals == null ? null : [],
                        TexCoords = texCoords == null ? null : [],
                        Colors = colors == null ? null : []
                    });
                }

                polygon.Clear();
                // The final entry also closes a polygon even without a negative index, so an
                // unterminated last polygon is still read.
                for (int corner = start; corner <= i; corner++)
                {
                    // Example: -1 gives control point 0 and -5 gives 4; the result is never
                    // negative.
                    int controlPoint = indices[corner] < 0 ? ~indices[corner] : indices[corner];
                    // The message counts vertices from 1.
                    if (controlPoint >= controlPoints)
                    {
                        throw new InvalidDataException($"A polygon of the FBX model refers to vertex {controlPoint + 1}, but the mesh has only {controlPoints} vertices.");
                    }

                    polygon.Add(builder.Vertex(vertices, controlPoint, normals?.Get3(corner, controlPoint, polygonIndex), texCoords?.Get2(corner, controlPoint, polygonIndex), colors?.Get4(corner, controlPoint, polygonIndex)));
                }

                // The span views the reused list, which is cleared before the next polygon.
                Triangulator.AddPolygon(builder.Part, CollectionsMarshal.AsSpan(polygon));
                start = i + 1;
                polygonIndex++;
            }

            foreach (PartBuilder builder in parts.Values)
            {
                MeshPart part = builder.Part;
                // One corner without a normal makes the whole part's normals recomputed, and this
                // happens before the world transform is applied.
                if (builder.MissingNormal)
                {
                    part.ComputeNormals();
                }

                part.Transform(transform);
                model.Parts.Add(part);
            }
        }

        /// <summary>
        /// A single packed array is widened to double; scalar properties, as in text files, are
        /// gathered through AsNumber. A null node gives null.
        /// </summary>
        private static double[]? Doubles(FbxNode? node) => node?.Properties is [var packed] ? packed switch
        {
            double[] values => values,
            float[] values => Array.ConvertAll(values, v => (double)v),
            int[] values => Array.ConvertAll(values, v => (double)v),
            long[] values => Array.ConvertAll(values, v => (double)v),
            _ => node.Properties.Select(AsNumber).OfType<double>().ToArray()
        } : node?.Properties?.Select(AsNumber).OfType<double>().ToArray();

        /// <summary>
        /// Long values are clamped into the int range before narrowing; everything else goes
        /// through Doubles and is clamped the same way.
        /// </summary>
        private static int[]? Ints(FbxNode? node) => node?.Properties is [var packed] ? packed switch
        {
            int[] values => values,
            long[] values => values.Select(v => (int)Math.Clamp(v, int.MinValue, int.MaxValue)).ToArray(),
            _ => Doubles(node)?.Select(v => (int)Math.Clamp(v, int.MinValue, int.MaxValue)).ToArray()
        } : Doubles(node)?.Select(v => (int)Math.Clamp(v, int.MinValue, int.MaxValue)).ToArray();

        // One per-vertex or per-corner or per-face value set as the source names them. AllSame repeats its only entry; the remaining fallback is index 0.
        private sealed class Layer
        {
            /// <summary>
            /// "ByVertice", "ByVertex" and "ByControlPoint" all map to ByControlPoint; an unknown
            /// mapping makes Of skip the element.
            /// </summary>
            public enum Mapping
            {
                ByPolygonVertex,
                ByControlPoint,
                ByPolygon,
                AllSame
            }

            private readonly double[] _values;
            private readonly int[]? _index;
            private readonly Mapping _mapping;
            private readonly int _width;

            /// <summary>
            /// The width is the number of doubles per sample, and each layer is read only through
            /// the getter of its own width.
            /// </summary>
            public Layer(double[] values, int[]? index, Mapping mapping, int width)
            {
                _values = values;
                _index = index;
                _mapping = mapping;
                _width = width;
            }

            /// <summary>
            /// Returns the first element with non-empty data and a known mapping, provided the
            /// element also has its index table when it declares IndexToDirect or Index and an
            /// index name applies. A UV element that is indexed but has no UVIndex is passed over
            /// for the next one.
            /// </summary>
            public static Layer? Of(FbxNode geometry, string element, string data, string? indexName, int width)
            {
                foreach (FbxNode node in geometry.ChildrenNamed(element))
                {
                    double[]? values = Doubles(node.Child(data));
                    if (values is not { Length: > 0 })
                    {
                        continue;
                    }

                    // Text(0) reads the element's first value, the mapping keyword.
                    Mapping? mapping = node.Child("MappingInformationType")?.Text(0) switch
                    {
                        "ByPolygonVertex" => Mapping.ByPolygonVertex,
                        "ByVertice" or "ByVertex" or "ByControlPoint" => Mapping.ByControlPoint,
                        "ByPolygon" => Mapping.ByPolygon,
                        "AllSame" => Mapping.AllSame,
                        _ => null
                    };
                    if (mapping is null)
                    {
                        continue;
                    }

                    string? reference = node.Child("ReferenceInformationType")?.Text(0);
                    bool indexed = reference is "IndexToDirect" or "Index";
                    bool named = indexName != null;
                    // Direct references use the values by position, with no index table.
                    int[]? index = indexed && named ? Ints(node.Child(indexName!)) : null;
                    if (!indexed || !named || index != null)
                    {
                        return new Layer(values, index, mapping.Value, width);
                    }
                }

                return null;
            }

            /// <summary>
            /// Offset has already checked that all width values fit, so at + 2 stays in range.
            /// </summary>
            public Vector3? Get3(int corner, int controlPoint, int polygon) => Offset(corner, controlPoint, polygon) is var at && at >= 0 ? new Vector3((float)_values[at], (float)_values[at + 1], (float)_values[at + 2]) : null;
            public Vector2? Get2(int corner, int controlPoint, int polygon) => Offset(corner, controlPoint, polygon) is var at && at >= 0 ? new Vector2((float)_values[at], (float)_values[at + 1]) : null;
            public Vector4? Get4(int corner, int controlPoint, int polygon) => Offset(corner, controlPoint, polygon) is var at && at >= 0 ? new Vector4((float)_values[at], (float)_values[at + 1], (float)_values[at + 2], (float)_values[at + 3]) : null;
            public double? Get1(int corner, int controlPoint, int polygon) => Offset(corner, controlPoint, polygon) is var at && at >= 0 ? _values[at] : null;

            // The value index the mapping selects, through the index table when there is one; -1 where the sample is absent.
            private int Offset(int corner, int controlPoint, int polygon)
            {
                // AllSame always uses sample 0.
                int observed = _mapping switch
                {
                    Mapping.ByPolygonVertex => corner,
                    Mapping.ByControlPoint => controlPoint,
                    Mapping.ByPolygon => polygon,
                    _ => 0
                };
                // An index table entry outside the table reads as -1.
                int reference = _index is not null ? ((uint)observed < _index.Length ? _index[observed] : -1) : observed;
                // The long multiply keeps a huge reference from overflowing. Example: width 2,
                // corner 5 and _index[5] = 2 give offset 4, which needs at least 6 values.
                return reference < 0 || (long)(reference + 1) * _width > _values.Length ? -1 : reference * _width;
            }
        }

        // The vertices of one part, shared between corners that carry the same values. A corner of a part with normals that
        // carries none is flagged so the part's normals are recomputed.
        private sealed class PartBuilder(MeshPart part)
        {
            /// <summary>
            /// The key is the control point plus its normal, UV and colour, with absent values as
            /// zero, so corners match only when all of them agree; a UV seam produces two vertices
            /// on one control point.
            /// </summary>
            private readonly Dictionary<(int, Vector3, Vector2, Vector4), int> _vertices = [];

            public MeshPart Part { get; } = part;

            /// <summary>
            /// Set only when the part has a normal list and a corner brings a null or zero normal.
            /// </summary>
            public bool MissingNormal { get; private set; }

            /// <summary>
            /// Returns the part vertex index for the corner, adding a vertex only for an unseen
            /// key.
            /// </summary>
            public int Vertex(double[] positions, int controlPoint, Vector3? normal, Vector2? uv, Vector4? color)
            {
                if (Part.Normals != null && (normal == null || normal == Vector3.Zero))
                {
                    MissingNormal = true;
                }

                (int, Vector3, Vector2, Vector4) key = (controlPoint, normal ?? Vector3.Zero, uv ?? Vector2.Zero, color ?? Vector4.Zero);
                // An absent normal and a zero normal give the same key and merge.
                if (_vertices.TryGetValue(key, out int existing))
                {
                    return existing;
                }

                // Positions are taken untransformed from the raw array; the world matrix is
                // applied later to the whole part.
                Vector3 position = new((float)positions[controlPoint * 3], (float)positions[controlPoint * 3 + 1], (float)positions[controlPoint * 3 + 2]);
                int index = Part.AddVertex(position, normal, uv, color);
                _vertices[key] = index;
                return index;
            }
        }
    }
}
