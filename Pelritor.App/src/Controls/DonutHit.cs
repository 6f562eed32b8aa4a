using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace Pelritor.App.Controls;

/// <summary>What a point hits on the donut: the kind, plus the slice index and sub-part where there is one.</summary>
public readonly record struct DonutHit(DonutHitKind Kind, int Index = -1, int Sub = -1);

/// <summary>The parts of the donut a point can be on.</summary>
public enum DonutHitKind { None, Center, Slice }
