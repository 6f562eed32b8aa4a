/*
 * The extensions a toolbar profile is for, as one group of checkboxes per kind of file. The
 * profile's own list is the state; each change is written back through the page's save action.
 */
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Profiles;

namespace Pelritor.App.ViewModels.Pages;

public sealed class MixedExtensionsViewModel
{
    private readonly ToolbarProfile _profile;
    private readonly Action _changed;

    public MixedExtensionsViewModel(ToolbarProfile profile, ILocalizer loc, Action changed)
    {
        _profile = profile;
        _changed = changed;
        Localizer = loc;
        Groups = FormatRegistry.Known.Where(f => f.UserVisible).GroupBy(f => f.Category).OrderBy(g => g.Key)
            .Select(g => new ExtensionGroupViewModel(this, FormatLabels.Category(loc, g.Key), g.SelectMany(f => f.Extensions)))
            .ToList();
    }

    public ILocalizer Localizer { get; }

    public IReadOnlyList<ExtensionGroupViewModel> Groups { get; }

    public bool IsChecked(string extension) => _profile.Matches(extension);

    /// <summary>Adds or takes out the extensions, then saves and lets every group re-read them.</summary>
    public void Set(IEnumerable<string> extensions, bool on)
    {
        foreach (var extension in extensions.ToList())
        {
            _profile.Extensions.RemoveAll(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
            if (on)
                _profile.Extensions.Add(extension.ToLowerInvariant());
        }
        _changed();
        foreach (var group in Groups)
            group.Sync();
    }
}
