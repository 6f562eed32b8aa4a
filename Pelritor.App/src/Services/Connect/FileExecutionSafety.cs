/*
 * What a file that came from a phone may do here: only pictures, sound, video, PDF and plain text
 * keep their extension and open with a double click; anything else is stored as .bin and only
 * shown in the file manager. Received files get the Mark of the Web on Windows.
 */
using Microsoft.Extensions.Logging;
using Pelritor.Core.Platform;

namespace Pelritor.App.Services.Connect;

public static class FileExecutionSafety
{
    private static readonly Dictionary<string, string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image", [".jpg"] = "image", [".jpeg"] = "image", [".gif"] = "image", [".webp"] = "image",
        [".bmp"] = "image", [".heic"] = "image", [".avif"] = "image",
        [".mp3"] = "audio", [".wav"] = "audio", [".m4a"] = "audio", [".ogg"] = "audio", [".flac"] = "audio",
        [".mp4"] = "video", [".mov"] = "video", [".webm"] = "video", [".mkv"] = "video",
        [".pdf"] = "pdf",
        [".txt"] = "text", [".md"] = "text",
    };

    public static bool IsSafeToOpenDirectly(string fileName) => Kinds.ContainsKey(Path.GetExtension(fileName));

    /// <summary>The kind of icon the phone's page shows for a file; "file" for all others.</summary>
    public static string GetSafeIconKind(string fileName) =>
        Kinds.TryGetValue(Path.GetExtension(fileName), out var kind) ? kind : "file";

    public static void MarkReceivedFile(string path, ILogger log) =>
        MarkOfTheWeb.TryWrite(path, MarkOfTheWeb.Internet(), log);
}
