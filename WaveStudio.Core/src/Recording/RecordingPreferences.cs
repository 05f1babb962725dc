namespace WaveStudio.Core.Recording;

using WaveStudio.Core.Settings;

/// <summary>
/// Recording settings as the recorder uses them. Build them through Load so that every value lands
/// in range.
/// </summary>
public sealed record RecordingPreferences
{
    /// Whether the project plays while recording (overdub).
    public bool PlayProject { get; init; } = true;

    /// The pre-roll in seconds; `Load` clamps it to the range of `PreRollChoices`.
    public double PreRoll { get; init; } = 2;

    /// The latency correction in milliseconds, clamped to the manual range on load.
    public double LatencyMilliseconds { get; init; }

    /// Input monitoring, and its level between 0 and 1.
    public bool MonitorInput { get; init; }
    public float MonitorLevel { get; init; } = 0.8f;

    public int Countdown { get; init; }

    /// <summary>
    /// A non-finite latency falls back to 0 and a non-finite monitor level to the 0.8 default. The
    /// countdown is held to 0–10.
    /// </summary>
    public static RecordingPreferences Load(StudioSettings settings)
    {
        double latency = settings.LatencyCorrection;
        double level = settings.MonitorLevel;
        return new()
        {
            PlayProject = settings.OverdubPlayback,
            PreRoll = Math.Min(3, Math.Max(0, settings.PreRoll)),
            LatencyMilliseconds = double.IsFinite(latency) ? Math.Min(RecordingLatency.ManualRange.Upper, Math.Max(RecordingLatency.ManualRange.Lower, latency)) : 0,
            MonitorInput = settings.MonitorInput,
            MonitorLevel = double.IsFinite(level) ? (float)Math.Min(1, Math.Max(0, level)) : 0.8f,
            Countdown = Math.Max(0, Math.Min(10, settings.Countdown)),
        };
    }

    /// <summary>
    /// The 0 and 3 literals in Load mirror these ends, so change both together.
    /// </summary>
    public static readonly int[] PreRollChoices = { 0, 1, 2, 3 };
}
