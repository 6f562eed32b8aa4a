using Avalonia.Controls;

namespace Pelritor.App.Views;

public partial class BackgroundWindow : Window
{
}
