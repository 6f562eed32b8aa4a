/*
 * Defines a shared template that stacks child items vertically, 12 units apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Pelritor.App.Views.Pages
{
    public partial class TriggersPage : UserControl
    {
        /// <summary>
        /// Static, so every page shares this template; each build call returns a new StackPanel.
        /// </summary>
        private static readonly FuncTemplate<Panel?> TriggerListPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 12 });
    }
}
