/*
 * Checks the bundle format for sharing presets. Exporting a password-protected PDF preset passes
 * the bundle's own check and leaves the password out of the JSON. A hand-written bundle carrying a
 * field that shared presets may not have, a custom output folder, is refused with an error whose
 * path names that field.
 */
using System.Text;
using Pelritor.Core.Gallery;
using Pelritor.Core.Presets;

namespace Pelritor.Core.Tests;

public class GalleryRuleTests
{
	[Fact]
	public void AnExportedPresetPassesTheCheckWithoutItsPassword()
	{
		var preset = new Preset { Name = "Protected PDF", TargetFormat = "pdf" };
		preset.Pdf.Password = "secret";

		var export = GalleryExport.Build([preset], [preset], null);

		Assert.True(export.Check.Ok, string.Join("\n", export.Check.Errors));
		Assert.DoesNotContain("secret", Encoding.UTF8.GetString(export.Json));
	}

	[Fact]
	public void AFieldNoSharedPresetHasIsRefused()
	{
		var json = """{"schemaVersion":1,"presets":[{"id":"abc","name":"x","targetFormat":"png","kind":"Convert","output":{"customFolder":"/home/me"}}]}""";

		var check = SharedBundleCheck.Check(Encoding.UTF8.GetBytes(json));

		Assert.False(check.Ok);
		Assert.Contains(check.Errors, e => e.Path.Contains("customFolder"));
	}
}
