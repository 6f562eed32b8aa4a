using System.Globalization;
using System.Text;

namespace Pelritor.Setup;

/// <summary>
/// The setup's log file. Every line is appended with the file opened for sharing, because the
/// elevated child writes to the same file while the first process still holds its name.
/// </summary>
public sealed class SetupLog(string file)
{
    private readonly Lock _gate = new();

    public string File { get; } = file;

    /// <summary>A new log in the temporary folder, e.g. Pelritor-Setup-20260101-120000.log.</summary>
    public static string DefaultFile(string temp, string prefix) =>
        Path.Combine(temp, $"{prefix}-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.log");

    public void Info(string text) => Write("INFO", text);

    public void Warn(string text) => Write("WARN", text);

    public void Error(string text) => Write("ERROR", text);

    private void Write(string level, string text)
    {
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{Environment.ProcessId}] {level} {text}{Environment.NewLine}";
        using (_gate.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File))!);
                using var stream = new FileStream(File, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(Encoding.UTF8.GetBytes(line));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written never stops the setup.
            }
        }
    }
}
