/*
 * Checks how OutputPathResolver builds a result path from a rule, the source's tokens, an
 * extension and a test for names already taken: naming by pattern and rename steps, and each way
 * of handling a clash.
 */
using Pelritor.Core.Presets;

namespace Pelritor.Core.Tests;

public class OutputPathTests
{
	private static readonly string Folder = Path.Combine(Path.GetTempPath(), "pelritor-out");
	private static readonly OutputPathResolver.Tokens Tokens =
		new(Path.Combine(Folder, "Holiday.HEIC"), "To WebP", 3, new DateTime(2026, 1, 2, 3, 4, 5));

	[Fact]
	public void NamesTheResultFromItsPattern()
	{
		var rule = new OutputRule
		{
			Location = OutputLocation.Subfolder,
			FileNamePattern = "{name}_{index}_{date}",
			Renames = [new RenameStep { Kind = RenameKind.Regex, Find = "^Holi", Replace = "Sun" }],
		};

		var path = OutputPathResolver.Resolve(rule, Tokens, "webp", _ => false);

		// The regex turns Holiday into Sunday, {index} takes the tokens' 3, and Subfolder places
		// the file in a converted folder beside the source.
		Assert.Equal(Path.Combine(Folder, "converted", "Sunday_3_2026-01-02.webp"), path);
	}

	[Theory]
	[InlineData(ConflictPolicy.Rename, "Holiday (3).webp")]
	[InlineData(ConflictPolicy.Overwrite, "Holiday.webp")]
	[InlineData(ConflictPolicy.Skip, null)]
	public void FollowsTheConflictRule(ConflictPolicy conflict, string? expected)
	{
		string[] taken = [Path.Combine(Folder, "Holiday.webp"), Path.Combine(Folder, "Holiday (2).webp")];

		var path = OutputPathResolver.Resolve(new OutputRule { Conflict = conflict }, Tokens, "webp", taken.Contains);

		// With Holiday.webp and Holiday (2).webp taken, Rename moves on to (3), Overwrite reuses
		// the plain name, and Skip gives null.
		Assert.Equal(expected is null ? null : Path.Combine(Folder, expected), path);
	}
}
