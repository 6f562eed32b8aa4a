/*
 * Templates for the failure list inside a history card. Items are stacked 4 units apart, and each
 * shows its Name in semibold with its Reason beneath in danger styling. Both wrap and can be
 * selected so the text can be copied.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

public partial class HomePage : UserControl
{
    private static ITemplate<Panel?> CreateItemsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Spacing = 4
        });
    }

    private static IDataTemplate CreateItemTemplate()
    {
        // The template is typed as object, so it accepts any item; Name and Reason are resolved by
        // binding path against whatever item it is given.
        return new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Children =
            {
                new SelectableTextBlock
                {
                    Classes = { "caption" },
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    TextWrapping = TextWrapping.Wrap
                },
                new SelectableTextBlock
                {
                    Classes = { "caption", "danger" },
                    [!TextBlock.TextProperty] = new Binding("Reason"),
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });
    }
}
