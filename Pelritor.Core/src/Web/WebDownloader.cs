namespace Pelritor.Core.Web;

/// <summary>Downloads what a browser drop points at, saying who is asking.</summary>
public sealed class WebDownloader(string userAgent)
{
	/// <summary>The name the downloads are asked for under.</summary>
	public string UserAgent { get; } = userAgent;

	/// <summary>Whether the address is one to download from: http or https, with a host.</summary>
	public static bool IsWebAddress(Uri uri) =>
		uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Host.Length > 0;
}
