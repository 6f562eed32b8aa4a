namespace Pelritor.Core.Web;

/// <summary>
/// What a browser drop brought: the items, each with a placeholder path in a work folder of its
/// own. The placeholders stand for the files until the items are saved there.
/// </summary>
public sealed class WebDrop
{
	/// <summary>The folder browser drops are saved under.</summary>
	public static string DefaultWorkRoot { get; } = Path.Combine(Path.GetTempPath(), "Pelritor", "web");

	public WebDrop(IReadOnlyList<WebDropItem> items, string workRoot)
	{
		Items = items;
		WorkFolder = Path.Combine(workRoot, Guid.NewGuid().ToString("N")[..12]);
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		Placeholders = items.Select(item => Path.Combine(WorkFolder, Unique(item.Name, names))).ToList();
	}

	public IReadOnlyList<WebDropItem> Items { get; }

	// The folder this drop's files are saved in.
	private string WorkFolder { get; }

	/// <summary>The path each item is saved to, in item order.</summary>
	public IReadOnlyList<string> Placeholders { get; }

	/// <summary>Whether the path stands for a browser item not yet saved.</summary>
	public static bool IsPlaceholder(string path)
	{
		var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DefaultWorkRoot)) + Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal) && !File.Exists(path);
	}

	// Two items of one name get "name (2).ext".
	private static string Unique(string name, HashSet<string> taken)
	{
		var candidate = name;
		for (var n = 2; !taken.Add(candidate); n++)
			candidate = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
		return candidate;
	}
}

/// <summary>One thing a browser drop brought: bytes, a file, a stream to open, or an address to download.</summary>
public sealed class WebDropItem : IDisposable
{
	private readonly Func<CancellationToken, Task<Stream>>? _open;
	private readonly IDisposable? _dispose;

	private WebDropItem(string name, Uri? address = null, byte[]? bytes = null, string? mime = null, string? file = null,
		Func<CancellationToken, Task<Stream>>? open = null, IDisposable? dispose = null)
	{
		Name = name;
		Address = address;
		Bytes = bytes;
		Mime = mime;
		File = file;
		_open = open;
		_dispose = dispose;
	}

	/// <summary>The file name it is saved under.</summary>
	public string Name { get; }

	/// <summary>The web address it is downloaded from, for an item that is one.</summary>
	public Uri? Address { get; }

	// Its content: bytes (with the type the browser gave them), a file the browser saved, or a stream to open.
	private byte[]? Bytes { get; }

	private string? Mime { get; }

	private string? File { get; }

	public static WebDropItem FromAddress(string name, Uri address) => new(name, address: address);

	public static WebDropItem FromBytes(string name, byte[] bytes, string? mime = null) => new(name, bytes: bytes, mime: mime);

	/// <summary>Dragged SVG text, as the bytes <see cref="InlineSvg.Read"/> gave.</summary>
	public static WebDropItem FromInlineSvg(byte[] svg) => new("image.svg", bytes: svg, mime: "image/svg+xml");

	public static WebDropItem FromStream(string name, Func<CancellationToken, Task<Stream>> open, IDisposable? dispose = null) =>
		new(name, open: open, dispose: dispose);

	public static WebDropItem FromTemporaryFile(string path) => new(Path.GetFileName(path), file: path);

	/// <summary>Opens its content, for an item that is bytes, a file or a stream.</summary>
	public Task<Stream> OpenAsync(CancellationToken cancellationToken) =>
		Bytes is not null ? Task.FromResult<Stream>(new MemoryStream(Bytes, writable: false))
		: File is not null ? Task.FromResult<Stream>(System.IO.File.OpenRead(File))
		: _open is not null ? _open(cancellationToken)
		: throw new InvalidOperationException("A web address is downloaded, not opened.");

	public void Dispose() => _dispose?.Dispose();
}
