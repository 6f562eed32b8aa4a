/*
 * Turns parsed WKT1 nodes into GeoCrs instances. FromGeographic builds a rescaling geographic CRS.
 * FromProjected checks the base geographic part, normalises parameter and projection names with
 * Key, and picks a projection class from the projection name. Angles reach the constructors in
 * radians and linear values in the ellipsoid's unit, and both paths mark the result approximate
 * when IsWgs84Compatible rejects the datum and spheroid.
 */
using System.Globalization;

namespace Pelritor.Engines.Geo;

internal abstract partial class GeoCrs {
    private static GeoCrs FromGeographic(WktNode node) {
        // Missing names fall back so that the datum test always gets a string: the datum name
        // first, then the CRS name.
        var name = node.Text(0) ?? "geographic";
        var datumName = node.Child("DATUM")?.Text(0) ?? name;
        var compatible
            = IsWgs84Compatible(datumName, node.Child("DATUM")?.Child("SPHEROID"));
        // The UNIT number is radians per unit, and one degree is the default.
        var toRadian = node.Child("UNIT")?.Number(1) ?? (Math.PI / 180d);
        var meridian = node.Child("PRIMEM")?.Number(1) ?? 0d;
        // Snapped to exactly 1 within 1e-9, so a degree written with rounded digits, such as
        // 0.0174532925199433, still makes the GeographicCrs an identity.
        var toDegrees = Math.Abs(toRadian * Degrees - 1d) < 1e-9
            ? 1d : toRadian * Degrees;
        return new GeographicCrs(name, toDegrees, meridian, !compatible);
    }

    private static GeoCrs FromProjected(WktNode node) {
        var name = node.Text(0) ?? "projected";
        var geographic = node.Child("GEOGCS") ?? throw Unsupported(name);
        var datum = geographic.Child("DATUM");
        var spheroid = datum?.Child("SPHEROID");
        // A positive semi-major axis is required. A missing inverse flattening is allowed and
        // gives a sphere.
        if (spheroid?.Number(1) is not {} semiMajor || semiMajor <= 0d) {
            throw Unsupported($"{name} (no ellipsoid)");
        }
        var primeMeridian = geographic.Child("PRIMEM");
        // Nonzero prime meridians and non-degree angular units are refused, because the parameters
        // below are read as degrees from a zero meridian.
        if (primeMeridian?.Number(1) is { } meridian
            && Math.Abs(meridian) > 1e-9) {
            throw Unsupported(
                $"{name} (prime meridian {primeMeridian.Text(0)} {meridian.ToString(CultureInfo.InvariantCulture)}°)");
        }
        var angularUnit = geographic.Child("UNIT");
        if (angularUnit?.Number(1) is { } angular) {
            var degrees = angular * Degrees;
            if (Math.Abs(degrees - 1d) > 1e-9) {
                throw Unsupported(
                    $"{name} (angular unit {angularUnit.Text(0)})");
            }
        }
        var ellipsoid = Ellipsoid.FromInverseFlattening(
            semiMajor, spheroid.Number(2) ?? 0d);
        var compatible = IsWgs84Compatible(
            datum?.Text(0) ?? geographic.Text(0) ?? "",
            spheroid);
        // Linear unit, as ellipsoid units per CRS unit. When there are several UNIT children the
        // last one is used, and 1 is the default.
        var unit = node.Children("UNIT").LastOrDefault()?.Number(1) ?? 1d;
        if (unit <= 0d) {
            throw Unsupported($"{name} (unit)");
        }
        var projection = node.Child("PROJECTION")?.Text(0)
                         ?? throw Unsupported(name);
        // Parameters keyed by normalised name; for duplicates, the first one's value is kept.
        var parameters = node.Children("PARAMETER")
            .Where(p => p.Text(0) is not null)
            .GroupBy(p => Key(p.Text(0)!))
            .ToDictionary(g => g.Key, g => g.First().Number(1)!.Value);

        // The false origin is scaled into ellipsoid units to match the scaled input in
        // ProjectedBase, and angles are converted from degrees to radians.
        var easting = Parameter("falseeasting", 0d) * unit;
        var northing = Parameter("falsenorthing", 0d) * unit;
        var centralMeridian
            = Parameter("centralmeridian", 0d) / Degrees;
        var latitudeOrigin = Parameter("latitudeoforigin", 0d) / Degrees;

        GeoCrs result;
        switch (Key(projection)) {
            case "transversemercator":
            case "gausskruger":
            case "gausskrugerzone":
            case "tmerc":
                result = new TransverseMercatorCrs(
                    name, ellipsoid, latitudeOrigin, centralMeridian,
                    Parameter("scalefactor", 1d), easting, northing, unit);
                break;
            // These names always mean a sphere with the given semi-major axis and scale 1.
            case "mercatorauxiliarysphere":
            case "popularvisualisationpseudomercator":
            case "popularvisualizationpseudomercator":
                result = new MercatorCrs(
                    name, Ellipsoid.Sphere(semiMajor), centralMeridian, 1d,
                    easting, northing, unit);
                break;
            case "mercator1sp":
            case "mercator2sp":
            case "mercator":
                // A plain Mercator is treated as spherical when the CRS name looks like a web
                // Mercator.
                var mercator = name.Contains("Pseudo",
                                   StringComparison.OrdinalIgnoreCase)
                               || name.Contains("Web_Mercator",
                                   StringComparison.OrdinalIgnoreCase)
                               || name.Contains("Web Mercator",
                                   StringComparison.OrdinalIgnoreCase)
                    ? Ellipsoid.Sphere(semiMajor) : ellipsoid;
                var scale = Parameter("scalefactor", 1d);
                // When a standard parallel is present, its scale replaces the scale factor, e.g. 1
                // for the equator.
                if (parameters.ContainsKey("standardparallel1")) {
                    scale = MercatorScale(
                        mercator, Parameter("standardparallel1", 0d) / Degrees);
                }
                result = new MercatorCrs(
                    name, mercator, centralMeridian, scale, easting, northing,
                    unit);
                break;
            case "lambertconformalconic":
            case "lambertconformalconic2sp":
            case "lambertconformalconic1sp":
            case "lambertconformalconicbelgium":
                // Without standard parallels, the latitude of origin acts as the only parallel. A
                // missing second parallel copies the first, so the constructor takes its
                // one-parallel branch.
                var first = parameters.ContainsKey("standardparallel1")
                    ? Parameter("standardparallel1", 0d) / Degrees : latitudeOrigin;
                var second = parameters.ContainsKey("standardparallel2")
                    ? Parameter("standardparallel2", 0d) / Degrees : first;
                result = new LambertConformalCrs(
                    name, ellipsoid, latitudeOrigin, centralMeridian,
                    first, second, Parameter("scalefactor", 1d),
                    easting, northing, unit);
                break;
            case "albersconicequalarea":
            case "albersequalareaconic":
            case "albers":
                // Albers prefers the latitude and longitude of centre over the generic origin
                // names.
                result = new AlbersCrs(
                    name, ellipsoid,
                    parameters.ContainsKey("latitudeofcenter")
                        ? Parameter("latitudeofcenter", 0d) / Degrees : latitudeOrigin,
                    parameters.ContainsKey("longitudeofcenter")
                        ? Parameter("longitudeofcenter", 0d) / Degrees : centralMeridian,
                    Parameter("standardparallel1", 0d) / Degrees,
                    Parameter("standardparallel2", 0d) / Degrees,
                    easting, northing, unit);
                break;
            default:
                throw Unsupported($"{name} ({projection})");
        }
        // Set here because the constructors don't take it; the private setter can be reached from
        // inside GeoCrs.
        if (!compatible) {
            result.IsApproximate = true;
        }
        return result;

        // Looks up the captured dictionary and returns the fallback when the key is absent.
        double Parameter(string key, double fallback) {
            return parameters.TryGetValue(key, out var value)
                ? value : fallback;
        }
    }

    /// <summary>
    /// The scale factor of a Mercator whose scale is true on the given
    /// standard parallel.
    /// </summary>
    private static double MercatorScale(
        Ellipsoid ellipsoid, double parallel) {
        // The scale on a standard parallel φ is cos φ / √(1 − e² sin² φ); on a sphere at 60
        // degrees this is 0.5.
        var sine = Math.Sin(parallel);
        return Math.Cos(parallel)
               / Math.Sqrt(1d - ellipsoid.EccentricitySquared * sine * sine);
    }

    /// <summary>A name with nothing of its layout left in it, so that
    /// holding it against another takes no punctuation into account.</summary>
    private static string Key(string name) {
        // Keeps only ASCII letters and digits, lower-cased: "Lambert_Conformal_Conic_2SP" becomes
        // "lambertconformalconic2sp" and "False_Easting" becomes "falseeasting".
        return new string(name
            .Where(c => char.IsAsciiLetterOrDigit(c))
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    private static bool IsWgs84Compatible(string datum, WktNode? spheroid) {
        // Tolerances of 0.01 on the semi-major axis and 0.001 on the inverse flattening accept
        // both the WGS 84 and the GRS 80 values that Ellipsoid uses.
        if (spheroid?.Number(1) is { } semiMajor
            && spheroid.Number(2) is { } inverseFlattening
            && Math.Abs(semiMajor - 6378137d) < 0.01
            && Math.Abs(inverseFlattening - 298.2572d) < 0.001) {
            return true;
        }
        // Names are compared by content: a leading "D_" is removed, then Key and upper-casing turn
        // "D_WGS_1984" into "WGS1984".
        var key = Key(datum.StartsWith("D_", StringComparison.Ordinal)
                ? datum[2..] : datum).ToUpperInvariant();
        if (key.Length == 0) {
            return false;
        }
        // This is a substring match, so an extended name such as "NAD83HARN" also matches. Entries
        // in Compatible must therefore use only upper-case letters and digits.
        return Compatible.Any(name => key.Contains(name, StringComparison.Ordinal));
    }

    // The datums taken as WGS 84 compatible.
    private static readonly string[] Compatible = {
        "WGS1984", "WGS84", "NORTHAMERICAN1983", "NAD83", "ETRS89", "ETRS1989",
        "EUROPEANTERRESTRIALREFERENCESYSTEM1989",
        "GRS1980", "KOREA2000", "CHINA2000",
        "CGCS2000", "CHINAGEODETICCOORDINATESYSTEM2000",
        "JGD2011", "JGD2000", "JAPANGEODETICDATUM",
        "GDA94", "GDA2020", "GEOCENTRICDATUMOFAUSTRALIA",
        "NZGD2000", "NEWZEALANDGEODETICDATUM2000",
        "SIRGAS2000", "SIRGAS", "RGF93", "RESEAUGEODESIQUEFRANCAIS1993",
        "ITRF", "HARN", "NSRS2007",
    };
}
