namespace Pelritor.Engines.Data;

/// <summary>
/// One contact, as surveyed by <see cref="VCard"/>.
/// </summary>
internal sealed class Contact
{
    public string FullName { get; set; } = "";
    public string GivenName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string Organization { get; set; } = "";
    public string Title { get; set; } = "";

    public List<(string Value, string? Kind)> Emails { get; } = [];
    public List<(string Value, string? Kind)> Phones { get; } = [];
    public List<(string Value, string? Kind)> Addresses { get; } = [];

    public string Birthday { get; set; } = "";
    public List<string> Notes { get; } = [];

    /// A card with none of the properties anything is named by.
    public bool IsEmpty => FullName is "" && GivenName is "" && FamilyName is ""
        && Organization is "" && Emails.Count is 0 && Phones.Count is 0;
}
