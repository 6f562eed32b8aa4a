using Avalonia.Controls;

namespace Pelritor.App.Views.Pages;

public partial class ThemePage : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.ScrollViewer EditorScroller;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.ListBox AccentSwatches;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.ColorPicker AccentPicker;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.Slider DonutOpacitySlider;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.TextBlock WindowSizeText;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Pelritor.App.Controls.DonutMenu PreviewDonut;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.ToggleSwitch PreviewToggle;

    public ThemePage()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        PreviewDonut.PlayOpenAnimation();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        Avalonia.Controls.INameScope? nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope(this);

        EditorScroller = (Avalonia.Controls.ScrollViewer?)nameScope?.Find("EditorScroller");
        AccentSwatches = (Avalonia.Controls.ListBox?)nameScope?.Find("AccentSwatches");
        AccentPicker = (Avalonia.Controls.ColorPicker?)nameScope?.Find("AccentPicker");
        DonutOpacitySlider = (Avalonia.Controls.Slider?)nameScope?.Find("DonutOpacitySlider");
        ZoomOutButton = (Avalonia.Controls.Button?)nameScope?.Find("ZoomOutButton");
        WindowSizeText = (Avalonia.Controls.TextBlock?)nameScope?.Find("WindowSizeText");
        ZoomInButton = (Avalonia.Controls.Button?)nameScope?.Find("ZoomInButton");
        ResetZoomButton = (Avalonia.Controls.Button?)nameScope?.Find("ResetZoomButton");
        PreviewDonut = (Pelritor.App.Controls.DonutMenu?)nameScope?.Find("PreviewDonut");
        PreviewPrimaryButton = (Avalonia.Controls.Button?)nameScope?.Find("PreviewPrimaryButton");
        PreviewSecondaryButton = (Avalonia.Controls.Button?)nameScope?.Find("PreviewSecondaryButton");
        PreviewToggle = (Avalonia.Controls.ToggleSwitch?)nameScope?.Find("PreviewToggle");
    }
}
