/*
 * Inverts each supported projection back to longitude and latitude. On a projected CRS, ToLonLat
 * scales x and y by the CRS unit and passes them to the subclass's Inverse, which returns radians;
 * those are then converted to degrees, while a geographic CRS only rescales and shifts. Each
 * projected class works out its constants once in its constructor, from the Ellipsoid and from
 * parameters given in radians, so Inverse only does per-point work. The Mercator and Lambert
 * classes turn the isometric quantity t into geodetic latitude with the same fixed-point
 * iteration, while the transverse Mercator uses trigonometric series. Height passes through
 * untouched.
 */
namespace Pelritor.Engines.Geo;

internal abstract partial class GeoCrs {
    private sealed class GeographicCrs : GeoCrs {
        /// <summary>
        /// Multiplier from the source angular unit to degrees. It is exactly 1 for degrees, which
        /// IsIdentity and ToLonLat test for.
        /// </summary>
        private readonly double _toDegrees;
        /// <summary>
        /// Prime meridian offset, added after scaling, so it is taken in degrees.
        /// </summary>
        private readonly double _meridian;

        public GeographicCrs(
            string name, double toDegrees, double meridian, bool approximate) {
            Name = name;
            _toDegrees = toDegrees;
            _meridian = meridian;
            IsApproximate = approximate;
        }

        public override bool IsGeographic => true;

        public override bool IsIdentity
            => _toDegrees == 1d && _meridian == 0d;

        public override Coord ToLonLat(
            Coord position) {
            // The exact comparisons with 1 and 0 rely on FromGeographic snapping near-degree units
            // to 1, and in that case the input comes back unchanged. Example: a unit of 0.9
            // degrees and a meridian of 2.337 turn x = 100 into 92.337.
            return _toDegrees == 1d && _meridian == 0d
                ? position
                : new Coord(
                    position.X * _toDegrees + _meridian,
                    position.Y * _toDegrees, position.Z);
        }
    }

    private abstract class ProjectedBase : GeoCrs {
        /// <summary>
        /// Factor from the CRS's linear unit to the ellipsoid's unit. FromProjected multiplies
        /// false easting and northing by the same factor, so Inverse compares values in one unit.
        /// </summary>
        private readonly double _unit;

        protected ProjectedBase(string name, double unit) {
            Name = name;
            _unit = unit;
        }

        public override Coord ToLonLat(
            Coord position) {
            // Inverse returns radians, Degrees converts them, and Z is carried over as is.
            var (lon, lat) = Inverse(position.X * _unit, position.Y * _unit);
            return new Coord(
                lon * Degrees, lat * Degrees, position.Z);
        }

        /// <summary>The inverse projection, on the ellipsoid's axes and on
        /// the unit the projection was defined in.</summary>
        protected abstract (double Lon, double Lat) Inverse(double x, double y);
    }

    /// <summary>
    /// A transverse Mercator, inverted with a six-term series.
    /// </summary>
    private sealed class TransverseMercatorCrs : ProjectedBase {
        private readonly double _centre;
        private readonly double _scale;
        private readonly double _falseEasting;
        private readonly double _falseNorthing;
        /// <summary>
        /// Rectifying radius: the radius of a sphere whose quarter meridian matches the
        /// ellipsoid's, given as a series in the third flattening n.
        /// </summary>
        private readonly double _radius;
        /// <summary>
        /// Meridian distance from the equator to the latitude of origin, in ellipsoid units.
        /// Inverse adds it back to the northing so that the series measure from the equator.
        /// </summary>
        private readonly double _originArc;
        /// <summary>
        /// Coefficients taking projected coordinates to the conformal sphere. Index 0 is unused so
        /// that element j pairs with the 2j harmonic in Inverse.
        /// </summary>
        private readonly double[] _beta = new double[7];
        /// <summary>
        /// Coefficients taking conformal latitude to geodetic latitude, indexed the same way.
        /// </summary>
        private readonly double[] _delta = new double[7];

        public TransverseMercatorCrs(
            string name,
            Ellipsoid ellipsoid,
            double latitudeOrigin,
            double centralMeridian,
            double scale,
            double falseEasting,
            double falseNorthing,
            double unit) : base(name, unit) {
            _centre = centralMeridian;
            _scale = scale;
            _falseEasting = falseEasting;
            _falseNorthing = falseNorthing;

            // Third flattening n = f / (2 − f). Every series below is in powers of n, which is
            // about 0.00168 for WGS 84.
            var n = ellipsoid.Flattening / (2d - ellipsoid.Flattening);
            var n2 = n * n;
            var n3 = n2 * n;
            var n4 = n3 * n;
            var n5 = n4 * n;
            var n6 = n5 * n;
            _radius = ellipsoid.SemiMajor / (1d + n)
                      * (1d + n2 / 4d + n4 / 64d + n6 / 256d);

            _beta[1] = n / 2d - 2d * n2 / 3d + 37d * n3 / 96d
                       - n4 / 360d - 81d * n5 / 512d + 96199d * n6 / 604800d;
            _beta[2] = n2 / 48d + n3 / 15d - 437d * n4 / 1440d
                       + 46d * n5 / 105d - 1118711d * n6 / 3870720d;
            _beta[3] = 17d * n3 / 480d - 37d * n4 / 840d
                       - 209d * n5 / 4480d + 5569d * n6 / 90720d;
            _beta[4] = 4397d * n4 / 161280d - 11d * n5 / 504d
                       - 830251d * n6 / 7257600d;
            _beta[5] = 4583d * n5 / 161280d - 108847d * n6 / 3991680d;
            _beta[6] = 20648693d * n6 / 638668800d;

            _delta[1] = 2d * n - 2d * n2 / 3d - 2d * n3
                        + 116d * n4 / 45d + 26d * n5 / 45d - 2854d * n6 / 675d;
            _delta[2] = 7d * n2 / 3d - 8d * n3 / 5d - 227d * n4 / 45d
                        + 2704d * n5 / 315d + 2323d * n6 / 945d;
            _delta[3] = 56d * n3 / 15d - 136d * n4 / 35d - 1262d * n5 / 105d
                        + 73814d * n6 / 2835d;
            _delta[4] = 4279d * n4 / 630d - 332d * n5 / 35d
                        - 399572d * n6 / 14175d;
            _delta[5] = 4174d * n5 / 315d - 144838d * n6 / 6237d;
            _delta[6] = 601676d * n6 / 22275d;

            // Skipping the arc for an origin at the equator keeps the offset at exactly zero, as
            // used by every Utm zone.
            _originArc = latitudeOrigin == 0d
                ? 0d : ellipsoid.MeridianArc(latitudeOrigin);
        }

        protected override (double Lon, double Lat) Inverse(double x, double y) {
            // zeta and eta are northing and easting on a unit sphere, divided by both the scale
            // factor and the rectifying radius.
            var zeta = (y - _falseNorthing + _scale * _originArc)
                       / (_scale * _radius);
            var eta = (x - _falseEasting) / (_scale * _radius);
            var zetaP = zeta;
            var etaP = eta;
            // Every term of both sums uses the original zeta and eta; the primed values only
            // accumulate the result.
            for (var j = 1; j <= 6; j++) {
                zetaP -= _beta[j] * Math.Sin(2 * j * zeta) * Math.Cosh(2 * j * eta);
                etaP -= _beta[j] * Math.Cos(2 * j * zeta) * Math.Sinh(2 * j * eta);
            }
            // Conformal latitude of the point, which the delta series then corrects to geodetic
            // latitude. Example: at a UTM zone's false origin, zeta, eta and every term are 0, so
            // the latitude is 0 and the longitude is the central meridian.
            var latAngle = Math.Asin(Math.Sin(zetaP) / Math.Cosh(etaP));
            var lat = latAngle;
            for (var j = 1; j <= 6; j++) {
                lat += _delta[j] * Math.Sin(2 * j * latAngle);
            }
            var lon = _centre + Math.Atan2(Math.Sinh(etaP), Math.Cos(zetaP));
            return (lon, lat);
        }
    }

    /// <summary>
    /// A Mercator: ellipsoidal, or spherical where the WKT says
    /// Mercator_Auxiliary_Sphere or Popular_Visualisation_Pseudo_Mercator.
    /// </summary>
    private sealed class MercatorCrs : ProjectedBase {
        private readonly Ellipsoid _ellipsoid;
        private readonly double _centre;
        private readonly double _scale;
        private readonly double _falseEasting;
        private readonly double _falseNorthing;

        public MercatorCrs(
            string name,
            Ellipsoid ellipsoid,
            double centralMeridian,
            double scale,
            double falseEasting,
            double falseNorthing,
            double unit = 1d) : base(name, unit) {
            _ellipsoid = ellipsoid;
            _centre = centralMeridian;
            _scale = scale;
            _falseEasting = falseEasting;
            _falseNorthing = falseNorthing;
        }

        protected override (double Lon, double Lat) Inverse(double x, double y) {
            // Effective radius. A scale factor derived from a standard parallel in FromProjected
            // ends up here too.
            var radius = _ellipsoid.SemiMajor * _scale;
            // t = exp(−northing / radius). On a sphere, the next line already gives the exact
            // latitude.
            var t = Math.Exp(-(y - _falseNorthing) / radius);
            var lat = Math.PI / 2d - 2d * Math.Atan(t);
            var eccentricity = _ellipsoid.Eccentricity;
            if (eccentricity > 0d) {
                // Fixed-point iteration on the ellipsoid, at most 12 rounds, ending once a round
                // moves latitude by less than 1e-14 radians; a sphere skips it. Example: y equal
                // to the false northing gives t = 1 and latitude 0, and the first round returns 0
                // again, so the loop stops.
                for (var i = 0; i < 12; i++) {
                    var sine = eccentricity * Math.Sin(lat);
                    var next = Math.PI / 2d
                               - 2d * Math.Atan(
                                   t * Math.Pow(
                                       (1d - sine) / (1d + sine),
                                       eccentricity / 2d));
                    var done = Math.Abs(next - lat) < 1e-14;
                    lat = next;
                    if (done) {
                        break;
                    }
                }
            }
            // Longitude is linear in easting. For a sphere of radius 6378137 and centre 0, an
            // easting offset of 6378137 × π/2 gives π/2, which becomes 90 degrees.
            return (_centre + (x - _falseEasting) / radius, lat);
        }
    }

    /// <summary>
    /// A Lambert conformal conic, one standard parallel or two.
    /// </summary>
    private sealed class LambertConformalCrs : ProjectedBase {
        private readonly Ellipsoid _ellipsoid;
        private readonly double _centre;
        private readonly double _falseEasting;
        private readonly double _falseNorthing;
        private readonly double _n;
        private readonly double _f;
        private readonly double _rho0;

        public LambertConformalCrs(
            string name,
            Ellipsoid ellipsoid,
            double latitudeOrigin,
            double centralMeridian,
            double first,
            double second,
            double scale,
            double falseEasting,
            double falseNorthing,
            double unit) : base(name, unit) {
            // This must be set before T is first called below, because T reads the ellipsoid.
            _ellipsoid = ellipsoid;
            _centre = centralMeridian;
            _falseEasting = falseEasting;
            _falseNorthing = falseNorthing;
            // m(φ) = cos φ / √(1 − e² sin² φ) at the first parallel; both the cone constant and F
            // are built from it.
            var m1 = Math.Cos(first)
                     / Math.Sqrt(1d - ellipsoid.EccentricitySquared * Math.Pow(Math.Sin(first), 2d));
            var t1 = T(first);
            // Parallels equal to within 1e-12 make a one-parallel cone, where the log formula
            // would divide zero by zero, so the cone constant becomes the sine of that parallel.
            if (Math.Abs(first - second) < 1e-12) {
                _n = Math.Sin(first);
            } else {
                var m2 = Math.Cos(second)
                         / Math.Sqrt(1d - ellipsoid.EccentricitySquared * Math.Pow(Math.Sin(second), 2d));
                _n = (Math.Log(m1) - Math.Log(m2))
                     / (Math.Log(t1) - Math.Log(T(second)));
            }
            // F includes the semi-major axis and the scale factor, so rho0 and the rho in Inverse
            // are in ellipsoid units.
            _f = ellipsoid.SemiMajor * scale * m1 / (_n * Math.Pow(t1, _n));
            // Cone radius at the latitude of origin; Inverse measures northing downward from it.
            _rho0 = _f * Math.Pow(T(latitudeOrigin), _n);
        }

        /// <summary>
        /// Isometric t of a latitude: tan(π/4 − φ/2) divided by the eccentricity factor. On a
        /// sphere the divisor is 1.
        /// </summary>
        private double T(double lat) {
            var esin = _ellipsoid.Eccentricity * Math.Sin(lat);
            return Math.Tan(Math.PI / 4d - lat / 2d)
                   / Math.Pow((1d - esin) / (1d + esin), _ellipsoid.Eccentricity / 2d);
        }

        protected override (double Lon, double Lat) Inverse(double x, double y) {
            var dx = x - _falseEasting;
            var dy = _rho0 - (y - _falseNorthing);
            // For a negative cone constant, rho and both atan2 arguments take its sign so that
            // theta keeps the right orientation.
            var sign = Math.Sign(_n);
            var rho = sign * Math.Sqrt(dx * dx + dy * dy);
            var theta = Math.Atan2(sign * dx, sign * dy);
            // Inverts rho = F·t^n. Example: at the false origin dx = 0 and dy = rho0, so rho =
            // rho0 and theta = 0, and t is that of the latitude of origin, which the iteration
            // returns.
            var t = Math.Pow(rho / _f, 1d / _n);
            var lat = Math.PI / 2d - 2d * Math.Atan(t);
            var eccentricity = _ellipsoid.Eccentricity;
            // The same iteration as the Mercator's; the eccentricity test in the loop condition
            // skips it for a sphere.
            for (var i = 0; i < 12 && eccentricity > 0d; i++) {
                var sine = eccentricity * Math.Sin(lat);
                var next = Math.PI / 2d
                           - 2d * Math.Atan(
                               t * Math.Pow(
                                   (1d - sine) / (1d + sine),
                                   eccentricity / 2d));
                var done = Math.Abs(next - lat) < 1e-14;
                lat = next;
                if (done) {
                    break;
                }
            }
            return (_centre + theta / _n, lat);
        }
    }

    /// <summary>An Albers equal-area conic.</summary>
    private sealed class AlbersCrs : ProjectedBase {
        private readonly Ellipsoid _ellipsoid;
        private readonly double _centre;
        private readonly double _falseEasting;
        private readonly double _falseNorthing;
        private readonly double _n;
        private readonly double _c;
        private readonly double _rho0;

        public AlbersCrs(
            string name,
            Ellipsoid ellipsoid,
            double latitudeOrigin,
            double centralMeridian,
            double first,
            double second,
            double falseEasting,
            double falseNorthing,
            double unit) : base(name, unit) {
            // This is set before M and Q are called below, because both read the ellipsoid.
            _ellipsoid = ellipsoid;
            _centre = centralMeridian;
            _falseEasting = falseEasting;
            _falseNorthing = falseNorthing;
            var m1 = M(first);
            var q1 = Q(first);
            // Parallels equal to within 1e-12 count as one, and the cone constant falls back to
            // the sine of the first.
            _n = Math.Abs(first - second) < 1e-12
                ? Math.Sin(first)
                : (m1 * m1 - M(second) * M(second)) / (Q(second) - q1);
            _c = m1 * m1 + _n * q1;
            // Math.Max stops a slightly negative rounding result from reaching Math.Sqrt, which
            // would give NaN.
            _rho0 = ellipsoid.SemiMajor
                    * Math.Sqrt(Math.Max(0d, _c - _n * Q(latitudeOrigin))) / _n;
        }

        private double M(double lat) {
            return Math.Cos(lat)
                   / Math.Sqrt(1d - _ellipsoid.EccentricitySquared * Math.Pow(Math.Sin(lat), 2d));
        }

        private double Q(double lat) {
            var sine = Math.Sin(lat);
            var eccentricity = _ellipsoid.Eccentricity;
            // Below this eccentricity the log term would divide by almost zero, so the sphere's
            // value 2 sin φ is used.
            if (eccentricity < 1e-12) {
                return 2d * sine;
            }
            return (1d - _ellipsoid.EccentricitySquared)
                   * (sine / (1d - _ellipsoid.EccentricitySquared * sine * sine)
                      - Math.Log((1d - eccentricity * sine)
                                 / (1d + eccentricity * sine))
                        / (2d * eccentricity));
        }

        protected override (double Lon, double Lat) Inverse(double x, double y) {
            var dx = x - _falseEasting;
            var dy = _rho0 - (y - _falseNorthing);
            var sign = Math.Sign(_n);
            // rho only enters squared below, so it stays unsigned; the sign of n orients theta.
            var rho = Math.Sqrt(dx * dx + dy * dy);
            var theta = Math.Atan2(sign * dx, sign * dy);
            var ellipsoidSemiMajor = _ellipsoid.SemiMajor;
            // q of the point, from rho² = a²(C − n·q) / n². Example: at the false origin rho
            // equals rho0, which reduces qq to Q of the latitude of origin.
            var qq = (_c - rho * rho * _n * _n
                      / (ellipsoidSemiMajor * ellipsoidSemiMajor)) / _n;
            var eccentricity = _ellipsoid.Eccentricity;
            // asin(q/2) is exact on a sphere and serves as the starting guess on an ellipsoid. The
            // clamp keeps values rounded past ±1 from giving NaN.
            var lat = Math.Asin(Math.Clamp(qq / 2d, -1d, 1d));
            if (eccentricity > 1e-12) {
                var qPole = Q(Math.PI / 2d);
                // At a pole cos(lat) is 0, which the iteration divides by, so a q equal to the
                // pole's q returns ±π/2 directly.
                if (Math.Abs(Math.Abs(qq) - qPole) < 1e-10) {
                    return (_centre + theta / _n,
                            Math.Sign(qq) * Math.PI / 2d);
                }
                // Newton-style correction of at most 20 steps, ending when a step falls below
                // 1e-14 radians.
                for (var i = 0; i < 20; i++) {
                    var sine = Math.Sin(lat);
                    var term = 1d - _ellipsoid.EccentricitySquared * sine * sine;
                    var next = term * term / (2d * Math.Cos(lat))
                               * (qq / (1d - _ellipsoid.EccentricitySquared)
                                  - sine / term
                                  + Math.Log((1d - eccentricity * sine)
                                             / (1d + eccentricity * sine))
                                  / (2d * eccentricity));
                    lat += next;
                    if (Math.Abs(next) < 1e-14) {
                        break;
                    }
                }
            }
            return (_centre + theta / _n, lat);
        }
    }
}
