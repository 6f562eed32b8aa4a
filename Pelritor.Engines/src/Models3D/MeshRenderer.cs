using System.Runtime.InteropServices;
using System.Numerics;
using SkiaSharp;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// Software rasteriser for a <see cref="Model3D"/>: parallel (axonometric) projection, Lambert
/// lit triangles with a z-buffer, textured faces tinted by the material's base colour and plain
/// vertex colours; no GPU involved, which keeps the preview icon dependency-free and deterministic.
/// An axonometric scene needs no clipping against the camera, so every triangle is walked once.
/// </summary>
internal static class MeshRenderer
{
    private static readonly Vector4 DefaultColor = new(0.72f, 0.74f, 0.78f, 1f);

    public static byte[] RenderPng(Model3D model, int size, CancellationToken cancellationToken)
    {
        // Supersample twofold: flat shading turns a coarsely segmented sphere into visible
        // facets, so the final downscale is what keeps the icon smooth.
        var full = size * 2;
        var pixels = new uint[full * full];
        var depth = new float[full * full];
        Array.Fill(depth, float.NegativeInfinity);

        // The image plane: the scene's own axes rotated to look at it from the upper front.
        var forward = Vector3.Normalize(new Vector3(-1, -1, -1));
        var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        var up = Vector3.Cross(right, forward);
        var light = Vector3.Normalize(-0.5f * right + 0.8f * up - 0.6f * forward);
        float minRight = float.MaxValue, maxRight = float.MinValue, minUp = float.MaxValue, maxUp = float.MinValue;
        foreach (var part in model.Parts)
        {
            for (var v = 0; v < part.VertexCount; v++)
            {
                var p = part.Position(v);
                var r = Vector3.Dot(p, right);
                var u = Vector3.Dot(p, up);
                minRight = MathF.Min(minRight, r);
                maxRight = MathF.Max(maxRight, r);
                minUp = MathF.Min(minUp, u);
                maxUp = MathF.Max(maxUp, u);
            }
        }
        var span = MathF.Max(maxRight - minRight, maxUp - minUp);
        var pixelsPerUnit = span > 0 && float.IsFinite(span) ? full * 0.9f / span : 1f;
        var centerX = (minRight + maxRight) / 2;
        var centerY = (minUp + maxUp) / 2;

        // Projection maps a model point to image space; the third axis keeps the depth that the
        // z-buffer compares (larger = nearer the viewer).
        Vector3 project(Vector3 p) => new(
            full / 2f + (Vector3.Dot(p, right) - centerX) * pixelsPerUnit,
            full / 2f - (Vector3.Dot(p, up) - centerY) * pixelsPerUnit,
            -Vector3.Dot(p, forward));

        var pictures = new Dictionary<Texture3D, Picture?>();
        foreach (var part in model.Parts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var material = model.MaterialOf(part);
            var texture = material?.BaseColorTexture is { } tex && part.TexCoords is not null ? Decode(pictures, tex) : null;
            var baseColor = Rgb(material is null ? DefaultColor : MeshMath.LinearToSrgb(material.BaseColor));
            var index = part.IndexSpan;
            for (var t = 0; t + 2 < index.Length; t += 3)
            {
                var a = index[t];
                var b = index[t + 1];
                var c = index[t + 2];
                var pa = part.Position(a);
                var pb = part.Position(b);
                var pc = part.Position(c);
                var normal = Vector3.Cross(pb - pa, pc - pa);
                if (normal.LengthSquared() == 0 || !float.IsFinite(normal.X))
                    continue;
                normal = Vector3.Normalize(normal);
                // Faces the viewer count as lit regardless of the declared normal's direction.
                if (Vector3.Dot(normal, forward) > 0)
                    normal = -normal;
                var intensity = 0.45f + 0.55f * MathF.Max(0, Vector3.Dot(normal, light));
                var shaded = part.Colors is null
                    ? new Paint(baseColor * intensity, baseColor * intensity, baseColor * intensity, texture, part.TexCoord(a), part.TexCoord(b), part.TexCoord(c))
                    : new Paint(Rgb(part.Color(a)) * intensity, Rgb(part.Color(b)) * intensity, Rgb(part.Color(c)) * intensity, null, default, default, default);
                Fill(pixels, depth, full, project(pa), project(pb), project(pc), shaded);
            }
        }

        // Scale the supersampled frame down to the requested size with mipmapped linear filtering.
        using var big = SKImage.FromPixelCopy(new SKImageInfo(full, full, SKColorType.Rgba8888, SKAlphaType.Premul),
            MemoryMarshal.AsBytes(pixels.AsSpan()), full * 4);
        using var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.DrawImage(big, new SKRect(0, 0, size, size), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var snapshot = surface.Snapshot();
        using var png = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    private static Vector3 Rgb(Vector4 color) => new(color.X, color.Y, color.Z);

    private readonly record struct Paint(Vector3 ColorA, Vector3 ColorB, Vector3 ColorC, Picture? Texture, Vector2 UvA, Vector2 UvB, Vector2 UvC);

    /// <summary>Twice the signed area, which is what all three edge functions measure.</summary>
    private static float Edge(Vector3 a, Vector3 b, float x, float y) => (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);

    private static void Fill(uint[] pixels, float[] depth, int size, Vector3 a, Vector3 b, Vector3 c, in Paint paint)
    {
        var area = Edge(a, b, c.X, c.Y);
        if (MathF.Abs(area) < 1e-6f || !float.IsFinite(area))
            return;
        var x0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
        var x1 = Math.Min(size - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
        var y0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
        var y1 = Math.Min(size - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
        var inv = 1 / area;
        var solid = paint.Texture is null && paint.ColorA == paint.ColorB && paint.ColorB == paint.ColorC;
        var solidColor = Pack(paint.ColorA);
        for (var y = y0; y <= y1; y++)
        {
            var py = y + 0.5f;
            var row = y * size;
            for (var x = x0; x <= x1; x++)
            {
                var px = x + 0.5f;
                var wa = Edge(b, c, px, py) * inv;
                var wb = Edge(c, a, px, py) * inv;
                var wc = Edge(a, b, px, py) * inv;
                if (wa < 0 || wb < 0 || wc < 0)
                    continue;
                var z = wa * a.Z + wb * b.Z + wc * c.Z;
                if (z <= depth[row + x])
                    continue;
                depth[row + x] = z;
                if (solid)
                {
                    pixels[row + x] = solidColor;
                    continue;
                }
                var color = wa * paint.ColorA + wb * paint.ColorB + wc * paint.ColorC;
                if (paint.Texture is { } texture)
                    color *= Sample(texture, wa * paint.UvA + wb * paint.UvB + wc * paint.UvC);
                pixels[row + x] = Pack(color);
            }
        }
    }

    private static uint Pack(Vector3 rgb)
    {
        rgb = Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);
        return (uint)(rgb.X * 255f + 0.5f) | (uint)(rgb.Y * 255f + 0.5f) << 8 | (uint)(rgb.Z * 255f + 0.5f) << 16 | 0xFF000000;
    }

    private sealed record Picture(SKColor[] Pixels, int Width, int Height);

    private static Picture? Decode(Dictionary<Texture3D, Picture?> cache, Texture3D texture)
    {
        if (cache.TryGetValue(texture, out var cached))
            return cached;
        using var bitmap = SKBitmap.Decode(texture.Data);
        var result = bitmap is null || bitmap.Width == 0 || bitmap.Height == 0 ? null : new Picture(bitmap.Pixels, bitmap.Width, bitmap.Height);
        cache[texture] = result;
        return result;
    }

    private static Vector3 Sample(Picture texture, Vector2 uv)
    {
        if (!float.IsFinite(uv.X) || !float.IsFinite(uv.Y))
            return Vector3.One;
        var u = uv.X - MathF.Floor(uv.X);
        var v = uv.Y - MathF.Floor(uv.Y);
        // The v coordinate counts upwards from the image's bottom edge; bitmap rows run top-down.
        var x = Math.Clamp((int)(u * texture.Width), 0, texture.Width - 1);
        var y = Math.Clamp((int)((1 - v) * texture.Height), 0, texture.Height - 1);
        var c = texture.Pixels[y * texture.Width + x];
        return new Vector3(c.Red / 255f, c.Green / 255f, c.Blue / 255f);
    }
}
