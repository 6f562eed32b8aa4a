/*
 * Checks page-range text: Parse turns one-based ranges into zero-based page indexes, and Check
 * reports either a problem or the number of pages chosen.
 */
using Pelritor.Core.Conversion;

namespace Pelritor.Core.Tests;

public class PageRangeTests
{
	[Fact]
	public void ParsesRangesInDocumentOrder() =>
		Assert.Equal([0, 1, 2, 4, 8, 9], PageRange.Parse("5, 1-3, 9-", 10));

	[Theory]
	[InlineData("1–3", 5, PageRangeProblem.None, 3)]
	[InlineData("2-7", 5, PageRangeProblem.PastTheEnd, null)]
	[InlineData("a-2", 5, PageRangeProblem.Invalid, null)]
	[InlineData(",", 5, PageRangeProblem.Invalid, null)]
	public void ChecksWhatTheUserTyped(string text, int pages, PageRangeProblem problem, int? count)
	{
		var check = PageRange.Check(text, pages);
		Assert.Equal(problem, check.Problem);
		Assert.Equal(count, check.Pages);
	}
}
