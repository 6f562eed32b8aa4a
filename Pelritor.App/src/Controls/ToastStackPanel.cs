/*
 * Stacks toasts top to bottom and decides how many fit. Measuring counts a leading run of children
 * within AvailableHeight, reserving FooterHeight when the whole stack would overflow. Arranging
 * places that run and collapses the rest. VisibleCount is written by measure and read by arrange
 * and PendingCount, so arrange relies on a prior measure pass.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System.Linq;

namespace Pelritor.App.Controls;

/// <summary>
/// Keeps transient toasts in a bounded viewport.
/// Only the visible toast subset is active for input.
/// </summary>
public sealed class ToastStackPanel : Panel
{
    internal const double Gap = 8;
    internal const double FooterHeight = 36;

    /// <summary>
    /// Infinite by default, so every child fits until a finite height is set.
    /// </summary>
    private double _availableHeight = double.PositiveInfinity;

    internal double AvailableHeight
    {
        get => _availableHeight;
        set
        {
            if(_availableHeight != value)
            {
                _availableHeight = value;
                InvalidateMeasure();
            }
        }
    }

    internal int VisibleCount { get; private set; }

    internal int PendingCount => Children.Count - VisibleCount;

    public ToastStackPanel()
    {
        ClipToBounds = true;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach(Control child in Children)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));

        var totalHeight = Children.Sum(c => c.DesiredSize.Height) +
            Math.Max(0, Children.Count - 1) * Gap;
        // Example: AvailableHeight 200 and four 60-high toasts total 264, so the limit drops to
        // 164 and two fit (128).
        var limit = totalHeight <= AvailableHeight
            ? AvailableHeight
            : Math.Max(0, AvailableHeight - FooterHeight);

        var height = 0.0;
        VisibleCount = 0;

        foreach(Control child in Children)
        {
            var next = height + (VisibleCount == 0 ? 0 : Gap) + child.DesiredSize.Height;
            // The first child is always counted even if taller than the limit, so a non-empty
            // stack shows at least one toast.
            if(VisibleCount > 0 && next > limit)
                break;

            height = next;
            VisibleCount++;
        }

        return new Size(Children.Count == 0 ? 0 : Children.Max(c => c.DesiredSize.Width),
            height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var y = 0.0;

        for(var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            var visible = i < VisibleCount;

            child.IsEnabled = visible;
            child.IsHitTestVisible = visible;

            if(visible)
            {
                child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height + Gap;
            }
            else
            {
                // Hidden toasts get zero-height rects at the bottom edge, and clipping keeps them
                // out of view.
                child.Arrange(new Rect(0, finalSize.Height, finalSize.Width, 0));
            }
        }

        return finalSize;
    }
}
