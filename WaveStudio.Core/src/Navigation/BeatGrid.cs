namespace WaveStudio.Core.Navigation;

/// The song's pulse: the tempo that times the structure, and the bar it phrases into. Both are
/// clamped on construction, so every `60 / Tempo` stays finite and every division by the bar
/// stays positive.
public readonly record struct BeatGrid
{
    public const int MinBeatsPerBar = 1;

    /// The densest bar the grid carries.
    public const int MaxBeatsPerBar = 16;

    public const int TicksPerBeat = 100;

    public double Tempo { get; }
    public int BeatsPerBar { get; }

    public BeatGrid(double tempo = 120, int beatsPerBar = 4)
    {
        // A non-finite tempo falls back to 120. Any other tempo is clamped to 20–300 BPM.
        Tempo = double.IsFinite(tempo) ? Math.Min(TempoRange.Upper, Math.Max(TempoRange.Lower, tempo)) : 120;
        BeatsPerBar = Math.Min(MaxBeatsPerBar, Math.Max(MinBeatsPerBar, beatsPerBar));
    }

    /// <summary>
    /// Declared so that new BeatGrid() runs the clamping constructor with 120 BPM and 4 beats per
    /// bar.
    /// </summary>
    public BeatGrid() : this(120, 4)
    {
    }

    /// Whether a beats-per-bar value lies within 1 to 16.
    public static bool MeterContains(int beatsPerBar) => beatsPerBar is >= MinBeatsPerBar and <= MaxBeatsPerBar;

    /// <summary>
    /// At 120 BPM a beat is 0.5 s and a 4-beat bar is 2 s.
    /// </summary>
    public double SecondsPerBeat => 60 / Tempo;
    public double SecondsPerBar => SecondsPerBeat * BeatsPerBar;

    /// Where a pulse falls on the timeline, in seconds.
    public double TimeOfBeat(int beat) => beat * SecondsPerBeat;

    /// The sample frame a pulse falls on, at 48 kHz.
    public int FrameOfBeat(int beat) => Num.RoundToInt(TimeOfBeat(beat) * AudioData.SampleRate);

    /// The time of the pulse nearest to a time, snapped to a 48 kHz frame.
    public double NearestBeat(double time) => FrameOfBeat((int)Num.Rounded(Math.Max(0, time) / SecondsPerBeat)) / (double)AudioData.SampleRate;

    /// The first and last pulse within the range, with a small floating-point tolerance at both
    /// ends; `null` when the range holds no pulse.
    public (int Lower, int Upper)? Beats(ClosedRange range)
    {
        // The 1e-9 slack keeps a bound that lands on a pulse through rounding counted, and pulses
        // before zero are never returned. Example at 120 BPM: 1–3 s gives beats 2 to 6.
        int lower = (int)Math.Ceiling(Math.Max(0, range.Lower) / SecondsPerBeat - 1e-9), upper = (int)Math.Floor(range.Upper / SecondsPerBeat + 1e-9);
        // A range between two pulses, such as 1.1–1.4 s at 120 BPM, yields null.
        return lower <= upper ? (lower, upper) : null;
    }

    /// The tempos the grid accepts, in BPM; a tempo outside is clamped.
    public static readonly ClosedRange TempoRange = new(20, 300);
}
