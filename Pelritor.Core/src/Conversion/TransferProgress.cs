namespace Pelritor.Core.Conversion;

/// <summary>Live byte-level state of the job's current item.</summary>
public readonly record struct TransferProgress(long Bytes, long? Total)
{
    /// <summary>0..1 when the total is known, else null (indeterminate bar).</summary>
    public double? Fraction => Total is > 0 ? Math.Clamp(Bytes / (double)Total.Value, 0, 1) : null;
}

/// <summary>
/// Batch-level byte progress for a conversion run: bytes done against an optional total,
/// plus the saved and total item counts and the bytes received.
/// </summary>
public readonly record struct JobTransfer(long Bytes, long? Total, int Saved, int Count, long Received);
