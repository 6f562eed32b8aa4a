namespace Pelritor.Core.Conversion;

/// <summary>
/// A converter will not convert this file, for the reason the text key <see cref="ErrorKey"/>
/// names, with <see cref="Detail"/> shown under it.
/// </summary>
public sealed class ConversionRefusedException(string errorKey, string? detail = null)
	: Exception(detail is null ? errorKey : errorKey + ": " + detail)
{
	public string ErrorKey { get; } = errorKey;

	public string? Detail { get; } = detail;
}
