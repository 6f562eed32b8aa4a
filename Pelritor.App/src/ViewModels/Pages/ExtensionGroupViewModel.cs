/*
 * Models one category of extensions and a checkbox for each extension, both mirroring a shared
 * MixedExtensionsViewModel that holds the real filter state. A group builds its toggles from the
 * owner's current state. It derives its tri-state and its "checked / total" text by counting
 * checked toggles, and passes bulk changes to the owner. After the owner commits a change, Sync
 * must run so that the toggles re-read the owner and the group raises State and Count again.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Formats;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>Um grupo de extensões que expande (accordion) para os seus seletores.</summary>
public sealed partial class ExtensionGroupViewModel : ObservableObject
{
    readonly MixedExtensionsViewModel _owner;

    internal ExtensionGroupViewModel(MixedExtensionsViewModel owner, string name, IEnumerable<string> extensions)
    {
        _owner = owner;
        Name = name;
        // Duplicates that differ only in case collapse to the first one seen, so "JPG" and "jpg"
        // give one toggle.
        Extensions = [.. extensions.Distinct(System.StringComparer.OrdinalIgnoreCase)
                                   .Select(e => new ExtensionToggleViewModel(owner, e, owner.IsChecked(e)))];
    }

    public string Name { get; }

    /// <summary>Extensões do grupo, sem repetição.</summary>
    public IReadOnlyList<ExtensionToggleViewModel> Extensions { get; }

    [ObservableProperty] bool _isExpanded;

    /// <summary>Quais das extensões do grupo estão marcadas: tudo (<c>true</c>), nada (<c>false</c>) ou só parte (<c>null</c>, o estado
    /// intermediário do item que agrupa).</summary>
    public bool? State
    {
        get
        {
            int n = CheckedCount;
            // With 3 extensions, 0 checked gives false, 3 gives true, and 1 or 2 gives null. An
            // empty group gives false, because 0 is tested first.
            return n == 0 ? false : n == Extensions.Count ? true : null;
        }
    }
    public string Count =>$"{CheckedCount} / {Extensions.Count}";

    /// <summary>Marca/desmarca todas as extensões do grupo num único toque. Com o grupo parcial, marca todas.</summary>
    [RelayCommand]
    void ToggleAll() => _owner.Set(Extensions.Select(e => e.Extension), State != true);

    /// <summary>Recalcula o estado visível após um comit externo.</summary>
    internal void Sync()
    {
        foreach (var e in Extensions) e.Sync();
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Count));
    }

    int CheckedCount => Extensions.Count(e => e.IsChecked);
}

/// <summary>Uma extensão específica do filtro da Unidade Virtual.</summary>
public sealed class ExtensionToggleViewModel : ObservableObject
{
    readonly MixedExtensionsViewModel _owner;
    bool _isChecked;

    internal ExtensionToggleViewModel(MixedExtensionsViewModel owner, string extension, bool isChecked)
    {
        _owner = owner;
        _isChecked = isChecked;
        Extension = extension;

        var format = FormatRegistry.FindByExtension(extension);
        ToolTip = format is null ? owner.Localizer["toolbar.ext_unknown_tip"] : FormatLabels.NameAndCategory(owner.Localizer, format);
    }

    /// <summary>Extensão sem o ponto.</summary>
    public string Extension { get; }

    /// <summary> Extensão com ponto para exibição. </summary>
    public string Text =>"."+Extension;

    public string ToolTip { get; }
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Equal values return early, so there is no notification and no Set call.
            if (_isChecked == value) return;

            _isChecked = value;
            OnPropertyChanged();
            // Only IsChecked is raised here, so the group's State and Count change only when Sync
            // runs.
            _owner.Set(new[] { Extension }, value);
        }
    }

    /// <summary>Re-espelha o estado atual do filtro (ver ExtensionGroupViewModel.Sync).</summary>
    internal void Sync()
    {
        bool c = _owner.IsChecked(Extension);
        // Unlike the setter, this writes the field directly, so re-reading never calls Set back on
        // the owner.
        if (_isChecked == c) return;

        _isChecked = c;
        OnPropertyChanged(nameof(IsChecked));
    }
}
