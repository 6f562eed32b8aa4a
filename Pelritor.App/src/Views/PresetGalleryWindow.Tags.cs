/*
 * Static templates that flow tags in a wrapping panel and draw each tag as a "tag"-styled border
 * around its text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace Pelritor.App.Views;

public partial class PresetGalleryWindow : Window {
    private static readonly ITemplate<Panel?> TagPanelTemplate = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// The path-less Binding targets the item itself, so any tag object is shown as its text.
    /// </summary>
    private static readonly IDataTemplate TagTemplate = new FuncDataTemplate<object>((_, _) => new Border {
        Classes = { "tag" },
        Child = new TextBlock {
            [!TextBlock.TextProperty] = new Binding(),
        },
    });
}
