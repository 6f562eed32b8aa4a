namespace Pelritor.Core.Conversion;

/// <summary>Whether a converter can run here, with what it says about itself.</summary>
public sealed record EngineStatus(bool IsAvailable, string? Detail, string? Version, string? ReasonKey)
{
	/// <summary>The converter can run; <paramref name="detail"/> says what it is, <paramref name="version"/> which one.</summary>
	public static EngineStatus Available(string? detail, string? version) => new(true, detail, version, null);

	/// <summary>The converter cannot run, for the reason the text key <paramref name="reasonKey"/> names.</summary>
	public static EngineStatus Unavailable(string reasonKey, string? detail = null) => new(false, detail, null, reasonKey);
}
