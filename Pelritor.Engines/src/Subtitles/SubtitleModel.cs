namespace Pelritor.Engines.Subtitles;

/// <summary>One on-screen interval and its text in the format's markup.</summary>
internal sealed record SubtitleCue(TimeSpan Start, TimeSpan End, string Text);

/// <summary>A subtitle file in the one shape every subtitle format can be projected onto:
/// a start time, an end time, and the text shown between them.</summary>
internal sealed class SubtitleDocument
{
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

    public List<SubtitleCue> Cues { get; } = [];
    public string? Title { get; set; }

    /// <summary>The language the file declares, if any; otherwise <see cref="GuessLanguage"/>
    /// looks at the text.</summary>
    public string? Language { get; set; }

    public void Add(TimeSpan start, TimeSpan end, string text)
    {
        if (start < TimeSpan.Zero) start = TimeSpan.Zero;
        var normalized = SubtitleMarkup.Normalize(text);
        // Cues with no duration or no plain text left after the markup are dropped.
        if (end <= start || SubtitleMarkup.PlainText(normalized).Trim().Length == 0) return;
        Cues.Add(new SubtitleCue(start, end, normalized));
    }

    /// <summary>Orders cues by when they appear.</summary>
    public SubtitleDocument Finish()
    {
        // Exact duplicates (same times and text) are kept once.
        var cues = Cues.Distinct().OrderBy(c => c.Start).ThenBy(c => c.End).ToList();
        Cues.Clear();
        Cues.AddRange(cues);
        return this;
    }

    /// <summary>The declared language, or else a guess from the scripts in the cue text.</summary>
    public string GuessLanguage()
    {
        if (!string.IsNullOrWhiteSpace(Language)) return Language;
        var hangul = 0; var kana = 0; var kanji = 0;
        foreach (var c in Cues.SelectMany(c => c.Text))
        {
            if (c is >= '\u3130' and <= '\u318F' or >= '\u1100' and <= '\u11FF' or >= '\uAC00' and <= '\uD7A3') hangul++;
            else if (c is >= '\u3040' and <= '\u30FF') kana++;
            else if (c is >= '\u4E00' and <= '\u9FFF') kanji++;
        }
        if (hangul > 0 && hangul >= kana && hangul >= kanji / 4) return "ko-KR";
        if (kana > 0) return "ja-JP";
        return kanji > 0 ? "zh-CN" : "en-US";
    }
}

/// <summary>One piece of a cue's text after markup is stripped.</summary>
internal readonly record struct MarkupToken(MarkupKind Kind, string Value)
{
    public bool IsColor => Value.StartsWith('#');
}
