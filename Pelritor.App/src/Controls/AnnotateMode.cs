namespace Pelritor.App.Controls;

/// <summary>What a press on the annotation canvas does: pick a mark, or draw one of each kind.</summary>
public enum AnnotateMode { Select, Pen, Arrow, Box, Highlight, Text, Number }
