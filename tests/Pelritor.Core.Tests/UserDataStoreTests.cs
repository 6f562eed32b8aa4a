/*
 * Checks UserDataStore over a temporary folder. A saved preset must be read back with its settings
 * by a new store. An unreadable presets file must leave the store empty, with the bad file kept
 * under a .broken name.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.Core.Tests;

public class UserDataStoreTests
{
	[Fact]
	public void APresetComesBackAsItWasSaved()
	{
		var folder = Directory.CreateTempSubdirectory("pelritor-store").FullName;
		var store = new UserDataStore(folder, NullLogger<UserDataStore>.Instance);
		var preset = new Preset { Name = "Small WebP", TargetFormat = "webp" };
		preset.Image.Resize = ResizeMode.LongEdge;
		preset.Image.Rotation = ImageRotation.Rotate90;
		preset.Output.Conflict = ConflictPolicy.Skip;
		store.Presets.Add(preset);
		store.SaveLibrary();

		// A fresh store over the same folder, so the preset has to come from what SaveLibrary
		// wrote to disk.
		var read = new UserDataStore(folder, NullLogger<UserDataStore>.Instance).FindPreset(preset.Id);

		Assert.NotNull(read);
		Assert.Equal(("Small WebP", "webp", ResizeMode.LongEdge, ImageRotation.Rotate90, ConflictPolicy.Skip),
			(read.Name, read.TargetFormat, read.Image.Resize, read.Image.Rotation, read.Output.Conflict));
	}

	[Fact]
	public void ABrokenFileStartsAfreshAndIsKept()
	{
		var folder = Directory.CreateTempSubdirectory("pelritor-store").FullName;
		File.WriteAllText(Path.Combine(folder, "presets.json"), "[{ not json");

		var store = new UserDataStore(folder, NullLogger<UserDataStore>.Instance);

		Assert.Empty(store.Presets);
		Assert.True(File.Exists(Path.Combine(folder, "presets.json.broken")));
	}
}
