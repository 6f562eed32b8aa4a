/*
 * Finds ruled tables among a page's drawn rules and turns them into HWPX tables, alongside some
 * page-parsing helpers. Grids links every horizontal rule to each vertical rule it touches and
 * keeps the connected groups that hold both kinds and at least four rules. Table takes one group
 * and its bounding box, builds grid edges and merges slots that no drawn rule separates into
 * spanning cells. It then places text, borders and fills, and refuses outlines that don't behave
 * like tables. TableBlock builds the HTable from the result.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Pdf;

namespace Pelritor.Engines.Ofd;

internal sealed partial class OfdReader
{
	/// <summary>
	/// Union-find over rule indices that compares every horizontal with every vertical. A lone
	/// underline stays a group of one and is filtered out. A box whose two horizontals and two
	/// verticals meet at its corners forms one group of four.
	/// </summary>
	private static IEnumerable<List<Rule>> Grids(List<Rule> rules)
	{
		var parent = Enumerable.Range(0, rules.Count).ToArray();
		int Find(int x)
		{
			var root = x;
			while (parent[root] != root)
			{
				root = parent[root];
			}

			while (parent[x] != root)
			{
				(parent[x], x) = (root, parent[x]);
			}

			return root;
		}

		for (var i = 0; i < rules.Count; i++)
		{
			if (!rules[i].Horizontal)
			{
				continue;
			}

			for (var j = 0; j < rules.Count; j++)
			{
				if (!rules[j].Horizontal && Touch(rules[i], rules[j]))
				{
					parent[Find(i)] = Find(j);
				}
			}
		}

		return Enumerable.Range(0, rules.Count).GroupBy(Find).Select(g => g.Select(i => rules[i]).ToList())
			.Where(g => g.Any(r => r.Horizontal) && g.Any(r => !r.Horizontal) && g.Count >= 4);
	}

	private static bool Touch(Rule horizontal, Rule vertical)
	{
		// Each rule's cross position must fall within the other's span, widened by RuleGap plus
		// half the thicker stroke, so L, T and cross junctions all count. Strokes 0.2 and 0.6
		// thick widen the span by RuleGap plus 0.3.
		var limit = RuleGap + Math.Max(horizontal.Thickness, vertical.Thickness) / 2;
		return vertical.Position >= horizontal.Start - limit && vertical.Position <= horizontal.End + limit
			&& horizontal.Position >= vertical.Start - limit && horizontal.Position <= vertical.End + limit;
	}

	private static (double Left, double Top, double Right, double Bottom) Extent(List<Rule> group)
	{
		var horizontals = group.Where(r => r.Horizontal).ToList();
		var verticals = group.Where(r => !r.Horizontal).ToList();
		// Uses the extreme cross positions, widened by the median start or end of the other
		// direction so that one stray long rule doesn't stretch the box. Min and Max need both
		// directions present, which every group from Grids has.
		return (Math.Min(verticals.Min(r => r.Position), Median(horizontals.Select(r => r.Start))),
			Math.Min(horizontals.Min(r => r.Position), Median(verticals.Select(r => r.Start))),
			Math.Max(verticals.Max(r => r.Position), Median(horizontals.Select(r => r.End))),
			Math.Max(horizontals.Max(r => r.Position), Median(verticals.Select(r => r.End))));
	}

	private static double Median(IEnumerable<double> values)
	{
		var v = values.Order().ToList();
		// An even count takes the upper middle value, so 1, 2, 3, 4 gives 3. An empty input gives
		// 0.
		return v.Count == 0 ? 0 : v[v.Count / 2];
	}

	private static double Area((double Left, double Top, double Right, double Bottom) box)
		=> (box.Right - box.Left) * (box.Bottom - box.Top);

	private static double Overlap(double a0, double a1, double b0, double b1)
		=> Math.Min(a1, b1) - Math.Max(a0, b0);

	private static List<double> Edges(IEnumerable<double> positions)
	{
		var lines = new List<List<double>>();
		foreach (var position in positions.Order())
		{
			// Sorted positions chain into one edge while each lies within 1 of the previous, and
			// each chain becomes its average: 10, 10.4, 11.2 and 20 give about 10.53 and 20.
			if (lines.Count > 0 && position - lines[^1][^1] <= 1)
			{
				lines[^1].Add(position);
			}
			else
			{
				lines.Add([position]);
			}
		}

		return [.. lines.Select(g => g.Average())];
	}

	/// <summary>
	/// The drawn rule that forms a side of a cell; none means that side is left open.
	/// </summary>
	private static Rule Covering(List<Rule> rules, double position, double from, double to)
	{
		var span = to - from;
		if (span <= 0)
		{
			return null;
		}

		// Rules within 1 plus half their thickness of the side count, and their overlaps are
		// summed, so at least half the side must be drawn. The rule with the longest single
		// overlap supplies the style: a side 10 long covered by 3 and 4 sums to 7, so the rule
		// covering 4 is returned.
		var covered = 0.0;
		Rule widest = null;
		var widestCover = 0.0;
		foreach (var rule in rules)
		{
			if (Math.Abs(rule.Position - position) > 1 + rule.Thickness / 2)
			{
				continue;
			}

			var cover = Math.Min(to, rule.End) - Math.Max(from, rule.Start);
			if (cover <= 0)
			{
				continue;
			}

			covered += cover;
			if (cover > widestCover)
			{
				(widest, widestCover) = (rule, cover);
			}
		}

		return covered >= 0.5 * span ? widest : null;
	}

	private static RuledTable Table(List<Rule> group, (double Left, double Top, double Right, double Bottom) extent,
		List<Fragment> fragments, List<Shade> shades)
	{
		var horizontal = group.Where(r => r.Horizontal).ToList();
		var vertical = group.Where(r => !r.Horizontal).ToList();
		var xs = Edges(vertical.Select(r => r.Position).Where(p => p > extent.Left && p < extent.Right)
			.Append(extent.Left).Append(extent.Right)).ToList();
		var ys = Edges(horizontal.Select(r => r.Position).Where(p => p > extent.Top && p < extent.Bottom)
			.Append(extent.Top).Append(extent.Bottom)).ToList();
		if ((xs.Count - 1) * (ys.Count - 1) > 2500)
		{
			return null;
		}

		// An inner edge that no drawn rule runs along is dropped.
		while (true)
		{
			// FirstOrDefault gives 0 when every inner edge has a rule, and 0 can't be a candidate
			// because candidates start at 1. One edge is removed per pass and the search restarts,
			// checking verticals before horizontals.
			var edge = Enumerable.Range(1, Math.Max(0, xs.Count - 2)).FirstOrDefault(i =>
				!vertical.Any(r => r.Position > xs[i] - 0.5 && r.Position < xs[i] + 0.5
					&& !(r.End < ys[0] + 0.5 || r.Start > ys[^1] - 0.5)));
			if (edge > 0)
			{
				xs.RemoveAt(edge);
				continue;
			}

			edge = Enumerable.Range(1, Math.Max(0, ys.Count - 2)).FirstOrDefault(i =>
				!horizontal.Any(r => r.Position > ys[i] - 0.5 && r.Position < ys[i] + 0.5
					&& !(r.End < xs[0] + 0.5 || r.Start > xs[^1] - 0.5)));
			if (edge == 0)
			{
				break;
			}

			ys.RemoveAt(edge);
		}

		var rows = ys.Count - 1;
		var columns = xs.Count - 1;
		if (rows < 2 || columns < 2 || rows * columns > 2500)
		{
			return null;
		}
		var cellAt = new int[rows, columns];
		// Slots are numbered row * columns + column. Neighbouring slots with no covering rule
		// between them join into one cell, and cellAt later maps each slot to its cell's index.
		var parent = Enumerable.Range(0, rows * columns).ToArray();
		int Find(int x)
		{
			var root = x;
			while (parent[root] != root)
			{
				root = parent[root];
			}

			while (parent[x] != root)
			{
				(parent[x], x) = (root, parent[x]);
			}

			return root;
		}

		for (var row = 0; row < rows; row++)
		{
			for (var column = 0; column < columns; column++)
			{
				if (column + 1 < columns && Covering(vertical, xs[column + 1], ys[row], ys[row + 1]) == null)
				{
					parent[Find(row * columns + column)] = Find(row * columns + column + 1);
				}
				if (row + 1 < rows && Covering(horizontal, ys[row + 1], xs[column], xs[column + 1]) == null)
				{
					parent[Find(row * columns + column)] = Find((row + 1) * columns + column);
				}
			}
		}

		var cells = new List<RuledCell>();
		foreach (var part in Enumerable.Range(0, rows * columns).GroupBy(Find))
		{
			var firstRow = part.Min(i => i / columns);
			var lastRow = part.Max(i => i / columns);
			var firstColumn = part.Min(i => i % columns);
			var lastColumn = part.Max(i => i % columns);
			// A merged region must fill its bounding rectangle. An L of three slots in a 2 by 2
			// block counts 3 against 4, and the whole table is rejected.
			if ((lastRow - firstRow + 1) * (lastColumn - firstColumn + 1) != part.Count())
			{
				return null;
			}

			foreach (var index in part)
			{
				cellAt[index / columns, index % columns] = cells.Count;
			}

			cells.Add(new RuledCell(firstRow, firstColumn, lastRow - firstRow + 1, lastColumn - firstColumn + 1,
				xs[firstColumn], ys[firstRow], xs[lastColumn + 1], ys[lastRow + 1]));
		}

		// A 1 by 1 outline holds nothing to tabulate.
		if (cells.Count < 4 && (cells.Select(c => c.Row).Distinct().Count() < 2
			|| cells.Select(c => c.Column).Distinct().Count() < 2))
		{
			return null;
		}

		var outside = 0;
		var inside = 0;
		foreach (var fragment in fragments)
		{
			// Each fragment is sampled at one point. Horizontally it is half the smaller of its
			// size and width in from its left. Vertically it is its centre, or 0.35 of its size
			// above the baseline.
			var x = fragment.Left + Math.Min(fragment.Size, fragment.Width) / 2;
			var y = fragment.Vertical ? (fragment.Top + fragment.Bottom) / 2 : fragment.Baseline - 0.35 * fragment.Size;
			if (x <= xs[0] || x >= xs[^1] || y <= ys[0] || y >= ys[^1])
			{
				continue;
			}

			inside++;
			// A horizontal rule through the glyph body strikes the text. That body runs from 0.3
			// of the size below the top to 0.2 above the baseline, and the rule must overlap the
			// fragment's span trimmed by one size at each end.
			if (horizontal.Any(h => h.Position > fragment.Top + 0.3 * fragment.Size
				&& h.Position < fragment.Baseline - 0.2 * fragment.Size
				&& h.Start < fragment.Right - fragment.Size && h.End > fragment.Left + fragment.Size))
			{
				outside++;
			}

			var column = Math.Clamp(xs.FindLastIndex(e => e <= x), 0, columns - 1);
			var row = Math.Clamp(ys.FindLastIndex(e => e <= y), 0, rows - 1);
			cells[cellAt[row, column]].Fragments.Add(fragment);
		}

		// The table is refused when struck fragments outnumber the larger of 1 and a tenth of
		// those inside, or when text lands in fewer than two cells; 30 fragments inside tolerate 3
		// struck.
		if (outside > Math.Max(1, inside / 10) || cells.Count(c => c.Fragments.Count > 0) < 2)
		{
			return null;
		}

		foreach (var cell in cells)
		{
			// Each side of a merged cell is checked along its full length, so a spanning cell
			// keeps a border only when rules cover at least half of that side.
			cell.Borders = new HBorders(Border(Covering(vertical, cell.Left, cell.Top, cell.Bottom)),
				Border(Covering(vertical, cell.Right, cell.Top, cell.Bottom)),
				Border(Covering(horizontal, cell.Top, cell.Left, cell.Right)),
				Border(Covering(horizontal, cell.Bottom, cell.Left, cell.Right)));

			// HWPX carries one cell background; the last filled rectangle wins.
			cell.Fill = shades.LastOrDefault(s => Math.Max(0, Overlap(s.Left, s.Right, cell.Left, cell.Right))
				* Math.Max(0, Overlap(s.Top, s.Bottom, cell.Top, cell.Bottom)) >= 0.8 * (cell.Right - cell.Left)
				* (cell.Bottom - cell.Top)
				&& s.Right - s.Left < 1.5 * (cell.Right - cell.Left) + 2
				&& s.Bottom - s.Top < 1.5 * (cell.Bottom - cell.Top) + 2)?.Color;
		}

		return new RuledTable(xs.ToArray(), ys.ToArray(), cells);
	}

	private static HBorder Border(Rule rule) => rule == null
		? HBorder.None : new HBorder(HBorderStyle.Solid, Math.Max(0.1, rule.Thickness), rule.Color);

	private static HTable TableBlock(RuledTable grid, double containerLeft)
	{
		var table = new HTable
		{
			ColumnCount = grid.Columns.Length - 1,
			ColumnWidths = [.. grid.Columns.Zip(grid.Columns.Skip(1), (a, b) => Hwp(b - a))],
			Borders = HBorders.Empty,
			CellMargin = new HInsets(Hwp(0.5), Hwp(0.5), 0, 0),
			Tight = true,
		};
		if (grid.Left - containerLeft > 0.5)
		{
			table.Indent = Hwp(grid.Left - containerLeft);
		}

		for (var rowIndex = 0; rowIndex < grid.Rows.Length - 1; rowIndex++)
		{
			table.Rows.Add(new HRow { Height = Hwp(grid.Rows[rowIndex + 1] - grid.Rows[rowIndex]) });
		}

		foreach (var cell in grid.Cells.OrderBy(c => c.Row).ThenBy(c => c.Column))
		{
			var layout = new HCell
			{
				Column = cell.Column,
				RowSpan = cell.RowSpan,
				ColSpan = cell.ColumnSpan,
				Borders = cell.Borders,
				Fill = cell.Fill,
			};
			if (cell.Fragments.Count > 0)
			{
				var left = cell.Left + 0.5;
				var right = cell.Right - 0.5;
				var lines = FitLineHeights(Paragraphs(Lines(cell.Fragments), left, right, 1.6));
				var surplus = (TextTop(lines[0]) - cell.Top, cell.Bottom - TextBottom(lines[^1]));
				// A single line is centred when the space above exceeds 1 and the spaces above and
				// below differ by at most the larger of 1 and a quarter of their sum; 4 and 5
				// differ by 1, under 2.25. Otherwise the space above becomes the top margin,
				// capped at 100.
				var centered = lines.Count == 1 && surplus.Item1 > 1
					&& Math.Abs(surplus.Item1 - surplus.Item2) <= Math.Max(1, 0.25 * (surplus.Item1 + surplus.Item2));
				layout.VerticalAlign = centered ? HVerticalAlign.Center : HVerticalAlign.Top;
				if (!centered && surplus.Item1 > 0.2)
				{
					layout.CellMargin = new HInsets(Hwp(0.5), Hwp(0.5), Hwp(Math.Min(surplus.Item1, 100)), 0);
				}

				var previousTop = TextTop(lines[0]);
				foreach (var line in lines)
				{
					// previousTop tracks where the previous line ends as laid out. Each gap runs
					// from there to this line's top and is clamped to 0..100, so the first gap is
					// 0.
					var gap = Math.Clamp(TextTop(line) - previousTop, 0, 100);
					layout.Blocks.Add(TextParagraph(line, left, right, Hwp(gap), exact: true));
					previousTop += gap + TextBottom(line) - TextTop(line);
				}
			}

			table.Rows[cell.Row].Cells.Add(layout);
		}

		return table;
	}

	// Device font names standing for a family the viewing machine carries.
	private static readonly Dictionary<string, string> ChineseFonts = new(StringComparer.OrdinalIgnoreCase)
	{
		["宋体"] = "SimSun", ["新宋体"] = "NSimSun", ["黑体"] = "SimHei", ["楷体"] = "KaiTi",
		["楷体_GB2312"] = "KaiTi_GB2312", ["仿宋"] = "FangSong", ["仿宋_GB2312"] = "FangSong_GB2312",
		["微软雅黑"] = "Microsoft YaHei", ["等线"] = "DengXian", ["隶书"] = "LiSu", ["幼圆"] = "YouYuan",
		["华文宋体"] = "STSong", ["华文中宋"] = "STZhongsong", ["华文楷体"] = "STKaiti",
		["华文仿宋"] = "STFangsong", ["华文细黑"] = "STXihei", ["方正小标宋简体"] = "FZXiaoBiaoSong-B05S",
	};
	/// <summary>
	/// Matches a bare figure with an optional sign or currency mark before it and an optional
	/// percent sign after, such as ¥1,200.50 or 15%.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex Amount = new(@"^[-+¥￥$€]?[\d,.]+%?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

	private static void AddTextFragment(string text, double x, double y, double width, double run,
		bool continued, ref TextState state)
	{
		var applied = state.ctm.Apply(x, y);
		if (state.page.Fragments.Count == MaxFragmentsPerPage)
		{
			throw new InvalidDataException(
				$"An OFD page has more than {MaxFragmentsPerPage:N0} pieces of text; Pelritor does not read it.");
		}
		// The point goes through the current matrix and is then shifted by the box and origin. The
		// width scales by scaleX, and a vertical run by the matrix's y scale.
		state.page.Fragments.Add(new Fragment(text, state.format, state.fontSize, state.template)
		{
			X = state.origin.Item1 + state.box.Item1 + applied.Item1,
			Baseline = state.origin.Item2 + state.box.Item2 + applied.Item2,
			Width = width * state.scaleX,
			Run = run * state.ctm.ScaleY,
			Continued = continued,
		});
	}

	/// <summary>
	/// double.MaxValue is the starting value in Margins, so a side where nothing was seen gets 20.
	/// Any other value is clamped to 3..MaxMargin.
	/// </summary>
	internal static double ClampMargin(double value) => value == double.MaxValue
		? 20 : Math.Clamp(value, 3, MaxMargin);

	private static bool ReadTlvHeader(byte[] der, int pos, int end, out int tag, out int body, out int length)
	{
		tag = body = length = 0;
		// Reads a DER tag and length. High tag numbers, whose low five bits are all set, are
		// refused.
		if (pos + 2 > end || ((tag = der[pos]) & 0x1F) == 0x1F)
		{
			return false;
		}

		var first = der[pos + 1];
		body = pos + 2;
		if (first < 0x80)
		{
			length = first;
		}
		else
		{
			// Long-form lengths take 1 to 4 big-endian octets, and 0x80 alone, the indefinite
			// form, fails. For example, bytes 30 82 01 2C give tag 0x30, length 300 and a body at
			// pos + 4.
			var octets = first & 0x7F;
			if (octets > 4 || octets == 0 || body + octets > end)
			{
				return false;
			}

			long value = 0;
			for (var i = 0; i < octets; i++)
			{
				value = (value << 8) | der[body + i];
			}

			body += octets;
			if (value > int.MaxValue)
			{
				return false;
			}

			length = (int)value;
		}

		return length <= end - body;
	}

	private static (double X, double Y) TransformPoint(double x, double y, ref PageState state)
	{
		var applied = state.ctm.Apply(x, y);
		return (state.box.Item1 + applied.Item1, state.box.Item2 + applied.Item2);
	}

	private static void FlushPendingRules(ref PageState state)
	{
		// Rules are made with the paint state current at flush time, and clearing the list starts
		// the next path empty.
		AddRules(state.page, state.lines, state.curved, state.stroke, state.fill, state.lineWidth);
		state.lines.Clear();
		state.curved = false;
	}

	private static double ReadTokenNumber(int i, ref PageState state) => i < state.tokens.Length
		? Number(state.tokens[i]) ?? 0 : 0;

	private sealed partial class PageContent
	{
		public string Id { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public int Segments { get; set; }
	}
}
