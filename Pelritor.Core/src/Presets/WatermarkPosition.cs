/*
 * Nine anchors of a three-by-three grid, listed row by row.
 */
namespace Pelritor.Core.Presets;

public enum WatermarkPosition { TopLeft, TopCenter, TopRight, MiddleLeft, Center, MiddleRight, BottomLeft, BottomCenter, BottomRight }
