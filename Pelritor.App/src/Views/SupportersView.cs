using Avalonia.Controls;

namespace Pelritor.App.Views;

/// <summary>The supporters thanked under the ways to give. The repository ships no list of
/// supporters, so it shows none.</summary>
public sealed class SupportersView : ItemsControl;
