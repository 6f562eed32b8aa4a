/*
 * Entry points that turn a WKT text, an EPSG code or a CF-style name into a GeoCrs whose ToLonLat
 * gives longitude and latitude in degrees. FromWkt parses the text and passes WKT1 nodes to the
 * builders in the WKT partial, and FromName reduces a name to an EPSG code. FromEpsg builds a
 * fixed set of CRSs directly, using Utm for the UTM zones. Definitions that can't be handled raise
 * the exception that Unsupported creates.
 */
using System.Globalization;

namespace Pelritor.Engines.Geo;

internal abstract partial class GeoCrs {
    /// <summary>
    /// Degrees per radian, 180/π.
    /// </summary>
    private const double Degrees = 57.29577951308232;

    protected GeoCrs() {
    }

    public static GeoCrs Wgs84 { get; } = new GeographicCrs("WGS 84", 1d, 0d, false);

    /// <summary>
    /// Set by the constructors of the nested subclasses.
    /// </summary>
    public string Name { get; private set; } = "";

    public virtual bool IsGeographic => false;

    public virtual bool IsIdentity => false;

    /// <summary>
    /// True when the datum isn't taken as WGS 84 compatible. It is set at construction or
    /// afterwards by FromProjected.
    /// </summary>
    public bool IsApproximate { get; private set; }

    public abstract Coord ToLonLat(Coord position);

    public static GeoCrs? FromWkt(string wkt) {
        // Texts over 64 KiB are refused before parsing.
        if (wkt.Length > 64 * 1024) {
            throw Unsupported("(definition too long)");
        }
        WktNode node;
        try {
            node = WktNode.Parse(wkt);
        } catch (FormatException caught) {
            throw Unsupported(caught.Message);
        }
        var name = node.Name;
        // Definitions using these keywords are refused, reported by their own name.
        var compound
            = name == "GEOGCRS" || name == "GEODCRS" || name == "PROJCRS"
              || name == "PROJECTEDCRS" || name == "BOUNDCRS"
              || name == "COMPOUNDCRS";
        if (compound) {
            throw Unsupported(node.Text(0) ?? node.Name);
        }
        name = node.Name;
        switch (name) {
            case "GEOGCS":
                return FromGeographic(node);
            case "PROJCS":
                return FromProjected(node);
            // A compound CRS keeps its horizontal part, preferring projected over geographic, and
            // ignores the rest.
            case "COMPD_CS": {
                var projected = node.Child("PROJCS");
                GeoCrs? crs;
                if (projected is null) {
                    var geographic = node.Child("GEOGCS");
                    if (geographic is null) {
                        throw Unsupported(node.Text(0) ?? "COMPD_CS");
                    }
                    crs = FromGeographic(geographic);
                } else {
                    crs = FromProjected(projected);
                }
                return crs;
            }
            case "GEOCCS":
            case "LOCAL_CS":
            case "VERT_CS":
                throw Unsupported(node.Text(0) ?? node.Name);
            default:
                throw Unsupported(node.Name);
        }
    }

    /// <summary>A CRS from its EPSG code, or null when the code isn't one
    /// the engine supports.</summary>
    public static GeoCrs? FromEpsg(int code) {
        switch (code) {
            case 4326:
                return Wgs84;
            // These codes are built as plain degree-based geographic CRSs with a zero meridian,
            // not marked approximate.
            case 4167: case 4171: case 4258: case 4269: case 4283: case 4490:
            case 4612: case 4674: case 6318: case 6668: case 7844: case 9777:
                return new GeographicCrs($"EPSG:{code}", 1d, 0d, false);
            case 3785: case 3857: case 102100: case 102113: case 900913:
                return new MercatorCrs(
                    "WGS 84 / Pseudo-Mercator", Ellipsoid.Sphere(6378137d), 0d,
                    1d, 0d, 0d);
        }
        // In the UTM ranges the zone is the code's last two digits, e.g. 32633 is zone 33 north
        // and 32733 is zone 33 south.
        if (code >= 32601 && code <= 32660) {
            return Utm(code, code - 32600, false, Ellipsoid.Wgs84, "WGS 84");
        }
        if (code >= 32701 && code <= 32760) {
            return Utm(code, code - 32700, true, Ellipsoid.Wgs84, "WGS 84");
        }
        if (code >= 26901 && code <= 26923) {
            return Utm(code, code - 26900, false, Ellipsoid.Grs80, "NAD83");
        }
        if (code >= 25828 && code <= 25838) {
            return Utm(code, code - 25800, false, Ellipsoid.Grs80, "ETRS89");
        }
        return null;
    }

    /// <summary>
    /// A CRS named the way NetCDF and CF projections name them: "CRS84",
    /// or "EPSG:" followed by a code.
    /// </summary>
    public static GeoCrs? FromName(string name) {
        var text = name.Trim();
        if (text.Contains("CRS84", StringComparison.OrdinalIgnoreCase)
            || text.Contains("CRS:84", StringComparison.OrdinalIgnoreCase)) {
            return Wgs84;
        }
        // Walks back over trailing digits. For "urn:ogc:def:crs:EPSG::32633" it stops just before
        // "32633", which then parses as the code.
        var index = text.Length - 1;
        while (index >= 0 && char.IsAsciiDigit(text[index])) {
            index--;
        }
        // No trailing digits, no "EPSG" in the text, or a number too large for int all give null.
        if (index < text.Length - 1
            && text.Contains("EPSG", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(text.AsSpan(index + 1), NumberStyles.None,
                CultureInfo.InvariantCulture, out var code)) {
            return FromEpsg(code);
        }
        return null;
    }

    /// <summary>
    /// Returned rather than thrown, so callers write throw Unsupported(...).
    /// </summary>
    internal static Core.Conversion.ConversionRefusedException Unsupported(
        string detail) {
        return new Core.Conversion.ConversionRefusedException(
            "error.geo_unsupported_crs", detail);
    }

    private static GeoCrs Utm(
        int code, int zone, bool south,
        Ellipsoid ellipsoid,
        string datum) {
        // The central meridian is zone × 6 − 183 degrees: zone 33 gives 15 and zone 1 gives −177.
        // Southern zones use a false northing of 10,000,000.
        return new TransverseMercatorCrs(
            $"{datum} / UTM zone {zone}{(south ? 'S' : 'N')} (EPSG:{code})",
            ellipsoid, 0d, (zone * 6 - 183) / Degrees, 0.9996d,
            500000d, south ? 10000000 : 0, 1d);
    }
}
