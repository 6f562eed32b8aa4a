namespace Pelritor.Core.Formats;

/// <summary>
/// A file format the app knows by name. <see cref="Id"/> must match a
/// worker-side constant exactly, since that is what crosses the process
/// boundary; the app does not validate it. <see cref="Extensions"/> are
/// all lower-case, without the leading dot, with the "primary" one
/// first; it is what the format is saved as when converted <i>into</i>.
///
/// <para>
/// <see cref="Writable" /> is <c>false</c> for a format that can be read
/// but not written.
/// </para>
/// </summary>
public sealed record FileFormat(
    string Id,
    string DisplayName,
    FormatCategory Category,
    IReadOnlyList<string> Extensions,
    bool Writable = true)
{
    /// <summary>The extension output takes when something is converted into this format without the user choosing one.</summary>
    public string PrimaryExtension => Extensions[0];

    /// <summary>Whether this build offers the format to the user; one it does not is taken out of presets and toolbars.</summary>
    public bool UserVisible { get; init; } = true;
}
