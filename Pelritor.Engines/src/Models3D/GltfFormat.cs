using System.Numerics;
using ImageMagick;
using SharpGLTF.Schema2;
using SharpGLTF.Validation;

namespace Pelritor.Engines.Models3D;

// Reads and writes glTF 2.0 through SharpGLTF. The one feature it cannot do is decode Draco or meshopt buffers,
// which is reported as an error rather than silently dropped.
internal static class GltfFormat
{
    private const float MillimetresPerMetre = 1000f;

    // glTF is in metres and the model is in millimetres, so every node transform is scaled once; the part
    // coordinates themselves are then exactly as the file spelt them.
    public static Model3D Read(string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ModelRoot root;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            var context = ReadContext.Create(name =>
                File.ReadAllBytes(ObjFormat.Resolve(directory, Uri.UnescapeDataString(name)) ?? throw new FileNotFoundException(name + " is not in the model's folder.", name)));
            context.Validation = ValidationMode.Skip;  // report problems through our own error, not theirs
            using (var stream = File.OpenRead(path))
                root = context.ReadSchema2(stream);
        }
        catch (FileNotFoundException ex)
        {
            // "The .bin is missing" is the everyday glTF failure: name the file the user has to go and find.
            throw new InvalidDataException("A file the glTF model refers to is missing: " + Path.GetFileName(ex.FileName ?? ex.Message), ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException and not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException(Describe(ex), ex);
        }

        progress?.Report(0.4);

        // Draco and meshopt are buffer *encodings*, not geometry this renderer carries.
        var encoded = root.ExtensionsUsed.FirstOrDefault(e => e is "KHR_draco_mesh_compression" or "EXT_meshopt_compression" or "KHR_meshopt_compression");
        if (encoded is not null)
            throw new InvalidDataException(Describe(new NotSupportedException(encoded)));

        try
        {
            return ReadScene(root, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException and not InvalidDataException)
        {
            throw new InvalidDataException("The glTF model could not be read: " + ex.Message, ex);
        }
    }

    // The default scene, flattened into world space. A file with no scene at all (a bare list of meshes) shows them in
    // their own coordinates rather than stacked on top of each other at the origin.
    private static Model3D ReadScene(ModelRoot root, CancellationToken cancellationToken)
    {
        var model = new Model3D();
        var materials = new Dictionary<Material, int>();
        var scene = root.DefaultScene ?? root.LogicalScenes.FirstOrDefault();
        var nodes = scene is not null
            ? Node.Flatten(scene)
            : root.LogicalNodes.Where(n => n.VisualParent is null).SelectMany(Node.Flatten);
        var scale = Matrix4x4.CreateScale(MillimetresPerMetre);
        foreach (var node in nodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mesh = node.Mesh;
            if (mesh is null) continue;
            var world = node.WorldMatrix * scale;
            foreach (var primitive in mesh.Primitives)
            {
                if (primitive.DrawPrimitiveType is not (PrimitiveType.TRIANGLES or PrimitiveType.TRIANGLE_STRIP or PrimitiveType.TRIANGLE_FAN))
                    continue;                  // points and lines have no faces to render
                var part = ReadPrimitive(primitive, model, materials);
                if (part is null) continue;
                part.Name = mesh.Name ?? node.Name ?? $"Mesh {mesh.LogicalIndex + 1}";
                part.Transform(world);
                model.Parts.Add(part);
            }
        }
        return model;
    }

    // A plain-language message for a file SharpGLTF could not read.
    private static string Describe(Exception ex) => ex.Message switch
    {
        var m when m.Contains("KHR_draco_mesh_compression", StringComparison.Ordinal) => "The glTF model is Draco-compressed (KHR_draco_mesh_compression), which Pelritor cannot decode.",
        var m when m.Contains("meshopt_compression", StringComparison.Ordinal) => "The glTF model is meshopt-compressed (EXT_meshopt_compression), which Pelritor cannot decode.",
        _ => "The file is not a valid glTF model: " + ex.Message,
    };

    private static MeshPart? ReadPrimitive(MeshPrimitive primitive, Model3D model, Dictionary<Material, int> materials)
    {
        var positions = primitive.GetVertexAccessor("POSITION");
        if (positions is null) return null;        // a primitive with no positions is invalid; skip it rather than crash

        var part = new MeshPart();
        var vertices = positions.AsVector3Array();
        part.Positions.Capacity = vertices.Count * 3;
        foreach (var v in vertices)
        {
            part.Positions.Add(v.X);
            part.Positions.Add(v.Y);
            part.Positions.Add(v.Z);
        }

        var normals = primitive.GetVertexAccessor("NORMAL");
        if (normals is not null && normals.Count == vertices.Count)
        {
            part.Normals = new List<float>(vertices.Count * 3);
            foreach (var n in normals.AsVector3Array())
            {
                part.Normals.Add(n.X);
                part.Normals.Add(n.Y);
                part.Normals.Add(n.Z);
            }
        }

        // The material, and the set of texture coordinates to sample it with: TEXCOORD_0 unless the material points
        // its base-colour texture at another set.
        var uvSet = 0;
        var material = primitive.Material;
        if (material is not null)
        {
            if (!materials.TryGetValue(material, out var index))
            {
                index = model.Materials.Count;
                model.Materials.Add(ReadMaterial(material, index: model.Materials.Count));
                materials[material] = index;
            }
            part.Material = index;
            uvSet = BaseColorChannel(material)?.TextureCoordinate ?? 0;
        }

        var uvAccessor = primitive.GetVertexAccessor($"TEXCOORD_{uvSet}") ?? primitive.GetVertexAccessor("TEXCOORD_0");
        if (uvAccessor is not null && uvAccessor.Count == vertices.Count)
        {
            part.TexCoords = new List<float>(vertices.Count * 2);
            foreach (var uv in uvAccessor.AsVector2Array())
            {
                part.TexCoords.Add(uv.X);
                part.TexCoords.Add(1 - uv.Y);      // glTF's v runs down from the top while OpenGL's runs up
            }
        }

        var colours = primitive.GetVertexAccessor("COLOR_0");
        if (colours is not null && colours.Count == vertices.Count)
        {
            part.Colors = new List<float>(vertices.Count * 4);
            foreach (var c in colours.AsColorArray(1f))
            {
                var linear = MeshMath.LinearToSrgb(c);  // decoded once on load, not in the shader, every frame
                part.Colors.Add(linear.X);
                part.Colors.Add(linear.Y);
                part.Colors.Add(linear.Z);
                part.Colors.Add(linear.W);
            }
        }

        foreach (var (a, b, c) in primitive.GetTriangleIndices())
            part.AddTriangle(a, b, c);
        return part;
    }

    // The base-colour channel, from whichever of the two spellings the file used (core glTF 'BaseColor', or the
    // 'Diffuse' of KHR_materials_pbrSpecularGlossiness).
    private static MaterialChannel? BaseColorChannel(Material material)
        => material.FindChannel("BaseColor") ?? material.FindChannel("Diffuse");

    private static Material3D ReadMaterial(Material source, int index)
    {
        var material = new Material3D
        {
            Name = string.IsNullOrEmpty(source.Name) ? $"Material {index + 1}" : source.Name,
            DoubleSided = source.DoubleSided,
        };
        if (BaseColorChannel(source) is { } channel)
        {
            material.BaseColor = channel.Color;

            // A channel is (color, texture); an embedded texture is raw image bytes, handed over untouched. A
            // texture with no content is left out.
            if (channel.Texture?.PrimaryImage?.Content is { IsEmpty: false } image)
            {
                var bytes = image.Content.ToArray();
                var name = channel.Texture.PrimaryImage.Name is { Length: > 0 } n ? Path.GetFileNameWithoutExtension(n) : $"texture{index + 1}";
                material.BaseColorTexture = new Texture3D(bytes, Texture3D.Sniff(bytes, image.FileExtension ?? "png"), name);
            }
        }
        return material;
    }

    public static void Write(Model3D model, Stream output, bool binary, CancellationToken cancellationToken)
    {
        var root = ModelRoot.CreateModel();
        root.Asset.Generator = "Pelritor";
        var scene = root.UseScene("Scene");
        var images = new Dictionary<Texture3D, Image>();
        var materials = new Material[model.Materials.Count];
        for (var i = 0; i < model.Materials.Count; i++)
            materials[i] = WriteMaterial(root, model.Materials[i], images);

        foreach (var part in model.Parts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mesh = root.CreateMesh(part.Name.Length > 0 ? part.Name : null);
            var primitive = mesh.CreatePrimitive();
            var vertexCount = part.VertexCount;
            // Millimetres back to glTF's metres.
            var positions = new Vector3[vertexCount];
            for (var i = 0; i < vertexCount; i++)
                positions[i] = part.Position(i) / MillimetresPerMetre;
            primitive.SetVertexAccessor("POSITION", Accessor(root, positions, DimensionType.VEC3, updateBounds: true));
            if (part.Normals is not null)
            {
                var normals = new Vector3[vertexCount];
                for (var i = 0; i < vertexCount; i++)
                {
                    var n = part.Normal(i);
                    normals[i] = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitY;
                }
                primitive.SetVertexAccessor("NORMAL", Accessor(root, normals, DimensionType.VEC3));
            }
            if (part.TexCoords is not null)
            {
                var uvs = new Vector2[vertexCount];
                for (var i = 0; i < vertexCount; i++)
                {
                    var uv = part.TexCoord(i);
                    uvs[i] = new Vector2(uv.X, 1 - uv.Y);  // OpenGL's v (bottom-up) back to glTF's (top-down)
                }
                primitive.SetVertexAccessor("TEXCOORD_0", Accessor(root, uvs, DimensionType.VEC2));
            }
            if (part.Colors is not null)
            {
                var colours = new Vector4[vertexCount];
                for (var i = 0; i < vertexCount; i++)
                    colours[i] = Vector4.Clamp(MeshMath.SrgbToLinear(part.Color(i)), Vector4.Zero, Vector4.One);
                primitive.SetVertexAccessor("COLOR_0", Accessor(root, colours, DimensionType.VEC4));
            }
            var indices = part.IndexSpan;
            var wide = vertexCount > 0xFFFF;                     // 16-bit indices cannot count past 65,535 vertices
            var indexBytes = new byte[indices.Length * (wide ? 4 : 2)];
            for (var i = 0; i < indices.Length; i++)
            {
                // The buffer is sized for the chosen width, so every write fits.
                _ = wide ? BitConverter.TryWriteBytes(indexBytes.AsSpan(i * 4), (uint)indices[i])
                         : BitConverter.TryWriteBytes(indexBytes.AsSpan(i * 2), (ushort)indices[i]);
            }
            var indexView = root.UseBufferView(indexBytes, target: BufferMode.ELEMENT_ARRAY_BUFFER);
            var indexAccessor = root.CreateAccessor();
            indexAccessor.SetIndexData(indexView, 0, indices.Length, wide ? IndexEncodingType.UNSIGNED_INT : IndexEncodingType.UNSIGNED_SHORT);
            primitive.SetIndexAccessor(indexAccessor);
            primitive.DrawPrimitiveType = PrimitiveType.TRIANGLES;
            if (part.Material >= 0 && part.Material < materials.Length)
                primitive.Material = materials[part.Material];

            scene.CreateNode(mesh.Name).Mesh = mesh;
        }

        var settings = new WriteSettings { MergeBuffers = true, Validation = ValidationMode.Strict };
        if (binary)
        {
            root.WriteGLB(output, settings);
            return;
        }
        WriteEmbeddedGltf(root.WriteGLB(settings), output);
    }

    private static Accessor Accessor<T>(ModelRoot root, T[] values, DimensionType dimensions, bool updateBounds = false)
        where T : unmanaged
    {
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
        var view = root.UseBufferView(bytes, target: BufferMode.ARRAY_BUFFER);
        var accessor = root.CreateAccessor();
        accessor.SetVertexData(view, 0, values.Length, new SharpGLTF.Memory.AttributeFormat(dimensions, EncodingType.FLOAT));
        // POSITION needs the minimum and maximum corners of the bounding box, which a viewer uses to frame the
        // camera and a renderer to cull.
        if (updateBounds) accessor.UpdateBounds();
        return accessor;
    }

    private static Material WriteMaterial(ModelRoot root, Material3D source, Dictionary<Texture3D, Image> images)
    {
        var material = root.CreateMaterial(source.Name.Length > 0 ? source.Name : null);
        material.InitializePBRMetallicRoughness();
        material.DoubleSided = source.DoubleSided;
        var colour = Vector4.Clamp(source.BaseColor, Vector4.Zero, Vector4.One);
        if (colour.W < 1) material.Alpha = AlphaMode.BLEND;

        var channel = material.FindChannel("BaseColor")!.Value;   // InitializePBRMetallicRoughness guarantees it
        channel.Color = colour;
        if (source.BaseColorTexture is { } texture)
        {
            if (!images.TryGetValue(texture, out var image))
            {
                image = root.UseImage(new SharpGLTF.Memory.MemoryImage(TextureForGltf(texture)));
                image.Name = texture.Name;
                images[texture] = image;
            }
            channel.SetTexture(0, image);
        }

        // Not metallic, and rough without being fully matte.
        var pbr = material.FindChannel("MetallicRoughness")!.Value;
        pbr.SetFactor("MetallicFactor", 0);
        pbr.SetFactor("RoughnessFactor", 0.8f);
        return material;
    }

    // glTF textures are PNG or JPEG; anything else is converted to PNG on the way out, with the DDS channel order
    // corrected first.
    private static byte[] TextureForGltf(Texture3D texture)
    {
        if (texture.Extension is "png" or "jpg")
            return texture.Data;
        try
        {
            using var image = new MagickImage(texture.Data);
            Magick.DdsChannelOrder.Correct(texture.Data, image);
            return image.ToByteArray(MagickFormat.Png32);
        }
        catch (MagickException ex)
        {
            throw new InvalidDataException($"The texture \"{texture.Name}.{texture.Extension}\" cannot be read: {ex.Message}", ex);
        }
    }

    // SharpGLTF's GLB output is repackaged as a text glTF: its JSON chunk with the buffer carried as a base-64
    // data URI.
    private static void WriteEmbeddedGltf(ArraySegment<byte> glb, Stream output)
    {
        var data = glb.AsSpan();
        var jsonLength = BitConverter.ToInt32(data[12..]);
        var json = System.Text.Json.Nodes.JsonNode.Parse(data.Slice(20, jsonLength))!.AsObject();
        var chunkStart = 20 + jsonLength;
        if (chunkStart + 8 <= data.Length && json["buffers"] is System.Text.Json.Nodes.JsonArray buffers && buffers.Count > 0)
        {
            var binLength = BitConverter.ToInt32(data[chunkStart..]);
            var buffer = data.Slice(chunkStart + 8, binLength);
            var declared = buffers[0]!["byteLength"]?.GetValue<int>() ?? binLength;
            buffers[0]!["uri"] = "data:application/octet-stream;base64," + Convert.ToBase64String(buffer[..Math.Min(declared, binLength)]);
        }
        using var writer = new System.Text.Json.Utf8JsonWriter(output, new() { Indented = true });
        json.WriteTo(writer);
    }
}
