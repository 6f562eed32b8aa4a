using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pelritor.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Pelritor.App.Views;

public partial class HideWindow : Window
{
}
