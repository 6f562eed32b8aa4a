using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Geo;

/// <summary>
/// Reads and writes shapefiles: the .shp points, lines and polygons, the .shx index beside it, the
/// .dbf attribute table, and the .prj that says which coordinate system the numbers are in.
///
/// The whole .shp is read into memory and walked by byte position; the .shx index is written but
/// not read. The file code, the file length, the record numbers and the record lengths are
/// big-endian, everything else is little-endian.
/// </summary>
internal static class ShapefileFormat
{
    /// <summary>
    /// The .prj written beside every shapefile: WGS 84, GCS_WGS_1984, in decimal degrees. The
    /// coordinates are written as they are given, not reprojected.
    /// </summary>
    internal const string Wgs84Prj =
        "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],"
      + "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

    const int HeaderLength = 100;
    const double NoData = -1e39;

    /// <summary>The .shx or .dbf beside a .shp, whatever its casing, or null.</summary>
    internal static string? Sidecar(string shpPath, string extension)
    {
        var full = Path.GetFullPath(shpPath);
        var directory = Path.GetDirectoryName(full)!;
        var stem = Path.GetFileNameWithoutExtension(full);
        var lower = Path.Combine(directory, stem + "." + extension);
        if (File.Exists(lower))
            return lower;

        foreach (var file in Directory.EnumerateFiles(directory, stem + ".*"))
            if (Path.GetFileNameWithoutExtension(file).Equals(stem, StringComparison.OrdinalIgnoreCase)
             && Path.GetExtension(file).TrimStart('.').Equals(extension, StringComparison.OrdinalIgnoreCase))
                return file;

        return null;
    }

    // ── reading ───────────────────────────────────────────────────────────────

    /// <summary>Reads a shapefile, with its .dbf attributes when there is a .dbf beside it.</summary>
    public static GeoDataset Read(string path, CancellationToken cancellationToken)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < HeaderLength || BinaryPrimitives.ReadInt32BigEndian(bytes) != 9994)
            throw new InvalidDataException("The .shp file does not start with a shapefile header.");

        var fileType = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(32));
        if (fileType == 31)
            throw new ConversionRefusedException("error.geo_unsupported_shape", "MultiPatch");

        var recognised = fileType is 0 or 1 or 3 or 5 or 8 or 11 or 13 or 15 or 18 or 21 or 23 or 25 or 28;
        if (!recognised)
            throw new InvalidDataException($"The .shp has an unknown shape type ({fileType}).");

        // The shapes end where the declared file length ends; a recorder that wrote the header before
        // the geometry passes its length as zero, and then the file ends at the last shape.
        var declared = (long)BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(24)) * 2;
        var end = declared >= HeaderLength && declared <= bytes.Length ? (int)declared : bytes.Length;

        var dataset = new GeoDataset { Name = Path.GetFileNameWithoutExtension(path) };
        var geometries = new List<GeoGeometry?>();

        var cursor = HeaderLength;
        while (cursor + 8 <= end)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var content = (long)BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(cursor + 4)) * 2;
            cursor += 8;
            if (content < 4 || cursor + content > end)
                throw new InvalidDataException($"The .shp is cut off or damaged at shape {geometries.Count + 1}.");
            geometries.Add(ReadShape(bytes.AsSpan(cursor, (int)content), geometries.Count + 1, cancellationToken));
            cursor += (int)content;
        }

        // The attributes, lined up one by one with the shapes. A table with fewer rows than there are
        // shapes is damaged, and has to be said so rather than shapes being left without attributes.
        DbfTable? table = null;
        var dbfPath = Sidecar(path, "dbf");
        if (dbfPath is not null)
        {
            var cpg = Sidecar(path, "cpg");
            table = DbfFormat.Read(dbfPath, cpg is null ? null : File.ReadAllText(cpg),
                geometries.Count, cancellationToken);
            if (table.Rows.Count < geometries.Count)
                throw new InvalidDataException(
                    $"The .dbf has {table.Rows.Count} rows but the .shp has {geometries.Count} shapes.");
        }

        for (var index = 0; index < geometries.Count; index++)
        {
            var properties = new List<KeyValuePair<string, object?>>();
            if (table is not null)
            {
                var row = table.Rows[index];
                if (row is null)
                    continue;
                for (var column = 0; column < table.Fields.Count; column++)
                    properties.Add(new KeyValuePair<string, object?>(table.Fields[column].Name, row[column]));
            }

            dataset.Features.Add(new GeoFeature(geometries[index], properties));
        }

        // The .prj tells which numbers the coordinates are; without it they are WGS 84 (the CRS
        // advisory on the result says so, and the coordinates themselves are never refused).
        var prj = Sidecar(path, "prj");
        if (prj is not null)
        {
            var wkt = File.ReadAllText(prj);
            if (!string.IsNullOrWhiteSpace(wkt))
            {
                dataset.Crs = GeoCrs.FromWkt(wkt);
                dataset.CrsDeclared = true;
            }
        }

        return dataset;
    }

    static GeoGeometry? ReadShape(ReadOnlySpan<byte> content, int number, CancellationToken cancellationToken)
    {
        var type = BinaryPrimitives.ReadInt32LittleEndian(content);
        switch (type)
        {
            case 0:
                return null;

            case 1 or 11 or 21:
            {
                Need(content, 20, number);
                var x = Double(content, 4);
                var y = Double(content, 12);
                if (!double.IsFinite(x) || !double.IsFinite(y))
                    return null;
                var height = type == 11 && content.Length >= 28 ? Height(Double(content, 20)) : double.NaN;
                return new GeoPoint(new Coord(x, y, height));
            }

            case 8 or 18 or 28:
            {
                Need(content, 40, number);
                var count = BinaryPrimitives.ReadInt32LittleEndian(content[36..]);
                if (count < 0 || 40L + 16L * count > content.Length)
                    throw new InvalidDataException($"Shape {number}: the point count does not fit the record.");
                // A Z type's heights follow the points and their declared range; where they do not
                // fit the record, the points are read without heights.
                var zOffset = 40 + 16 * count + 16;
                var hasZ = type == 18 && zOffset + 8L * count <= content.Length;
                var points = new List<Coord>(count);
                for (var index = 0; index < count; index++)
                    points.Add(new Coord(
                        Double(content, 40 + 16 * index),
                        Double(content, 48 + 16 * index),
                        hasZ ? Height(Double(content, zOffset + 8 * index)) : double.NaN));
                points.RemoveAll(point => !point.IsFinite);
                return points.Count switch { 0 => null, 1 => new GeoPoint(points[0]), _ => new GeoMultiPoint(points) };
            }

            case 3 or 5 or 13 or 15 or 23 or 25:
                return ReadParts(content, type, number, cancellationToken);

            case 31:
                throw new ConversionRefusedException("error.geo_unsupported_shape", "MultiPatch");

            default:
                throw new InvalidDataException($"Shape {number} has an unknown shape type ({type}).");
        }
    }

    static GeoGeometry? ReadParts(ReadOnlySpan<byte> content, int type, int number, CancellationToken cancellationToken)
    {
        Need(content, 44, number);
        var parts = BinaryPrimitives.ReadInt32LittleEndian(content[36..]);
        var pointCount = BinaryPrimitives.ReadInt32LittleEndian(content[40..]);
        var pointsAt = 44L + 4L * parts;
        if (parts < 0 || pointCount < 0 || pointsAt + 16L * pointCount > content.Length)
            throw new InvalidDataException($"Shape {number}: the part and point counts do not fit the record.");

        var zOffset = (int)pointsAt + 16 * pointCount + 16;
        var hasZ = type is 13 or 15 && zOffset + 8L * pointCount <= content.Length;

        // Where each part starts in the points, with the point count closing the last part.
        var starts = new int[parts + 1];
        for (var part = 0; part < parts; part++)
        {
            starts[part] = BinaryPrimitives.ReadInt32LittleEndian(content[(44 + 4 * part)..]);
            if (starts[part] < 0 || starts[part] > pointCount || (part > 0 && starts[part] < starts[part - 1]))
                throw new InvalidDataException($"Shape {number}: the part {part + 1} starts outside the points.");
        }

        starts[parts] = pointCount;
        var lines = new List<List<Coord>>(parts);
        for (var part = 0; part < parts; part++)
        {
            if (part % 1024 == 1023)
                cancellationToken.ThrowIfCancellationRequested();
            var ring = new List<Coord>(starts[part + 1] - starts[part]);
            for (var index = starts[part]; index < starts[part + 1]; index++)
            {
                var at = (int)pointsAt + 16 * index;
                var coord = new Coord(
                    Double(content, at),
                    Double(content, at + 8),
                    hasZ ? Height(Double(content, zOffset + 8 * index)) : double.NaN);
                if (coord.IsFinite)
                    ring.Add(coord);
            }

            lines.Add(ring);
        }

        if (type is 3 or 13 or 23)
        {
            var polylines = lines.Where(line => line.Count >= 2).Select(line => (IReadOnlyList<Coord>)line).ToList();
            return polylines.Count switch { 0 => null, 1 => new GeoLineString(polylines[0]), _ => new GeoMultiLineString(polylines) };
        }

        return Polygons(lines, cancellationToken);
    }

    /// <summary>Turns closed rings into polygons: clockwise rings are shells, each anticlockwise ring is a hole of the smallest shell containing it.</summary>
    internal static GeoGeometry? Polygons(List<List<Coord>> lines, CancellationToken cancellationToken)
    {
        // Rings as maths has them (first point repeated at the end, orientation from the sign of its area).
        var rings = new List<(IReadOnlyList<Coord> Ring, double Area)>();
        for (var index = 0; index < lines.Count; index++)
        {
            if (index % 1024 == 1023)
                cancellationToken.ThrowIfCancellationRequested();
            var ring = GeoRings.Close(lines[index]);
            if (ring is null)
                continue;
            var area = GeoRings.SignedArea(ring);
            if (area != 0)
                rings.Add((ring, area));
        }

        if (rings.Count == 0)
            return null;

        // Shells are the clockwise rings; a file whose rings came out anticlockwise has them be the
        // shells instead, all of them, rather than having every ring dropped in that case.
        var outers = rings.Where(r => r.Area < 0).ToList();
        var holes = rings.Where(r => r.Area > 0).ToList();
        if (outers.Count == 0)
        {
            outers = holes;
            holes = [];
        }

        // Boxes first, which are cheap, and only then the test that walks a shell's coordinates.
        // Shells are looked for smallest first, so a hole belongs to the polygon it is inside and not
        // to a larger one around it; a hole inside no shell becomes a polygon of its own.
        var boxes = new (double MinX, double MinY, double MaxX, double MaxY)[outers.Count];
        for (var index = 0; index < outers.Count; index++)
        {
            if (index % 1024 == 1023)
                cancellationToken.ThrowIfCancellationRequested();
            boxes[index] = Bounds(outers[index].Ring);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var bySize = Enumerable.Range(0, outers.Count).OrderBy(i => Math.Abs(outers[i].Area)).ToArray();
        var polygons = outers.Select(o => new List<IReadOnlyList<Coord>> { o.Ring }).ToList();
        var counted = 0;
        foreach (var hole in holes)
        {
            var ring = hole.Ring;
            if (++counted % 64 == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var point = ring[0];
            var found = false;
            foreach (var index in bySize)
            {
                var box = boxes[index];
                if (point.X < box.MinX || point.X > box.MaxX || point.Y < box.MinY || point.Y > box.MaxY)
                    continue;
                if (!GeoRings.Contains(outers[index].Ring, point))
                    continue;
                polygons[index].Add(ring);
                found = true;
                break;
            }

            if (!found)
                polygons.Add(new List<IReadOnlyList<Coord>> { ring });
        }

        var made = polygons.Select(rs => new GeoPolygon(rs)).ToList();
        return made.Count == 1 ? made[0] : new GeoMultiPolygon(made);
    }

    static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IReadOnlyList<Coord> ring)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var coord in ring)
        {
            minX = Math.Min(minX, coord.X);
            minY = Math.Min(minY, coord.Y);
            maxX = Math.Max(maxX, coord.X);
            maxY = Math.Max(maxY, coord.Y);
        }

        return (minX, minY, maxX, maxY);
    }

    static double Double(ReadOnlySpan<byte> content, int at) => BinaryPrimitives.ReadDoubleLittleEndian(content[at..]);

    static double Height(double z) => !double.IsFinite(z) || z <= -1e38 ? double.NaN : z;

    static void Need(ReadOnlySpan<byte> content, int length, int number)
    {
        if (content.Length < length)
            throw new InvalidDataException($"Shape {number} is shorter than its type needs.");
    }

    // ── writing ───────────────────────────────────────────────────────────────

    /// <summary>Splits a dataset's features (each member of a collection becoming its own record) into the groups a shapefile can hold — points, lines and polygons — and features without a geometry into the first group.</summary>
    public static List<ShapefileGroup> Plan(GeoDataset dataset)
    {
        ShapeKind[] kinds = [ShapeKind.Point, ShapeKind.Line, ShapeKind.Polygon];
        var buckets = kinds.ToDictionary(kind => kind, _ => new List<GeoFeature>());
        var nulls = new List<GeoFeature>();
        foreach (var feature in dataset.Features)
        {
            if (feature.Geometry is null)
            {
                nulls.Add(feature);
                continue;
            }

            foreach (var part in Flatten(feature.Geometry))
                buckets[KindOf(part)].Add(new GeoFeature(part, feature.Properties));
        }

        var groups = kinds.Where(kind => buckets[kind].Count > 0)
                          .Select(kind => new ShapefileGroup(kind, buckets[kind]))
                          .ToList();
        if (groups.Count == 0)
            // Attributes with no shapes still need somewhere to go: a point file with no records.
            groups.Add(new ShapefileGroup(ShapeKind.Point, []));
        groups[0].Records.AddRange(nulls);   // a null shape rides with the first file

        return groups;
    }

    static IEnumerable<GeoGeometry> Flatten(GeoGeometry geometry) =>
        geometry is GeoCollection collection ? collection.Geometries.SelectMany(Flatten) : [geometry];

    static ShapeKind KindOf(GeoGeometry geometry) => geometry switch
    {
        GeoPoint or GeoMultiPoint => ShapeKind.Point,
        GeoLineString or GeoMultiLineString => ShapeKind.Line,
        _ => ShapeKind.Polygon,
    };

    /// <summary>Writes a group's .shp, .shx, .dbf, .prj and .cpg next to each other. <paramref name="dropHeights"/> writes the 2D shape types even when the geometries carry heights.</summary>
    public static DbfLosses Write(ShapefileGroup group, string shpPath, CancellationToken cancellationToken, bool dropHeights = false)
    {
        var records = group.Records;
        var withZ = !dropHeights && records.Any(r => r.Geometry?.HasZ == true);
        var singlePoints = group.Kind == ShapeKind.Point
                        && records.Any(r => r.Geometry is GeoMultiPoint { Points.Count: not 1 });
        var fileType = group.Kind switch
        {
            ShapeKind.Point => singlePoints ? withZ ? 18 : 8 : withZ ? 11 : 1,
            ShapeKind.Line => withZ ? 13 : 3,
            _ => withZ ? 15 : 5,
        };

        // One pass writes the records and keeps each record's offset and length for the index file;
        // the total length and the bounds are known only at the end, so the header is written as
        // zeros first and again once they are.
        var extent = new Extent();
        var length = (long)HeaderLength;
        var offsets = new List<(int Offset, int Length)>(records.Count);
        using (var shp = new FileStream(shpPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
        {
            shp.Write(new byte[HeaderLength]);
            var number = 0;
            var sizes = new byte[8];
            foreach (var feature in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var content = Encode(feature.Geometry, fileType, extent);
                length += 8 + content.Length;
                if (length > int.MaxValue)
                    throw new ConversionRefusedException("error.geo_too_large", null);
                BinaryPrimitives.WriteInt32BigEndian(sizes, ++number);
                BinaryPrimitives.WriteInt32BigEndian(sizes.AsSpan(4), content.Length / 2);
                shp.Write(sizes);
                shp.Write(content);
                offsets.Add(((int)(length - 8 - content.Length) / 2, content.Length / 2));
            }

            shp.Position = 0;
            shp.Write(Header(fileType, (int)(length / 2), extent));
        }

        using (var shx = new FileStream(Path.ChangeExtension(shpPath, "shx"), FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
        {
            shx.Write(Header(fileType, (HeaderLength + 8 * offsets.Count) / 2, extent));
            var offset = new byte[8];
            foreach (var entry in offsets)
            {
                BinaryPrimitives.WriteInt32BigEndian(offset, entry.Offset);
                BinaryPrimitives.WriteInt32BigEndian(offset.AsSpan(4), entry.Length);
                shx.Write(offset);
            }
        }

        var losses = DbfFormat.Write(Path.ChangeExtension(shpPath, "dbf"), records, cancellationToken);
        File.WriteAllText(Path.ChangeExtension(shpPath, "prj"), Wgs84Prj, new UTF8Encoding(false));
        File.WriteAllText(Path.ChangeExtension(shpPath, "cpg"), "UTF-8", new UTF8Encoding(false));
        return losses;
    }

    static byte[] Header(int shapeType, int lengthInWords, Extent bounds)
    {
        var header = new byte[HeaderLength];
        BinaryPrimitives.WriteInt32BigEndian(header, 9994);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(24), lengthInWords);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), 1000);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(32), shapeType);
        // The X/Y bounds over the whole file, then the Z range; the M range stays zero.
        var doubles = bounds.IsEmpty ? new double[8] : [
            bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY, bounds.MinZ, bounds.MaxZ, 0d, 0d];
        for (var index = 0; index < 8; index++)
            BinaryPrimitives.WriteDoubleLittleEndian(header.AsSpan(36 + 8 * index), doubles[index]);
        return header;
    }

    static byte[] Encode(GeoGeometry? geometry, int fileType, Extent bounds)
    {
        var withZ = fileType is 11 or 13 or 15 or 18;
        if (geometry is null)
            return BitConverter.GetBytes(0);

        switch (geometry)
        {
            case GeoPoint point:
                return EncodePoints(fileType, [point.Position], bounds, withZ);

            case GeoMultiPoint multi:
                return EncodePoints(fileType, multi.Points, bounds, withZ);

            case GeoLineString line:
                return EncodeParts(fileType, [line.Points], bounds, withZ);

            case GeoMultiLineString multiLine:
                return EncodeParts(fileType, multiLine.Lines, bounds, withZ);

            case GeoPolygon polygon:
                return EncodeParts(fileType, Rings(new[] { polygon }), bounds, withZ);

            case GeoMultiPolygon multiPolygon:
                return EncodeParts(fileType, Rings(multiPolygon.Polygons), bounds, withZ);

            default:
                throw new InvalidDataException($"A {geometry.TypeName} can't be written to a shapefile record.");
        }
    }

    /// <summary>A polygon's rings as the file stores them: shell first and clockwise, then each hole anticlockwise.</summary>
    static List<IReadOnlyList<Coord>> Rings(IReadOnlyList<GeoPolygon> polygons)
    {
        var rings = new List<IReadOnlyList<Coord>>();
        foreach (var polygon in polygons)
            for (var index = 0; index < polygon.Rings.Count; index++)
                rings.Add(GeoRings.Oriented(polygon.Rings[index], counterClockwise: index > 0));
        return rings;
    }

    static byte[] EncodePoints(int fileType, IReadOnlyList<Coord> points, Extent bounds, bool withZ)
    {
        foreach (var point in points)
            bounds.Add(point);

        // A Point file holds exactly one point per record, with a height and a no-data measure in
        // the Z variant; a MultiPoint file's records hold a box, a count and the points.
        if (fileType is 1 or 11)
        {
            var record = new byte[fileType == 1 ? 20 : 36];
            BinaryPrimitives.WriteInt32LittleEndian(record, fileType);
            BinaryPrimitives.WriteDoubleLittleEndian(record.AsSpan(4), points[0].X);
            BinaryPrimitives.WriteDoubleLittleEndian(record.AsSpan(12), points[0].Y);
            if (fileType == 11)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(record.AsSpan(20), points[0].HasZ ? points[0].Z : 0);
                BinaryPrimitives.WriteDoubleLittleEndian(record.AsSpan(28), NoData);
            }

            return record;
        }

        var content = new byte[40 + 16 * points.Count + (withZ ? 16 + 8 * points.Count : 0)];
        BinaryPrimitives.WriteInt32LittleEndian(content, fileType);
        WriteBox(content, points.Select(p => new KeyValuePair<double, double>(p.X, p.Y)));
        BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(36), points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(40 + 16 * index), points[index].X);
            BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(48 + 16 * index), points[index].Y);
        }

        if (withZ)
            WriteHeights(content, 40 + 16 * points.Count, points);
        return content;
    }

    static byte[] EncodeParts(int fileType, IReadOnlyList<IReadOnlyList<Coord>> parts, Extent bounds, bool withZ)
    {
        var points = parts.SelectMany(p => p).ToList();
        foreach (var point in points)
            bounds.Add(point);

        var content = new byte[44 + 4 * parts.Count + 16 * points.Count + (withZ ? 16 + 8 * points.Count : 0)];
        BinaryPrimitives.WriteInt32LittleEndian(content, fileType);
        WriteBox(content, points.Select(p => new KeyValuePair<double, double>(p.X, p.Y)));
        BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(36), parts.Count);
        BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(40), points.Count);

        var at = 0;
        for (var index = 0; index < parts.Count; index++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(44 + 4 * index), at);
            at += parts[index].Count;
        }

        var offset = 44 + 4 * parts.Count;
        for (var index = 0; index < points.Count; index++)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(offset + 16 * index), points[index].X);
            BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(offset + 16 * index + 8), points[index].Y);
        }

        if (withZ)
            WriteHeights(content, offset + 16 * points.Count, points);
        return content;
    }

    static void WriteBox(byte[] content, IEnumerable<KeyValuePair<double, double>> points)
    {
        BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(4), points.Min(p => p.Key));
        BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(12), points.Min(p => p.Value));
        BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(20), points.Max(p => p.Key));
        BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(28), points.Max(p => p.Value));
    }

    static void WriteHeights(byte[] content, int at, IReadOnlyList<Coord> points)
    {
        var heights = points.Select(p => p.HasZ ? p.Z : 0d).ToList();
        BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(at), heights.Min());
        BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(at + 8), heights.Max());
        for (var index = 0; index < heights.Count; index++)
            BinaryPrimitives.WriteDoubleLittleEndian(content.AsSpan(at + 16 + 8 * index), heights[index]);
    }

    private sealed class Extent
    {
        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;
        public double MinZ = double.MaxValue, MaxZ = double.MinValue;
        public bool IsEmpty => MinX > MaxX;

        public void Add(Coord c)
        {
            MinX = Math.Min(MinX, c.X); MaxX = Math.Max(MaxX, c.X);
            MinY = Math.Min(MinY, c.Y); MaxY = Math.Max(MaxY, c.Y);
            var z = c.HasZ ? c.Z : 0;
            MinZ = Math.Min(MinZ, z); MaxZ = Math.Max(MaxZ, z);
        }
    }
}
