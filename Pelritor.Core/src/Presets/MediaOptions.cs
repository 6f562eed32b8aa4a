using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>Knobs for the video and audio families.</summary>
public sealed class MediaOptions
{
    /// <summary>Formats extracted frames can be saved as.</summary>
    public static readonly IReadOnlyList<string> FrameTargets = ["png", "jpg"];

    /// <summary>Shortest live photo clip, in seconds.</summary>
    public const double MinLivePhotoLength = 0.5;

    /// <summary>Longest live photo clip, in seconds.</summary>
    public const double MaxLivePhotoLength = 5;
    public const double MinRingtoneLength = 1;
    public const double DefaultRingtoneLength = 30;

    /// <summary>No phone bell gets longer than the 40-second limit.</summary>
    public const double MaxRingtoneLength = 40;

    /// <summary>Most parts a split cuts a clip into.</summary>
    public const int MaxSplitParts = 1000;

    /// <summary>Most frames an extraction saves.</summary>
    public const long MaxFrames = 100000;

    /// <summary>Most slides a show makes, since every one is decoded and encoded in turn and becomes a clip segment.</summary>
    public const int MaxSlides = 300;

    /// <summary>Shortest and longest time each picture stays in a slide show, in seconds.</summary>
    public const double MinSlideSeconds = 0.5;

    public const double MaxSlideSeconds = 60;

    /// <summary>Longest crossfade between two pictures, in seconds.</summary>
    public const double CrossfadeSeconds = 1;

    /// <summary>Sources a motion photo can be made from.</summary>
    public static readonly IReadOnlyList<string> MotionPhotoSources = ["jpg", "heic", "avif", "livp"];

    /// <summary>Targets a motion photo's clip can be written to.</summary>
    public static readonly IReadOnlyList<string> MotionPhotoTargets = ["mp4", "mov"];

    /// <summary>Texts a transcript can be saved to.</summary>
    public static readonly IReadOnlyList<string> CaptionTargets = ["srt", "txt"];

    /// <summary>Targets joined clips can be written to.</summary>
    public static readonly IReadOnlyList<string> JoinTargets = ["mp4", "m4a"];

    /// <summary>Cap on the video's height and on an animation's longest side.</summary>
    public int MaxHeight { get; set; }

    public MediaQuality Quality { get; set; } = MediaQuality.Balanced;
    public double MaxSizeMb { get; set; }
    public int MaxSizePercent { get; set; }
    public int AudioBitrateKbps { get; set; }
    public bool RemoveAudio { get; set; }
    public int AudioChannels { get; set; }
    public int AudioSampleRate { get; set; }
    public WavSampleFormat WavFormat { get; set; }

    /// <summary>Video codec; the default keeps the target's own.</summary>
    public VideoCodec VideoCodec { get; set; } = VideoCodec.Default;

    /// <summary>Audio codec; the default keeps the target's own.</summary>
    public AudioCodec AudioCodec { get; set; }

    /// <summary>Uses the graphics card when one is available, falling back to the CPU otherwise.</summary>
    public bool HardwareEncoding { get; set; }

    /// <summary>Pull every frame out instead of spacing them. A long clip yields a lot of frames.</summary>
    public bool SaveEveryFrame { get; set; }

    /// <summary>Capture area as fractions, `x,y,width,height`, or empty for the whole picture.</summary>
    public string CropFrame { get; set; } = string.Empty;

    /// <summary>Pull one frame in every this many seconds when not saving every frame.</summary>
    public int FrameInterval { get; set; } = 1;

    /// <summary>Pull the clip out of a motion photo.</summary>
    public bool ExtractMotionPhoto { get; set; }

    /// <summary>Save the spoken text alongside.</summary>
    public bool Caption { get; set; }

    /// <summary>Language the speech is in to help recognition, e.g. <c>en</c>, <c>no</c>; <c>auto</c> detects it.</summary>
    public string SpokenLanguage { get; set; } = "auto";

    /// <summary>Kind of live or motion photo the clip is written as.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<LivePhotoKind>))]
    public LivePhotoKind LivePhoto { get; set; }

    /// <summary>Length of the live photo clip, in seconds.</summary>
    public double LivePhotoLength { get; set; } = 3;

    /// <summary>Formats the still of a live photo of this kind can be saved as.</summary>
    public static IReadOnlyList<string> LivePhotoTargets(LivePhotoKind kind) => kind switch
    {
        LivePhotoKind.Android => ["jpg"],
        LivePhotoKind.Apple => ["jpg", "heic"],
        _ => [],
    };

    public double LivePhotoCover { get; set; } = 1.5;

    /// <summary>When the joined picture part starts in the clip, in seconds.</summary>
    public double LivePhotoStart { get; set; }

    /// <summary>When a ringtone part starts in the clip, in seconds; 0 = the start.</summary>
    public double RingtoneStart { get; set; }

    /// <summary>Requested length in seconds.</summary>
    public double RingtoneLength { get; set; } = 30;

    /// <summary>Ask which part of the clip becomes a ringtone.</summary>
    public bool AskRingtonePart { get; set; }

    /// <summary>The part to cut, as it fits the clip: the request and its start pulled back into a clip too short for either.</summary>
    public (double Start, double Length) RingtoneWindow(double? sourceSeconds)
    {
        var length = double.IsFinite(RingtoneLength)
            ? Math.Clamp(RingtoneLength, MinRingtoneLength, MaxRingtoneLength)
            : DefaultRingtoneLength;
        var start = double.IsFinite(RingtoneStart) ? Math.Max(0, RingtoneStart) : 0;
        if (sourceSeconds is > 0 and var clip)
        {
            if (start >= clip)
            {
                start = Math.Max(0, clip - length);
            }

            length = Math.Min(length, clip - start);
        }

        return (start, length);
    }

    /// <summary>Cut on the exact frame rather than the nearest keyframe.</summary>
    public bool ExactCut { get; set; }

    /// <summary>Cut clips into parts of roughly this many seconds each.</summary>
    public int SplitEverySeconds { get; set; }

    /// <summary>Cut a clip into this many parts instead of at a given length.</summary>
    public int SplitParts { get; set; }

    [JsonIgnore]
    public bool Splits => SplitParts > 1 || SplitEverySeconds > 0;

    /// <summary>Cut a specific stretch out of each clip, including dropping it out.</summary>
    public ClipEdit? Clip { get; set; }

    /// <summary>Combine several clips into one instead of one per clip.</summary>
    public bool JoinIntoOne { get; set; }

    public bool LoopMusic { get; set; }

    /// <summary>Play a set of pictures as one clip instead of saving them as animations.</summary>
    public bool Slideshow { get; set; }

    /// <summary>Each picture's time in the show, in seconds (0.5-60).</summary>
    public double SlideSeconds { get; set; } = 3;

    /// <summary>Fade between consecutive pictures.</summary>
    public bool Crossfade { get; set; } = true;

    /// <summary>Copies the audio untouched when the target keeps its codec.</summary>
    public bool CopyAudioWhenPossible { get; set; }

    public bool RemoveMetadata { get; set; }
    [JsonIgnore]
    public double SlideDuration => double.IsFinite(SlideSeconds)
        ? Math.Clamp(SlideSeconds, MinSlideSeconds, MaxSlideSeconds)
        : 3;

    /// <summary>Length of each crossfade: at most half a slide.</summary>
    [JsonIgnore]
    public double FadeDuration => Crossfade ? Math.Min(CrossfadeSeconds, SlideDuration / 2) : 0;

    public MediaOptions Clone()
    {
        var copy = (MediaOptions)MemberwiseClone();
        copy.Clip = Clip?.Clone();
        return copy;
    }
}

/// <summary>Which video and audio codecs an output can be asked for.</summary>
public static class MediaCodecs
{
    /// <summary>Containers whose default video codec is H.264.</summary>
    public static IReadOnlySet<string> H264Targets { get; } = new HashSet<string>
        { "mp4", "m4v", "mov", "mkv", "flv", "ts", "m2ts", "3gp", "3g2" };

    public static IReadOnlyList<VideoCodec> VideoCodecsFor(string target) => target switch
    {
        "mp4" or "m4v" or "mkv" => [VideoCodec.Default, VideoCodec.Hevc, VideoCodec.Av1],
        "mov" => [VideoCodec.Default, VideoCodec.Hevc],
        "webm" => [VideoCodec.Default, VideoCodec.Av1],
        _ => [VideoCodec.Default],
    };

    public static IReadOnlyList<AudioCodec> AudioCodecsFor(string target) =>
        target is "m4a" or "m4b"
            ? [AudioCodec.Default, AudioCodec.Alac]
            : [AudioCodec.Default];

    /// <summary>The video codec settings include, defaulting out a codec the target cannot write.</summary>
    public static VideoCodec Effective(string target, VideoCodec codec) =>
        VideoCodecsFor(target).Contains(codec) ? codec : VideoCodec.Default;

    /// <summary>Whether <paramref name="codec"/> in <paramref name="target"/> can go to the hardware encoder.</summary>
    public static bool TakesHardwareEncoding(string target, VideoCodec codec) =>
        Effective(target, codec) switch
        {
            VideoCodec.Default => H264Targets.Contains(target),
            VideoCodec.Hevc or VideoCodec.Av1 => true,
            _ => false,
        };

    /// <summary>The audio codec settings include, defaulting out one the target cannot write.</summary>
    public static AudioCodec Effective(string target, AudioCodec codec) =>
        AudioCodecsFor(target).Contains(codec) ? codec : AudioCodec.Default;
}
