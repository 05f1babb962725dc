namespace WaveStudio.Core.Recording;

using WaveStudio.Core.Navigation;

/// Resolves what the cursor asked for into the concrete seek and, when there IS a band, the capture
/// window. The transport homes on the punch-in (the band's start minus the pre-roll), while the band
/// stays exactly what was selected.
public readonly record struct PunchPlan(double Origin, ClosedRange? Window = null, Guid? Target = null)
{
    /// The shortest band, in seconds, that still counts as a punch.
    public const double MinimumWindow = 0.05;

    /// Clamps anything unusable into a valid go-to. A selection under `MinimumWindow` or with
    /// non-finite bounds records from the cursor with no window; otherwise the band starts at zero
    /// or later and the origin sits the (non-negative, finite) pre-roll before it.
    public static PunchPlan Make(double cursor, ClosedRange? selection, double preRoll)
    {
        if (selection is { } band
            && double.IsFinite(band.Lower) && double.IsFinite(band.Upper)
            && band.Upper - band.Lower >= MinimumWindow)
        {
            double lower = Math.Max(0, band.Lower);
            // Example: a 5–8 s band with a 2 s pre-roll gives origin 3. A 1–4 s band clamps the
            // origin to 0, which shortens the pre-roll. A non-finite pre-roll counts as none.
            return new(Math.Max(0, lower - Math.Max(0, double.IsFinite(preRoll) ? preRoll : 0)), new ClosedRange(lower, Math.Max(lower, band.Upper)));
        }
        // Selections that are too short, reversed or non-finite fall back to the cursor, held at
        // zero or later.
        return new(Math.Max(0, double.IsFinite(cursor) ? cursor : 0), null);
    }

    /// When the capture must end: the frame of the band's end counted from the origin, plus
    /// `latencyFrames` (never negative). `null` with no window.
    public int? CaptureEndFrame(int latencyFrames, double sampleRate = AudioData.SampleRate)
        => this is { Window: { } band } ? Num.RoundToInt((band.Upper - Origin) * sampleRate) + Math.Max(0, latencyFrames) : null;

    /// <summary>
    /// Cuts a captured take down to what belongs on the project time: the frames from the band's
    /// beginning (shifted by the latency, and never before the project's start) up to the band's end,
    /// both held within the frames actually captured.
    /// </summary>
    /// <param name="capturedFrames">What the deck actually delivered; the window stops here.</param>
    /// <param name="latencyFrames">The latency offset in frames.</param>
    /// <param name="sampleRate">The rate the frames are at — defaults to 48 kHz.</param>
    /// <returns>The window read out of the take and where to put the resulting item, in seconds.</returns>
    public (FrameRange Window, double Start) Take(int capturedFrames, int latencyFrames, double sampleRate = AudioData.SampleRate)
    {
        int captured = Math.Max(0, capturedFrames);
        // Frames from the origin to the band start, plus the latency. Example: origin 3 s, band
        // start 5 s and 480 latency frames at 48 kHz give 96480.
        int first = Num.RoundToInt(((Window?.Lower ?? Origin) - Origin) * sampleRate) + latencyFrames;
        // The middle bound keeps the take from mapping before project time zero. The outer bounds
        // hold it inside the captured frames.
        first = Math.Min(Math.Max(Math.Max(first, latencyFrames - Num.RoundToInt(Origin * sampleRate)), 0), captured);
        int count = captured;
        if (Window is { } band)
        {
            count = Math.Min(count, Num.RoundToInt((band.Upper - Origin) * sampleRate) + latencyFrames);
        }
        // Keeps the range from inverting when the band ends before the first frame.
        count = Math.Max(first, count);
        // Removes the latency shift again: 3 + 96000 / 48000 puts the item at 5 s.
        double position = Math.Max(0, Origin + (first - latencyFrames) / sampleRate);
        return (new FrameRange(first, count), position);
    }
}
