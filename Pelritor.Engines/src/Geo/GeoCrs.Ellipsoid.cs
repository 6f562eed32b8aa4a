namespace Pelritor.Engines.Geo;

internal abstract partial class GeoCrs {
    /// <summary>
    /// An ellipsoid, as the two numbers the projections need of one.
    /// </summary>
    private sealed class Ellipsoid {
        private Ellipsoid(double semiMajor, double flattening) {
            SemiMajor = semiMajor;
            Flattening = flattening;
            EccentricitySquared = flattening * (2d - flattening);
            Eccentricity = Math.Sqrt(EccentricitySquared);
        }

        public double SemiMajor { get; }

        public double Flattening { get; }

        public double EccentricitySquared { get; }

        public double Eccentricity { get; }

        /// <summary>An ellipsoid from its semi-major axis and
        /// <paramref name="inverseFlattening"/>; an inverse flattening of 1
        /// or less gives a sphere.</summary>
        public static Ellipsoid FromInverseFlattening(
            double semiMajor, double inverseFlattening) {
            return new Ellipsoid(
                semiMajor,
                inverseFlattening > 1d ? 1d / inverseFlattening : 0d);
        }

        public static Ellipsoid Sphere(double radius) => new(radius, 0d);

        /// <summary>The meridian distance from the equator to
        /// <paramref name="lat"/> — the series behind USGS 1395 equations
        /// (3-21).</summary>
        public double MeridianArc(double lat) {
            var n2 = EccentricitySquared * EccentricitySquared;
            var n3 = n2 * EccentricitySquared;
            return SemiMajor * (
                (1d - EccentricitySquared / 4d - 3d * n2 / 64d - 5d * n3 / 256d) * lat
                - (3d * EccentricitySquared / 8d + 3d * n2 / 32d + 45d * n3 / 1024d)
                * Math.Sin(2d * lat)
                + (15d * n2 / 256d + 45d * n3 / 1024d)
                * Math.Sin(4d * lat)
                - 35d * n3 / 3072d * Math.Sin(6d * lat));
        }

        public static readonly Ellipsoid Wgs84
            = FromInverseFlattening(6378137d, 298.257223563);

        public static readonly Ellipsoid Grs80
            = FromInverseFlattening(6378137d, 298.257222101);
    }
}
