/*
 * Turns periodic transfer samples into badge text. The caller invokes Update once per Interval
 * with the elapsed time and the current transfer; the received byte count feeds a TransferRate
 * that uses Window and Settle, and text is produced once the rate has been positive at least once.
 * Format and Amounts are static, so other code can build the same text without tracking a rate.
 */
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Engines.Infrastructure;
using System;

namespace Pelritor.App.ViewModels;

/// <summary>Live download-rate badge for one conversion: "2.3 MB / s · 1.1 / 3.0 MB",
/// larger transfers insert a "files k / n" segment.</summary>
internal sealed class DownloadBadge
{
    /// <summary>Rate window and settle time passed to the transfer rate.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    /// <summary>Badge poll cadence.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    private readonly TransferRate _rate = new(Window, Settle);
    /// <summary>
    /// Latches true after the first positive rate, so a later stall shows a zero rate instead of
    /// hiding the badge again.
    /// </summary>
    private bool _measured;

    /// <summary>One beat: the badge text to show, or null while no transfer exists or
    /// the rate has not been measured yet.</summary>
    public string? Update(TimeSpan elapsed, JobTransfer? transfer)
    {
        // A missing transfer neither feeds the rate nor resets the latch.
        if (transfer is not { } sample)
        {
            return null;
        }

        // The rate is fed from Received, while the amounts in the text come from Bytes and Total.
        _rate.Add(elapsed, sample.Received);
        _measured |= _rate.BytesPerSecond > 0;
        return _measured ? Format(_loc, _rate.BytesPerSecond, sample) : null;
    }

    private readonly ILocalizer _loc;

    public DownloadBadge(ILocalizer loc) => _loc = loc;

    /// <summary>The badge text: the rate plus the transferred bytes against the total,
    /// with the file position added when the transfer has more than one file.</summary>
    public static string Format(ILocalizer loc, double bytesPerSecond, JobTransfer transfer)
    {
        string badge = loc.Format("download.badge",
            EnginePackageState.FormatAmount(bytesPerSecond),
            Amounts(transfer.Bytes, transfer.Total));
        // Transfers with zero or one file show the plain badge. The file position is Saved + 1,
        // capped at Count, so when Saved equals Count (3 of 3) the badge shows 3 and not 4.
        return transfer.Count <= 1
            ? badge
            : loc.Format("download.badge_files", badge, Math.Min(transfer.Saved + 1, transfer.Count), transfer.Count);
    }

    /// <summary>"1.5 / 2.0 MB" when both amounts share the unit, "900 KB / 2.0 MB"
    /// otherwise, and the amount alone when there is no total.</summary>
    internal static string Amounts(long done, long? total)
    {
        string doneText = EnginePackageState.FormatAmount(done);
        if (total is not { } sum)
        {
            return doneText;
        }

        string sumText = EnginePackageState.FormatAmount(sum);
        (string doneNumber, string doneUnit) = Split(doneText);
        (string _, string sumUnit) = Split(sumText);
        // Units are compared as plain text after the last space. When they match, the unit is
        // dropped from the done amount, so "1.5 MB" and "2.0 MB" become "1.5 / 2.0 MB".
        return doneUnit == sumUnit ? $"{doneNumber} / {sumText}" : $"{doneText} / {sumText}";
    }

    private static (string Number, string Unit) Split(string amount)
    {
        int space = amount.LastIndexOf(' ');
        // Text without a space counts as all number and no unit, so two unitless amounts compare
        // equal and join as "done / sum".
        return space < 0 ? (amount, "") : (amount[..space], amount[(space + 1)..]);
    }
}
