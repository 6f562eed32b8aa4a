/*
 * Defines an immutable record pairing a name, note and URL with an Avalonia icon geometry and
 * brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Pelritor.App.Views
{
    public sealed record SponsorWay(string Name, string Note, string Url, Geometry Icon, IBrush Color);
}
