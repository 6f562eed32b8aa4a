/*
 * Parses slash-prefixed, case-insensitive command-line switches into an immutable options record,
 * and quotes arguments back into a command string. Parse walks the arguments once and replaces the
 * record with a `with` copy for each recognised switch, so a later switch overrides an earlier one
 * unless a case says otherwise. Switches that are recognised but not acted on go to Ignored, and
 * everything else goes to Unknown. Nothing throws. Quote and Join go the other way, producing text
 * that the usual Windows argument-splitting rules read back as the same arguments.
 */
using Pelritor.Setup.Payload;

namespace Pelritor.Setup;

public enum SetupUi { Full, Silent, VerySilent }

public sealed record SetupOptions
{
    public SetupUi Ui { get; init; }

    /// <summary>
    /// True for both Silent and VerySilent.
    /// </summary>
    public bool IsSilent => Ui != SetupUi.Full;

    public bool SuppressMessageBoxes { get; init; }

    public bool CanShowMessages => !SuppressMessageBoxes;

    public string? Directory { get; init; }

    public string? Language { get; init; }

    /// <summary>Task names to perform as given, e.g. <c>desktopicon,quicklaunchicon</c>.</summary>
    public string? Tasks { get; init; }

    /// <summary>Task names added to the preselected defaults, e.g. <c>desktopicon</c>.</summary>
    public string? MergeTasks { get; init; }

    public bool NoIcons { get; init; }

    public InstallScope? Scope { get; init; }

    public bool Portable { get; init; }

    public string? LogFile { get; init; }

    /// <summary>On by default.</summary>
    public bool ForceCloseApplications { get; init; } = true;

    public bool NoLaunch { get; init; }

    public bool Uninstall { get; init; }

    public string? Sandbox { get; init; }

    public string? LaunchFile { get; init; }

    /// <summary>The process ids of running applications to close before anything else.</summary>
    public IReadOnlyList<int> FirstPhase { get; init; } = [];

    /// <summary>
    /// Recognised switches that change nothing, kept exactly as given.
    /// </summary>
    public IReadOnlyList<string> Ignored { get; init; } = [];

    /// <summary>
    /// Arguments that don't start with '/', a lone '/', unrecognised names, and guarded switches
    /// whose value was rejected, kept exactly as given.
    /// </summary>
    public IReadOnlyList<string> Unknown { get; init; } = [];

    public static SetupOptions Parse(IReadOnlyList<string> args)
    {
        var options = new SetupOptions();
        var ignored = new List<string>();
        var unknown = new List<string>();
        foreach (var arg in args)
        {
            if (arg.Length < 2 || arg[0] != '/') { unknown.Add(arg); continue; }
            var equals = arg.IndexOf('=');
            // The name runs up to the first '=', so /Dir=C:\App gives DIR with value C:\App;
            // without '=' the value is null.
            var name = (equals < 0 ? arg[1..] : arg[1..equals]).ToUpperInvariant();
            var value = equals < 0 ? null : Unquote(arg[(equals + 1)..]);
            switch (name)
            {
                // SILENT never lowers VERYSILENT, so /VERYSILENT /SILENT and /SILENT /VERYSILENT
                // both end as VerySilent.
                case "SILENT": if (options.Ui == SetupUi.Full) options = options with { Ui = SetupUi.Silent }; break;
                case "VERYSILENT": options = options with { Ui = SetupUi.VerySilent }; break;
                case "SUPPRESSMSGBOXES": options = options with { SuppressMessageBoxes = true }; break;
                // When a `when` guard fails, no other case matches the name, so a blank /DIR= or
                // /LANG falls to default and lands in Unknown.
                case "DIR" when !string.IsNullOrWhiteSpace(value): options = options with { Directory = value }; break;
                case "LANG" when !string.IsNullOrWhiteSpace(value): options = options with { Language = value }; break;
                // An empty value is accepted here, so /TASKS= sets an empty list, but /TASKS with
                // no '=' goes to Unknown.
                case "TASKS" when value is not null: options = options with { Tasks = value }; break;
                case "MERGETASKS" when value is not null: options = options with { MergeTasks = value }; break;
                case "NOICONS": options = options with { NoIcons = true }; break;
                case "ALLUSERS": options = options with { Scope = InstallScope.Machine }; break;
                case "CURRENTUSER": options = options with { Scope = InstallScope.User }; break;
                // /PORTABLE and /PORTABLE=1 turn it on; any other value, such as /PORTABLE=0,
                // turns it off.
                case "PORTABLE": options = options with { Portable = value is null or "1" }; break;
                // A bare or blank /LOG is accepted but keeps any earlier log path instead of
                // clearing it.
                case "LOG": options = options with { LogFile = string.IsNullOrWhiteSpace(value) ? options.LogFile : value }; break;
                case "NOCLOSEAPPLICATIONS": options = options with { ForceCloseApplications = false }; break;
                case "CLOSEAPPLICATIONS" or "FORCECLOSEAPPLICATIONS": options = options with { ForceCloseApplications = true }; break;
                case "NOLAUNCH": options = options with { NoLaunch = true }; break;
                case "UNINSTALL": options = options with { Uninstall = true }; break;
                case "SANDBOX" when !string.IsNullOrWhiteSpace(value): options = options with { Sandbox = value }; break;
                // One bad entry rejects the whole list, and the switch then goes to Unknown.
                case "FIRSTPHASE" when ProcessIds(value) is { } ids: options = options with { FirstPhase = ids }; break;
                case "LAUNCHFILE" when !string.IsNullOrWhiteSpace(value): options = options with { LaunchFile = value }; break;
                case "COMPONENTS" or "SP-" or "TYPE" or "HELP" or "GROUP" or "NOGROUP" or "LOADINF" or "SAVEINF" or "NOCANCEL"
                    or "PASSWORD" or "RESTARTAPPLICATIONS" or "NORESTART" or "RESTARTEXITCODE" or "NOFORCECLOSEAPPLICATIONS"
                    or "LOGCLOSEAPPLICATIONS" or "NORESTARTAPPLICATIONS" or "?": ignored.Add(arg); break;
                default: unknown.Add(arg); break;
            }
        }
        return options with { Ignored = ignored, Unknown = unknown };
    }

    /// <summary>
    /// Returns null unless every comma-separated part is plain digits. NumberStyles.None forbids
    /// signs, spaces and separators, so "12,34" gives [12, 34], while "12, 34", "12,,34", an empty
    /// or missing value, or an overflowing number gives null.
    /// </summary>
    private static List<int>? ProcessIds(string? value)
    {
        var ids = new List<int>();
        foreach (var part in (value ?? "").Split(','))
        {
            if (!int.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id)) return null;
            ids.Add(id);
        }
        return ids;
    }

    private static string Unquote(string value)
    {
        // Trims the value, then strips one pair of enclosing double quotes, so ' "C:\My App" '
        // gives C:\My App; a lone '"' is kept.
        var trimmed = value.Trim();
        return trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"' ? trimmed[1..^1] : trimmed;
    }

    /// <summary>Puts a command string back together with each argument quoted again.</summary>
    public static string Join(IEnumerable<string> args) => string.Join(' ', args.Select(Quote));

    public static string Quote(string arg)
    {
        // A non-empty argument with no whitespace or quotes is returned as is; an empty one
        // becomes "" so it still counts as an argument.
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return arg;
        var quoted = new System.Text.StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            // Backslashes are only counted here, because how many to write depends on the next
            // character.
            if (c == '\\') { backslashes++; continue; }
            // Before a quote, each pending backslash is doubled and one more escapes the quote, so
            // a single backslash followed by a quote becomes three backslashes and the quote.
            // Before any other character, the backslashes stay literal.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            quoted.Append(c);
        }
        // Trailing backslashes are doubled so they don't escape the closing quote, so C:\My Dir\
        // becomes "C:\My Dir\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
