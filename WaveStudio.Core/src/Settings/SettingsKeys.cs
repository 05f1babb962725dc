namespace WaveStudio.Core.Settings;

/// <summary>
/// The named settings keys the platform's stores persist, so the strings live in one place.
/// </summary>
public static class SettingsKeys
{
    /// <summary>The recording input device.</summary>
    public const string InputDevice = "input.device.uid";

    /// <summary>The playback monitoring output device.</summary>
    public const string OutputDevice = "output.device.uid";

    /// <summary>The record countdown.</summary>
    public const string Countdown = "record.countdown";

    /// <summary>Follow the playhead during playback.</summary>
    public const string FollowPlayhead = "playback.follow";

    /// <summary>The default export format.</summary>
    public const string ExportFormat = "export.default.format";

    /// <summary>The default export normalization target.</summary>
    public const string ExportNormalize = "export.default.normalize";

    /// <summary>The default export loudness target.</summary>
    public const string ExportLoudness = "export.default.loudness";

    /// <summary>The default export sample rate.</summary>
    public const string ExportSampleRate = "export.default.samplerate";

    /// <summary>The default export dither choice.</summary>
    public const string ExportDither = "export.default.dither";

    /// <summary>Project autosave.</summary>
    public const string Autosave = "project.autosave";

    /// <summary>Playing back during overdub.</summary>
    public const string OverdubPlayback = "record.overdub";

    /// <summary>The record preroll.</summary>
    public const string PreRoll = "record.preroll";

    /// <summary>The latency correction, ms.</summary>
    public const string LatencyCorrection = "record.latency.ms";

    /// <summary>Input monitoring during recording.</summary>
    public const string MonitorInput = "record.monitor";

    /// <summary>The monitor output level.</summary>
    public const string MonitorLevel = "record.monitor.level";

    /// <summary>The time display format.</summary>
    public const string TimeFormat = "timeFormat";

    /// <summary>The interface language.</summary>
    public const string Language = "app.language";
}
