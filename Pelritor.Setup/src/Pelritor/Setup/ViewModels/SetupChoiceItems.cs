using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Setup.Payload;

namespace Pelritor.Setup.ViewModels;

/// <summary>Interface-language choice (code, native name).</summary>
public sealed record LanguageItem(string Code, string Name)
{
    /// <summary>
    /// Returns only the native name, so any list or picker that renders items as text shows the
    /// language name rather than the record's default member dump.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>An optional engine shown as a checkbox (preselected when suggested, never forced).</summary>
public sealed partial class EngineItem(EngineOffer offer, bool installed) : ObservableObject
{
    public EngineOffer Offer { get; } = offer;
    public string Id => Offer.Id;
    public bool Installed { get; } = installed;
    public bool CanSelect => !Installed;
    /// <summary>
    /// Starts unchecked for already-installed engines even when suggested, so preselection never
    /// offers a reinstall; CanSelect keeps the user from checking it either.
    /// </summary>
    [ObservableProperty] private bool _selected = !installed && offer.Suggested;
    /// <summary>
    /// Defaults to the offer's Id until a display name is set.
    /// </summary>
    [ObservableProperty] private string _name = offer.Id;
    [ObservableProperty] private string _detail = "";
}
