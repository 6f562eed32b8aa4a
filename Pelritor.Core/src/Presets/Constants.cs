namespace Pelritor.Core.Presets;

/// <summary>The starting values of a preset's picture options.</summary>
public static class Constants
{
	public const int ImageDefaultQuality = 85;
	public const int ImageDefaultResizePercent = 50;
	public const int ImageDefaultEdge = 1920;

	/// <summary>No picture is scaled up until the user sets a shortest side.</summary>
	public static readonly int? ImageMinShortEdge = null;

	public const int ImageDefaultBackgroundTolerance = 10;
	public const string DefaultImageBackground = "#FFFFFF";

	/// <summary>The sizes an icon can hold; a new preset embeds them all.</summary>
	public static readonly int[] IcoSizeChoices = [16, 20, 24, 32, 40, 48, 64, 96, 128, 256];

	public const int HideStyleDefaultStrength = HideTool.DefaultStrength;
	public const double AnimationSpeedDefault = 1;
}
