/*
 * Holds what a page yields while it is read: text fragments, pictures, rules and shades, plus the
 * resource tables and the affine matrix that place them. Fragment derives its vertical extent from
 * its baseline and size. Line gathers fragments and recomputes its size and side bounds from them
 * each time they are read. Resources answers font, media and drawing-parameter lookups from its
 * own tables first, then from its parent chain.
 */
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Ofd;

/// <summary>OFD(GB/T 33190) 문서 읽기.</summary>
internal sealed partial class OfdReader
{
    private sealed partial class PageContent
    {
        public List<Fragment> Fragments { get; } = [];
        public List<Picture> Pictures { get; } = [];
        public List<Rule> Rules { get; } = [];
        public List<Shade> Shades { get; } = [];
    }

    private sealed class Fragment(string text, HCharFormat format, double size, bool template)
    {
        public string Text { get; set; } = text;
        public HCharFormat Format { get; } = format;
        public double Size { get; } = size;
        public bool Template { get; } = template;
        public bool Continued { get; init; }
        public double X { get; set; }
        public double Baseline { get; set; }
        public double Width { get; set; }
        public double Run { get; set; }
        /// <summary>
        /// A positive run marks vertically set text, and Bottom extends by that run.
        /// </summary>
        public bool Vertical => Run > 0;
        // x는 ST_Box 좌단.
        public double Left => X;
        public double Right => X + Width;
        /// <summary>
        /// The box spans 0.88 of the size above the baseline and 0.12 below it, plus any vertical
        /// run; size 10 at baseline 100 gives a top of 91.2 and a bottom of 101.2.
        /// </summary>
        public double Top => Baseline - 0.88 * Size;
        public double Bottom => Baseline + Run + 0.12 * Size;
    }

    private sealed record Picture(string Part, string File, double Left, double Top, double Width, double Height)
    {
        public double Right => Left + Width;
        public double Bottom => Top + Height;
    }

    private sealed record FontInfo(string Name, bool Bold, bool Italic);

    private sealed class Resources(Resources? parent)
    {
        public Resources? Parent { get; } = parent;
        public Dictionary<string, FontInfo> Fonts { get; } = [];
        public Dictionary<string, string> MediaParts { get; } = [];
        public Dictionary<string, DrawParam> DrawParams { get; } = [];

        /// <summary>
        /// Lookups try this level's table and then each parent in turn. Loading uses TryAdd, so the
        /// first definition of an id at a level wins.
        /// </summary>
        public FontInfo? Font(string id) => Fonts.GetValueOrDefault(id) ?? Parent?.Font(id);

        public string? Media(string id) => MediaParts.GetValueOrDefault(id) ?? Parent?.Media(id);

        // RelativeTo 체인을 따라 DrawParam을 접는다. 채움은 "값을 직접 가진 첫 조상", 선색은 "Stroke를
        // 직접 가진 첫 조상"으로 본다 — 체인 상속이 무조건 덮어쓰면 조상의 검정 선에 빨강 채움 규칙이
        // 파묻힌다.
        public (string? Fill, string? Stroke, double? LineWidth) Draw(string? id)
        {
            string? fill = null;
            string? stroke = null;
            double? line = null;
            // At most 8 hops are taken, so a Relative cycle still ends. An unknown id stops the
            // walk with whatever has been gathered so far.
            for (var hop = 0; id != null && hop < 8; hop++)
            {
                var d = Find(id);
                if (d == null)
                {
                    break;
                }
                if (fill == null)
                {
                    fill = d.Fill;
                }
                if (stroke == null)
                {
                    stroke = d.Stroke;
                }
                // Line width likewise comes from the nearest link that has one.
                line ??= d.LineWidth;
                id = d.Relative;
            }
            return (fill, stroke, line);
        }

        private DrawParam? Find(string id) => DrawParams.GetValueOrDefault(id) ?? Parent?.Find(id);
    }

    /// <summary>OFD 좌표 변환(2×3 아핀). A,B는 x축 성분, C,D는 y축 성분, E,F는 이동.</summary>
    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

        public static Matrix Parse(string value)
        {
            var n = Numbers(value);
            if (n != null && n.Length == 6)
            {
                var a = n[0];
                var b = n[1];
                var c = n[2];
                var d = n[3];
                var e = n[4];
                var f = n[5];
                // Anything but six numbers, or a matrix with |AD − BC| under 1e-9 that would
                // flatten the plane, falls back to Identity.
                if (!(Math.Abs(a * d - b * c) < 1e-9))
                {
                    return new Matrix(a, b, c, d, e, f);
                }
            }
            return Identity;
        }

        /// <summary>
        /// Row-vector form: x' = Ax + Cy + E and y' = Bx + Dy + F.
        /// </summary>
        public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

        /// <summary>
        /// These are the lengths of the transformed unit axes; a 90° rotation (0, 1, −1, 0) keeps
        /// both at 1.
        /// </summary>
        public double ScaleX => Math.Sqrt(A * A + B * B);

        public double ScaleY => Math.Sqrt(C * C + D * D);

        // 단위 상자 네 모서리를 변환한 축정렬 경계.
        public (double Left, double Top, double Width, double Height) Bounds(double x, double y)
        {
            // Matrix(2, 0, 0, 3, 5, 7) maps the corners to (5, 7), (7, 7), (5, 10) and (7, 10), so
            // Bounds(x, y) returns (x + 5, y + 7, 2, 3).
            var p = (Apply(0, 0), Apply(1, 0), Apply(0, 1), Apply(1, 1));
            var l = new[] { p.Item1.X, p.Item2.X, p.Item3.X, p.Item4.X }.Min();
            var t = new[] { p.Item1.Y, p.Item2.Y, p.Item3.Y, p.Item4.Y }.Min();
            var l2 = new[] { p.Item1.X, p.Item2.X, p.Item3.X, p.Item4.X }.Max();
            var t2 = new[] { p.Item1.Y, p.Item2.Y, p.Item3.Y, p.Item4.Y }.Max();
            return (x + l, y + t, l2 - l, t2 - t);
        }
    }

    private sealed record DrawParam(string? Relative, string? Fill, string? Stroke, double? LineWidth);

    private sealed class Line(Fragment first)
    {
        public List<Fragment> Fragments { get; } = [first];
        public HashSet<int> Tabs { get; } = [];
        public List<(Fragment Fragment, int AfterWidth)> Wrapped { get; } = [];
        /// <summary>
        /// Baseline is fixed from the first fragment. Size, Left and Right recompute over Fragments
        /// on every read, and that list starts out holding first.
        /// </summary>
        public double Baseline { get; } = first.Baseline;
        public double Size => Fragments.Max(f => f.Size);
        public double Left => Fragments.Min(f => f.Left);
        public double Right => Fragments.Max(f => f.Right);
        // 본문과 연장 조각의 baseline+Run 중 최댓값.
        public double LastBaseline => Fragments.Concat(Wrapped.Select(w => w.Fragment)).Max(f => f.Baseline + f.Run);
        public bool Vertical => Fragments[0].Vertical;
        public double? Cap { get; set; }
    }

    /// <summary>페이지 본문 배치: 줄·표·그림의 지면 위 자리.</summary>
    private sealed partial record Placed(double Top, double Bottom, List<Line>? Lines = null,
        RuledTable? Table = null, HImage? Image = null, double Left = 0);
}
