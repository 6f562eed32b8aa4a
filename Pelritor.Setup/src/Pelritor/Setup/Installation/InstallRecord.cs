using System.Text.Json;

namespace Pelritor.Setup.Installation;

/// <summary>
/// uninstall.json in the install folder: the version, the scope and every file this setup put
/// there, so that an uninstall or an update removes exactly those.
/// </summary>
public sealed record InstallRecord(string Version, InstallScope Scope, IReadOnlyList<string> Files)
{
    public static string PathIn(string folder) => Path.Combine(folder, "uninstall.json");

    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        version = Version,
        scope = Scope == InstallScope.Machine ? "machine" : "user",
        files = Files,
    }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The record in <paramref name="folder"/>; null when there is none or it can't be read.</summary>
    public static InstallRecord? Read(string folder)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(PathIn(folder)));
            var root = document.RootElement;
            var files = root.GetProperty("files").EnumerateArray().Select(f => f.GetString()!).ToList();
            return new InstallRecord(root.GetProperty("version").GetString()!,
                root.GetProperty("scope").GetString() == "machine" ? InstallScope.Machine : InstallScope.User, files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
