/*
 * Loads the home page's markup on construction and keeps one shared template that builds stack
 * panels spaced 8 apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Pelritor.App.Views.Pages;

public partial class HomePage : UserControl
{
  private static readonly FuncTemplate<Panel?> StackItemsPanel = new(() => new StackPanel { Spacing = 8 });

  public HomePage()
  {
    // Creates the controls declared in the paired markup, so they exist only after this call.
    AvaloniaXamlLoader.Load(this);
  }
}
