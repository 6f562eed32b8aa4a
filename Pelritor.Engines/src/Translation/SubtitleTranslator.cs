/*
 * Reads a subtitle file, translates its cue texts in batches and writes the result in the target
 * format, changing only each cue's text. Each batch goes through KeyedTranslation, and each result
 * is normalised with SubtitleMarkup. A cue keeps its original text when it gets no result or
 * nothing visible is left. Progress moves from 0.05 after reading to 0.9 across the batches, then
 * 0.95 and 1.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Subtitles;

namespace Pelritor.Engines.Translation;

/// <summary>
/// Translates subtitle captions in place, preserving every cue's timing.
/// </summary>
static class SubtitleTranslator
{
    // Captions are short and numerous; several are sent per request.
    const int CuesPerBatch = 30;

    public static async Task<IReadOnlyList<string>> TranslateAsync(
        ConversionStep step, ITranslationService service, string toLang, string? fromLang,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        string format = step.From;
        byte[] source = await File.ReadAllBytesAsync(step.InputPath, cancellationToken);
        SubtitleDocument document = SubtitleReader.Read(format, source);
        progress?.Report(0.05);

        List<SubtitleCue> cues = document.Cues;
        for (int first = 0; first < cues.Count; first += CuesPerBatch)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last batch may be short: 75 cues give batches of 30, 30 and 15.
            int count = Math.Min(CuesPerBatch, cues.Count - first);
            var pieces = new List<string?>(count);
            for (int i = 0; i < count; i++)
                pieces.Add(cues[first + i].Text);
            IReadOnlyList<string?> translations = await KeyedTranslation.TranslateAsync(
                pieces, toLang, fromLang, service, "\n", cancellationToken);
            for (int i = 0; i < count; i++)
            {
                string text = translations[i] is { } t
                    ? SubtitleMarkup.Normalize(t)
                    : cues[first + i].Text;
                // Markup with nothing left to show would make the cue invisible.
                if (SubtitleMarkup.PlainText(text).Length == 0)
                    text = cues[first + i].Text;
                // The cue is replaced by a copy with only Text changed, in the list the document
                // holds, so the writer sees the translation.
                cues[first + i] = cues[first + i] with { Text = text };
            }
            // For 75 cues this reports 0.39, 0.73 and 0.9.
            progress?.Report(0.05 + 0.85 * (first + count) / cues.Count);
        }
        progress?.Report(0.95);

        // An unknown format id is used as the extension as it stands.
        string extension = FormatRegistry.FindById(step.To)?.PrimaryExtension ?? step.To;
        string? output = step.Output.Allocate(extension, null);
        // When no output path is allocated, nothing is written and an empty list is returned.
        if (output is null)
            return [];
        await File.WriteAllBytesAsync(output, SubtitleWriter.Write(document, step.To), cancellationToken);
        progress?.Report(1);
        return [output];
    }
}
