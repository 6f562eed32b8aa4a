using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Presets;
using System.Diagnostics.CodeAnalysis;

namespace Pelritor.App.ViewModels;

/// <summary>The merge window's file sequence: join order, selection, sorting and removal, plus the image-join and music options it writes back into the conversion options.</summary>
public sealed partial class MergeOrderViewModel : ObservableObject, IDisposable {
	/// <summary>The sort index of a hand-built order; 0-5 map to the six fixed orders.</summary>
	public const int CustomSortIndex = 6;
	private readonly ILocalizer? _loc;

	/// <summary>Seed the sequence, loading its thumbnails; <paramref name="images" />/<paramref name="videos" /> preselect the joining controls; <paramref name="keepOrder" /> keeps the paths in the order given.</summary>
	public MergeOrderViewModel(IReadOnlyList<string> files, ImageOptions? images = null, bool keepOrder = false, ILocalizer? loc = null, MediaOptions? videos = null) {
		_loc = loc;
		IEnumerable<MergeSource> sources = files.Select(file => new MergeSource(file, RemoveFile, loc));
		Files = new ObservableCollection<MergeSource>(keepOrder ? sources : FileSorter.Sort(sources, file => file.Stamp, FileSortOrder.NameAscending));
		if (keepOrder)
			SortIndex = CustomSortIndex;
		Files.CollectionChanged += (_, _) => {
			OnPropertyChanged(nameof(CanMerge));
			OnPropertyChanged(nameof(HasMusic));
		};
		Renumber();
		foreach (MergeSource file in Files)
			_ = file.LoadPreviewAsync();
		SelectedFile = Files.FirstOrDefault();
		if (videos is not null) {
			MergesVideos = true;
			LoopMusic = videos.LoopMusic;
		}
		if (images is null)
			return;
		MergesImages = true;
		SideBySide = images.JoinDirection == ImageJoinDirection.SideBySide;
		SameSize = images.JoinFit == ImageJoinFit.ToFill;
		Gap = images.JoinSpacing;
		Transparent = string.Equals(images.JoinBackground, "transparent", StringComparison.OrdinalIgnoreCase);
		BackgroundColor = !Transparent && Avalonia.Media.Color.TryParse(images.JoinBackground, out Avalonia.Media.Color colour) ? Avalonia.Media.Color.FromRgb(colour.R, colour.G, colour.B) : Colors.White;
		BackgroundHex = Hex(BackgroundColor);
	}

	/// <summary>The merge sequence, in join order.</summary>
	public ObservableCollection<MergeSource> Files { get; }

	/// <summary>Merge needs at least two files; a video merge also needs one that is not music.</summary>
	public bool CanMerge => Files.Count >= 2 && (!MergesVideos || Files.Any(file => !file.IsMusic));

	/// <summary>Whether the sequence holds audio files.</summary>
	public bool HasMusic => Files.Any(file => file.IsMusic);

	/// <summary>Whether this is a video merge, where the loop-music option applies.</summary>
	public bool MergesVideos { get; }

	/// <summary>Whether this is an image join, where the join controls apply.</summary>
	public bool MergesImages { get; }

	/// <summary>Join on a transparent background instead of a colour.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PicksColor))]
	private bool _transparent;
	/// <summary>Side by side versus top to bottom, as the radio pair reads it.</summary>
	public bool TopToBottom {
		get => !SideBySide;
		set => SideBySide = !value;
	}

	/// <summary>A colour as the #RRGGBB the options carry.</summary>
	private static string Hex(Avalonia.Media.Color colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";

	/// <summary>The swatch is disabled under a transparent background.</summary>
	public bool PicksColor => !Transparent;

	/// <summary>Write the join settings into the image options.</summary>
	public void ApplyTo(ImageOptions image) {
		image.JoinDirection = SideBySide ? ImageJoinDirection.SideBySide : ImageJoinDirection.TopToBottom;
		image.JoinFit = SameSize ? ImageJoinFit.ToFill : ImageJoinFit.None;
		image.JoinGap = Math.Clamp(Gap, 0, ImageOptions.MaxJoinGap);
		image.JoinBackground = Transparent ? "transparent" : Hex(BackgroundColor);
	}

	/// <summary>The sequence's paths, in join order.</summary>
	public IReadOnlyList<string> OrderedFiles => Files.Select(file => file.Path).ToArray();

	private bool CanMoveUp() => SelectedFile is not null && Files.IndexOf(SelectedFile) > 0;
	private bool CanMoveDown() => SelectedFile is not null && Files.IndexOf(SelectedFile) is var index && index >= 0 && index < Files.Count - 1;

	[RelayCommand(CanExecute = nameof(CanMoveUp))]
	private void MoveUp() => Move(-1);

	[RelayCommand(CanExecute = nameof(CanMoveDown))]
	private void MoveDown() => Move(1);

	/// <summary>The audio picker's extension globs: every audio format the registry knows.</summary>
	public static IReadOnlyList<string> MusicPatterns { get; } = [.. FormatRegistry.Known.Where(f => f.Category == FormatCategory.Audio).SelectMany(f => f.Extensions).Distinct().Select(e => "*." + e)];

	/// <summary>Append the given audio files that are not in the sequence yet, loading their previews, and select the first one added; other files are ignored.</summary>
	public void AddMusic(IEnumerable<string> paths) {
		List<MergeSource> added = [];
		foreach (string path in paths) {
			FileFormat? format = FormatRegistry.Detect(path);
			if (format?.Category != FormatCategory.Audio || Files.Concat(added).Any(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)))
				continue;
			MergeSource song = new(path, RemoveFile, _loc);
			Files.Add(song);
			added.Add(song);
			_ = song.LoadPreviewAsync();
		}
		if (added.Count == 0)
			return;
		SelectedFile = added[0];
		// Under a fixed order the songs are sorted in; a hand-built order keeps them at the end.
		if (SortIndex is >= 0 and < CustomSortIndex)
			ApplySort((FileSortOrder)SortIndex);
		else
			Renumber();
		MoveUpCommand.NotifyCanExecuteChanged();
		MoveDownCommand.NotifyCanExecuteChanged();
	}

	/// <summary>The panel's commitment for a video merge: one flag, folded into the video options.</summary>
	public void ApplyTo(MediaOptions media) => media.LoopMusic = LoopMusic;

	/// <summary>Reorder the whole sequence by the given order, keeping the selection; the creation orders show each file's creation stamp.</summary>
	private void ApplySort(FileSortOrder order) {
		MergeSource? selected = SelectedFile;
		IReadOnlyList<MergeSource> sorted = FileSorter.Sort(Files, file => file.Stamp, order);
		for (int i = 0; i < sorted.Count; i++) {
			int index = Files.IndexOf(sorted[i]);
			if (index != i)
				Files.Move(index, i);
			sorted[i].ShowsCreated = order is FileSortOrder.CreatedAscending or FileSortOrder.CreatedDescending;
		}
		SelectedFile = selected;
		MoveUpCommand.NotifyCanExecuteChanged();
		MoveDownCommand.NotifyCanExecuteChanged();
		Renumber();
	}

	/// <inheritdoc />
	public void Dispose() {
		foreach (MergeSource file in Files)
			file.Dispose();
	}

	/// <summary>Move one file to a new position (a thumbnail drag's release; equal endpoints do nothing); the order becomes custom and the moved file is selected.</summary>
	internal void MoveFile(int from, int to) {
		if (from == to || from < 0 || to < 0 || from >= Files.Count || to >= Files.Count)
			return;
		Files.Move(from, to);
		Renumber();
		SortIndex = CustomSortIndex;
		SelectedFile = Files[to];
		MoveUpCommand.NotifyCanExecuteChanged();
		MoveDownCommand.NotifyCanExecuteChanged();
	}

	/// <summary>Select the file <paramref name="delta" /> steps from the selection, clamped at the ends; without a selection the first file is taken.</summary>
	internal void SelectNeighbour(int delta) {
		if (Files.Count == 0)
			return;
		int index = SelectedFile is null ? -1 : Files.IndexOf(SelectedFile);
		SelectedFile = Files[Math.Clamp(index < 0 ? 0 : index + delta, 0, Files.Count - 1)];
	}

	/// <summary>One step left: toward the start of the sequence, mirrored under a right-to-left culture.</summary>
	[RelayCommand]
	private void SelectLeft() => SelectNeighbour(CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? 1 : -1);

	/// <summary>One step right: toward the end of the sequence, mirrored under a right-to-left culture.</summary>
	[RelayCommand]
	private void SelectRight() => SelectNeighbour(CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? -1 : 1);

	/// <summary>Remove the selected file.</summary>
	[RelayCommand]
	private void DeleteSelected() => RemoveSelected();

	/// <summary>Drop the selected file, if any.</summary>
	internal void RemoveSelected() {
		if (SelectedFile is { } selected)
			RemoveFile(selected);
	}

	/// <summary>The music picker's title.</summary>
	public string MusicPickerTitle => _loc?["merge.music_pick"] ?? "Music";
	/// <summary>The name of the music picker's file filter.</summary>
	public string MusicFilesName => _loc?["format.category.Audio"] ?? "Audio";

	/// <summary>Drop one file (the thumbnail's remove gesture), wherever it sits; the selection lands on a neighbour when it was selected.</summary>
	internal void RemoveFile(MergeSource file) {
		int index = Files.IndexOf(file);
		if (index is < 0)
			return;
		bool removedSelected = SelectedFile == file;
		Files.RemoveAt(index);
		file.Dispose();
		if (removedSelected)
			SelectedFile = Files.Count == 0 ? null : Files[Math.Min(index, Files.Count - 1)];
		Renumber();
		MoveUpCommand.NotifyCanExecuteChanged();
		MoveDownCommand.NotifyCanExecuteChanged();
	}

	/// <summary>Per-thumbnail numbers, starting at 1.</summary>
	private void Renumber() {
		for (int i = 0; i < Files.Count; i++)
			Files[i].Position = i + 1;
	}

	private void Move(int direction) {
		if (SelectedFile is not { } file)
			return;
		int index = Files.IndexOf(file);
		int target = index + direction;
		if (index < 0 || target < 0 || target >= Files.Count)
			return;
		Files.Move(index, target);
		Renumber();
		SelectedFile = file;
		SortIndex = CustomSortIndex;
		MoveUpCommand.NotifyCanExecuteChanged();
		MoveDownCommand.NotifyCanExecuteChanged();
	}

	/// <summary>The Loop music toggle the video merge reads.</summary>
	[ObservableProperty]
	private bool _loopMusic;

	/// <summary>Sort selection: six fixed orders, <see cref="CustomSortIndex" /> once the sequence was reordered by hand.</summary>
	[ObservableProperty]
	private int _sortIndex;

	/// <summary>Which file the preview shows.</summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(MoveUpCommand), nameof(MoveDownCommand))]
	private MergeSource? _selectedFile;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TopToBottom))]
	private bool _sideBySide;
	[ObservableProperty]
	private int _gap;
	[ObservableProperty]
	private Avalonia.Media.Color _backgroundColor = Colors.White;
	[ObservableProperty]
	private string _backgroundHex = "#FFFFFF";
	[ObservableProperty]
	private bool _sameSize = true;

	partial void OnSortIndexChanged(int value) {
		if (value is >= 0 and < CustomSortIndex)
			ApplySort((FileSortOrder)value);
	}

	partial void OnBackgroundColorChanged(Avalonia.Media.Color value) {
		string hex = Hex(value);
		if (!string.Equals(BackgroundHex, hex, StringComparison.OrdinalIgnoreCase))
			BackgroundHex = hex;
	}
	partial void OnBackgroundHexChanged(string value) {
		if (Avalonia.Media.Color.TryParse(value.Trim(), out Avalonia.Media.Color colour)) {
			Avalonia.Media.Color wanted = Avalonia.Media.Color.FromRgb(colour.R, colour.G, colour.B);
			if (wanted != BackgroundColor)
				BackgroundColor = wanted;
		}
	}

	/// <summary>The (shared) thumbnail highlight: selection lives on the model, not on each item.</summary>
	partial void OnSelectedFileChanged(MergeSource? value) {
		foreach (MergeSource file in Files)
			file.IsSelected = ReferenceEquals(file, value);
	}
}
