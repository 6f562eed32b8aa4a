using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Platform;
using Pelritor.Core.Presets;
using DiscUtils.Iso9660;
using DiscUtils.Udf;

namespace Pelritor.Engines.Archives;

internal sealed class NonClosingStream(Stream inner) : Stream
{
	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => true;
	public override long Length => inner.Length;
	public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
	public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
#if NET5_0_OR_GREATER
	public override void Write(ReadOnlySpan<byte> buffer) => inner.Write(buffer);
#endif
	public override void Flush() => inner.Flush();
	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>Folder-to-ISO converter using LTRData DiscUtils.</summary>
public sealed class FolderIsoConverter : IConverter
{
	public string Id => "iso";
	public string DisplayName => "ISO images";
	public int MaxParallelism => 2;

	public EngineStatus GetStatus() => EngineStatus.Available(null, "LTRData.DiscUtils 1.0.90");
	public IReadOnlyList<ConversionEdge> Edges { get; } = [new("folder", "iso", 10)];

	// ISO 9660 directory records store the year as a single byte counted from 1900.
	private static readonly DateTime MinimumTimestamp = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	private static readonly DateTime MaximumTimestamp = new(2155, 12, 31, 23, 59, 59, DateTimeKind.Utc);

	public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
		CancellationToken ct) => Task.Run(() =>
	{
		ct.ThrowIfCancellationRequested();
		progress?.Report(0);

		var root = new DirectoryInfo(Path.GetFullPath(Path.TrimEndingDirectorySeparator(step.InputPath)));
		if (!root.Exists) throw new DirectoryNotFoundException(root.FullName);
		if (root.Parent is null) throw new ConversionRefusedException("error.iso_root", root.FullName);
		if (root.Attributes.HasFlag(FileAttributes.ReparsePoint))
			throw new ConversionRefusedException("error.iso_link", root.FullName);

		var output = step.Output.Allocate("iso");
		if (output is null) return Array.Empty<string>();
		output = Path.GetFullPath(output);

		var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "PELRITOR" };
		var udf = step.Preset.Archive.IsoFileSystem == IsoFileSystem.Udf
			? new UdfBuilder { VolumeIdentifier = "PELRITOR" } : null;
		if (!Enum.IsDefined(step.Preset.Archive.IsoFileSystem))
			throw new ArgumentException("Unknown ISO filesystem.");
		var sources = new List<(string Path, long Length, DateTime Timestamp)>();
		string? mark = null;
		Add(root, "");

		ct.ThrowIfCancellationRequested();
		string temporary = Path.Combine(Path.GetDirectoryName(output)!, ".pelritor-iso-" + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			using (var stream = udf is null ? builder.Build() : udf.Build())
			using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				var buffer = new byte[64 * 1024];
				long total = stream.Length, written = 0, last = 0;
				while (true)
				{
					ct.ThrowIfCancellationRequested();
					int read;
					try { read = stream.Read(buffer, 0, buffer.Length); }
					catch (IOException) when (udf is not null)
					{
						ct.ThrowIfCancellationRequested();
						throw new ConversionRefusedException("error.iso_changed", null);
					}
					if (read is 0) break;
					file.Write(buffer, 0, read);
					written += read;
					long now = System.Diagnostics.Stopwatch.GetTimestamp();
					if (written != total && System.Diagnostics.Stopwatch.GetElapsedTime(last, now).TotalMilliseconds < 100)
						continue;
					last = now;
					progress?.Report(Math.Min(0.99, (double)written / total));
				}
				if (written != total) throw new ConversionRefusedException("error.iso_changed", null);
			}

			// Refuse the whole image if any entry changed after the initial traversal.
			ct.ThrowIfCancellationRequested();
			foreach (var item in sources)
			{
				var info = new FileInfo(item.Path);
				if (!info.Exists || info.Length != item.Length || info.LastWriteTimeUtc != item.Timestamp)
					throw new ConversionRefusedException("error.iso_changed", null);
			}

			if (mark is not null) MarkOfTheWeb.TryWrite(temporary, mark);
			File.Move(temporary, output, overwrite: true);
			progress?.Report(1);
			return (IReadOnlyList<string>)[output];
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }

		void Add(DirectoryInfo directory, string prefix)
		{
			foreach (var item in directory.EnumerateFileSystemInfos())
			{
				ct.ThrowIfCancellationRequested();
				if (FileSystemPaths.Comparer.Equals(item.FullName, output)) continue;
				if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
					throw new ConversionRefusedException("error.iso_link", item.Name);

				string path = prefix + item.Name;
				if (udf is not null) ValidateUdfName(item.Name, path);
				if (udf is null && (item.Name.Length > 62 ||
					item.Name.Any(c => char.IsControl(c) || char.IsSurrogate(c) || c is '*' or ':' or ';' or '?' or '\\') ||
					path.Length > 240))
					throw new ConversionRefusedException("error.iso_name", path);

				BuildDirectoryMember? added = null;
				if (item is DirectoryInfo child)
				{
					if (udf is null) added = builder.AddDirectory(path);
					else udf.AddDirectory(path);
					Add(child, path + '\\');
				}
				else
				{
					sources.Add((item.FullName, ((FileInfo)item).Length, item.LastWriteTimeUtc));
					if (udf is null && ((FileInfo)item).Length > uint.MaxValue)
						throw new ConversionRefusedException("error.iso_file_size", path);
					if (udf is null) added = builder.AddFile(path, item.FullName);
					else udf.AddFile(path, item.FullName);
					mark ??= MarkOfTheWeb.Read(item.FullName);
				}

				if (added is not null)
					added.CreationTime = new DateTime(Math.Clamp(item.LastWriteTimeUtc.Ticks,
						MinimumTimestamp.Ticks, MaximumTimestamp.Ticks), DateTimeKind.Utc);
			}
		}
	}, ct);

	internal static void ValidateUdfName(string component, string relativePath)
	{
		if (component.Length is 0 || component is "." or ".." ||
			component.IndexOfAny(['/', '\\', '\0']) >= 0)
			throw new ConversionRefusedException("error.iso_udf_name", relativePath);
		bool nonByte = component.Any(static c => c > byte.MaxValue);
		try { if ((nonByte ? new UnicodeEncoding(true, false, true).GetByteCount(component) : component.Length) <= 254) return; }
		catch (EncoderFallbackException) { }
		throw new ConversionRefusedException("error.iso_udf_name", relativePath);
	}
}
