/*
 * Models an audio clip on the timeline as an immutable record; every edit returns a new Track
 * through `with` copies. Trimming moves frames between the visible Audio and the HeadHandle and
 * TailHandle buffers, and TrimLimits bounds every request so TrimFrames, TrimmedSpan and Trim
 * agree. Automation is kept both relative to the visible clip and, in HandleEnvelopes, across the
 * untrimmed span, so trimmed-away points return when an edge is extended. ChannelGains turns gain,
 * fades, pan and automation into per-frame channel multipliers.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using WaveStudio.Core.Effects;

namespace WaveStudio.Core.Model;

public sealed record Track
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; }
    /// <summary>
    /// Only the constructor and ReplaceAudio set Audio, and both rebuild Peaks and the two
    /// envelopes from it, so the overview data matches the samples.
    /// </summary>
    public AudioData Audio { get; private init; }
    public double Start { get; init; }
    public double GainDB { get; init; } = 0d;
    public double Pan { get; init; } = 0d;
    public bool Muted { get; init; } = false;
    public bool Solo { get; init; } = false;
    public int Color { get; init; }
    public Guid? LaneId { get; init; }
    public ImmutableArray<float> Peaks { get; private init; }
    public ImmutableArray<EnvelopeBin> LeftEnvelope { get; private init; }
    public ImmutableArray<EnvelopeBin> RightEnvelope { get; private init; }
    public ImmutableArray<EffectSlot> Rack { get; init; } = ImmutableArray<EffectSlot>.Empty;
    public bool RackBypassed { get; init; } = false;
    public EssentialSound? EssentialSound { get; init; }
    public double FadeIn { get; init; } = 0d;
    public double FadeOut { get; init; } = 0d;
    public FadeCurve FadeInCurve { get; init; }
    public FadeCurve FadeOutCurve { get; init; }
    public ImmutableArray<AutomationPoint> VolumeEnvelope { get; init; } = ImmutableArray<AutomationPoint>.Empty;
    public ImmutableArray<AutomationPoint> PanEnvelope { get; init; } = ImmutableArray<AutomationPoint>.Empty;
    /// <summary>
    /// Frames trimmed off before the visible audio, held so the start edge can be pulled back out;
    /// TailHandle holds those after the end.
    /// </summary>
    public AudioData? HeadHandle { get; internal init; }
    public AudioData? TailHandle { get; internal init; }
    /// <summary>
    /// Automation in untrimmed time, where zero is the first frame of HeadHandle; Trim keeps it
    /// only while a handle exists.
    /// </summary>
    public HandleEnvelopes? HandleEnvelopes { get; internal init; }
    public bool PunchTake { get; init; }
    /// <summary>
    /// ReplaceAudio issues a new value, while plain `with` copies carry it over, so it changes
    /// whenever the samples are replaced.
    /// </summary>
    public Guid Revision { get; private init; } = Guid.NewGuid();

    // Trimming is measured in project frames, so that `start` stays on the grid.
    public static readonly int MinimumTrimFrames = 480;
    public Track(string name, AudioData audio, double start = 0d, int color = 0)
    {
        Name = name;
        Audio = audio;
        Start = start;
        Color = color;
        (Peaks, LeftEnvelope, RightEnvelope) = Overview(audio);
    }
    public double End => Start + Audio.Duration;
    public long Bytes => Audio.Bytes + (HeadHandle?.Bytes ?? 0L) + (TailHandle?.Bytes ?? 0L);
    public int StartFrame => Num.RoundToInt(Start * SampleRate.Mix);

    // The outer limits keep the clip within the maximum project length.
    // The inner limit keeps at least MinimumTrimFrames of content in the clip.
    public (int lower, int upper) TrimLimits(ClipEdge edge)
    {
        // A positive trim sheds content, so at most Count minus MinimumTrimFrames frames may go; a
        // clip of 480 frames or fewer cannot shrink.
        var maximum = Math.Max(0, Audio.Count - MinimumTrimFrames);
        // Extending grows the clip, so growth is capped by how far Count is below
        // AudioMath.MaximumFrames.
        var outerRoom = AudioMath.MaximumFrames - Audio.Count;

        if (edge == ClipEdge.Start)
        {
            var available = HeadHandle?.Count ?? 0;
            // Negative values extend the start, by the smallest of the handle frames, the frames
            // before time zero and the outer room; a 1000-frame handle with StartFrame 500 gives
            // -500. Without a handle the lower limit is 0.
            return (-Math.Max(0, Math.Min(Math.Min(available, StartFrame), outerRoom)), maximum);
        }

        // The end may extend only up to AudioMath.MaximumSeconds, converted to whole frames and
        // rounded down.
        var tailAvailable = (int)Math.Floor((AudioMath.MaximumSeconds - End) * SampleRate.Mix);
        return (-Math.Max(0, Math.Min(Math.Min(TailHandle?.Count ?? 0, tailAvailable), outerRoom)), maximum);
    }

    public Track Trim(ClipEdge edge, int frames) => Trim(edge, frames, out _);

    // Both edges acquire or shed whole frames.
    public Track Trim(ClipEdge edge, int frames, out int applied)
    {
        var (minimum, maximum) = TrimLimits(edge);
        // The clamped request is what applied reports.
        var requested = Math.Min(maximum, Math.Max(minimum, frames));
        applied = requested;
        if (requested == 0) return this;
        // Captured before any change, because the envelopes must be stated against the current
        // window to be re-cropped against the new one.
        var retained = UntrimmedEnvelopes();

        AudioData? head = HeadHandle, tail = TailHandle;
        AudioData content;
        var start = Start;
        var count = Audio.Count;
        if (edge == ClipEdge.Start)
        {
            if (requested > 0)
            {
                // The shed frames go on the end of the head handle so they stay adjacent to the
                // content.
                head = Join(HeadHandle, Audio.Slice(0, requested));
                content = Audio.Slice(requested, count);
            }
            else
            {
                var old = HeadHandle!;
                // Extending takes the last -requested frames of the head handle, dropping it when
                // they use it all; TrimLimits ensures a handle exists here.
                var index = old.Count + requested;
                content = Join(old.Slice(index, old.Count), Audio);
                head = index > 0 ? old.Slice(0, index) : null;
            }
            // Start moves by whole frames from the rounded StartFrame, so it stays frame-aligned.
            start = (StartFrame + requested) / (double)SampleRate.Mix;
        }
        else if (requested > 0)
        {
            // Shed frames are prepended to the tail handle; extending instead takes frames from
            // its front.
            tail = Join(Audio.Slice(count - requested, count), TailHandle);
            content = Audio.Slice(0, count - requested);
        }
        else
        {
            var old = TailHandle!;
            content = Join(Audio, old.Slice(0, -requested));
            tail = -requested < old.Count ? old.Slice(-requested, old.Count) : null;
        }

        // Handles are set first and kept through ReplaceAudio, which rebuilds the overview and
        // issues a new Revision.
        var track = (this with { HeadHandle = head, TailHandle = tail, Start = start })
            .ReplaceAudio(content, keepingHandles: true);
        var window = track.TrimWindow;
        var duration = track.Audio.Duration;
        // Fade in is clamped to the new duration, and fade out to what fade in leaves.
        var fadeIn = Math.Min(FadeIn, duration);
        return track with
        {
            VolumeEnvelope = Automation.Cropped(retained.Volume, window),
            PanEnvelope = Automation.Cropped(retained.Pan, window),
            HandleEnvelopes = head == null && tail == null ? null : retained,
            FadeIn = fadeIn,
            FadeOut = Math.Min(FadeOut, Math.Max(0d, duration - fadeIn))
        };
    }

    /// <summary>
    /// Concatenates channel by channel into new arrays; if one side is null or empty the other is
    /// returned unchanged.
    /// </summary>
    static AudioData Join(AudioData? first, AudioData second)
    {
        if (first is null || first.Count == 0) return second ?? AudioData.Empty;
        if (second is null || second.Count == 0) return first;
        var left = new float[first.Count + second.Count];
        var right = new float[left.Length];
        first.Left.CopyTo(left, 0);
        second.Left.CopyTo(left, first.Count);
        first.Right.CopyTo(right, 0);
        second.Right.CopyTo(right, first.Count);
        return new AudioData(left, right);
    }

    // Mirrors Trim so validation and tools can derive the resulting region without trimming.
    public ClosedRange TrimmedSpan(ClipEdge edge, int frames)
    {
        var (minimum, maximum) = TrimLimits(edge);
        var applied = Math.Min(maximum, Math.Max(minimum, frames));
        // Same clamping as Trim; only a start-edge trim moves the start, and a negative applied
        // value lengthens the span.
        var start = edge == ClipEdge.Start && applied != 0 ? (StartFrame + applied) / (double)SampleRate.Mix : Start;
        return new ClosedRange(start, start + (Audio.Count - applied) / (double)SampleRate.Mix);
    }

    /// <summary>
    /// The visible content in untrimmed seconds: it begins after the head handle's frames and lasts
    /// Audio.Count frames.
    /// </summary>
    ClosedRange TrimWindow
    {
        get
        {
            var frames = HeadHandle?.Count ?? 0;
            return new ClosedRange(frames / (double)SampleRate.Mix, (frames + Audio.Count) / (double)SampleRate.Mix);
        }
    }

    HandleEnvelopes UntrimmedEnvelopes()
    {
        var window = TrimWindow;
        ImmutableArray<AutomationPoint> Project(ImmutableArray<AutomationPoint> visible, ImmutableArray<AutomationPoint>? stored)
        {
            if (stored is { } envelope)
            {
                // If cropping the stored envelope no longer reproduces the visible points, the
                // visible envelope was edited and Automation.Restored merges the two; otherwise
                // the stored copy, with points hidden in the handles, is kept.
                if (!Automation.Cropped(envelope, window).SequenceEqual(visible.IsDefault ? ImmutableArray<AutomationPoint>.Empty : visible))
                    return Automation.Restored(visible, envelope, window);
                return envelope;
            }
            // With nothing stored, visible points are shifted by the window's start into untrimmed
            // time.
            return visible.IsDefault ? ImmutableArray<AutomationPoint>.Empty : [.. visible.Select(p => new AutomationPoint(p.Time + window.Lower, p.Value))];
        }
        return new HandleEnvelopes(Project(VolumeEnvelope, HandleEnvelopes?.Volume), Project(PanEnvelope, HandleEnvelopes?.Pan));
    }

    // Snap the dragged edge to the grid, falling back to the raw offset when snapping
    // would reverse the drag direction.
    public int TrimFrames(ClipEdge edge, double pointer, Func<double, double> snap)
    {
        // A zero, NaN or infinite pointer offset requests no trim.
        if (!double.IsFinite(pointer) || pointer == 0) return 0;
        var edgeTime = edge == ClipEdge.Start ? Start : End;
        var target = snap(edgeTime + pointer);
        // If snapping lands on the other side of the edge from the drag, the raw offset is used: a
        // +0.01 s drag snapping to -0.005 s stays +0.01 s.
        if ((target - edgeTime) * pointer < 0) target = edgeTime + pointer;
        var requested = Num.RoundToInt((target - edgeTime) * SampleRate.Mix);
        var (lower, upper) = TrimLimits(edge);
        // Dragging the start edge right sheds frames but dragging the end edge right adds them, so
        // the end edge's sign is flipped before clamping.
        return Math.Min(upper, Math.Max(lower, edge == ClipEdge.Start ? requested : -requested));
    }

    // Apply an automatic fade only where it is longer than the existing fade.
    public Track WithAutomaticFades(AutomaticFade fade)
    {
        var track = this;
        // The curve becomes logarithmic only when the automatic fade is longer and replaces the
        // current one.
        if (fade.FadeIn > track.FadeIn)
            track = track with { FadeIn = fade.FadeIn, FadeInCurve = FadeCurve.Logarithmic };
        if (fade.FadeOut > track.FadeOut)
            track = track with { FadeOut = fade.FadeOut, FadeOutCurve = FadeCurve.Logarithmic };
        return track;
    }

    public Track ReplaceAudio(AudioData data, bool keepingHandles = false)
    {
        var (p, l, r) = Overview(data);
        // Without keepingHandles the handles and their untrimmed envelopes are discarded; fades
        // are not clamped here.
        return this with { HeadHandle = keepingHandles ? HeadHandle : null, TailHandle = keepingHandles ? TailHandle : null, HandleEnvelopes = keepingHandles ? HandleEnvelopes : null, Audio = data, Peaks = p, LeftEnvelope = l, RightEnvelope = r, Revision = Guid.NewGuid() };
    }

    static (ImmutableArray<float> peaks, ImmutableArray<EnvelopeBin> left, ImmutableArray<EnvelopeBin> right) Overview(AudioData audio)
    {
        float[]? peaks = null; EnvelopeBin[]? left = null, right = null;
        // Below 1 << 20 frames the three overviews are built in sequence; longer audio builds them
        // with Parallel.Invoke, which returns once all three finish.
        if (audio.Count < 1 << 20)
        { peaks = AudioOverview.FastPeaks(audio, AudioOverview.VisualBins); left = AudioOverview.Envelope(audio, false, AudioOverview.EnvelopeBins); right = AudioOverview.Envelope(audio, true, AudioOverview.EnvelopeBins); }
        else Parallel.Invoke(() => peaks = AudioOverview.FastPeaks(audio, AudioOverview.VisualBins), () => left = AudioOverview.Envelope(audio, false, AudioOverview.EnvelopeBins), () => right = AudioOverview.Envelope(audio, true, AudioOverview.EnvelopeBins));
        // The arrays are wrapped without copying; nothing else holds them.
        return (ImmutableCollectionsMarshal.AsImmutableArray(peaks), ImmutableCollectionsMarshal.AsImmutableArray(left!), ImmutableCollectionsMarshal.AsImmutableArray(right!));
    }

    public FrameRange Frames(ClosedRange? selection)
    {
        // A null selection means the whole clip; otherwise times are made relative to Start,
        // converted to frames and clamped to 0..Count, so a selection ending before Start gives
        // the empty range 0..0.
        if (selection == null) return new FrameRange(0, Audio.Count);
        var lower = (int)Math.Min(Audio.Count, Math.Max(0d, Num.Rounded((selection.Value.Lower - Start) * SampleRate.Mix)));
        var upper = (int)Math.Min(Audio.Count, Math.Max(0d, Num.Rounded((selection.Value.Upper - Start) * SampleRate.Mix)));
        return new FrameRange(lower, Math.Max(lower, upper));
    }

    public bool HasAutomation => FadeIn > 0 || FadeOut > 0 || !VolumeEnvelope.IsDefaultOrEmpty || !PanEnvelope.IsDefaultOrEmpty;

    public (int fadeIn, int fadeOut) FadeFrames
    {
        get
        {
            var total = Audio.Count;
            // Non-finite or negative fade lengths count as zero frames.
            var fadeIn = Num.RoundToInt(Math.Max(0d, double.IsFinite(FadeIn) ? FadeIn : 0) * SampleRate.Mix);
            var fadeOut = Num.RoundToInt(Math.Max(0d, double.IsFinite(FadeOut) ? FadeOut : 0) * SampleRate.Mix);
            // Fades that together exceed the clip are scaled down proportionally: 800 and 400 on
            // 1000 frames become 666 and 333, with fade out capped at what remains.
            if (fadeIn + fadeOut > total && fadeIn + fadeOut > 0)
            {
                var scale = total / (double)(fadeIn + fadeOut);
                fadeIn = (int)(fadeIn * scale);
                fadeOut = Math.Min(total - fadeIn, (int)(fadeOut * scale));
            }
            return (fadeIn, fadeOut);
        }
    }

    public Track SetFade(double? fadeIn = null, double? fadeOut = null)
    {
        var duration = Audio.Duration;
        var inValue = FadeIn;
        var outValue = FadeOut;

        // Fade in is clamped against the current fade out, then fade out against the possibly new
        // fade in, so they never overlap; null leaves a fade as it was.
        if (fadeIn != null) inValue = Math.Min(Math.Max(0, double.IsFinite(fadeIn.Value) ? fadeIn.Value : 0), Math.Max(0, duration - outValue));
        if (fadeOut != null) outValue = Math.Min(Math.Max(0, double.IsFinite(fadeOut.Value) ? fadeOut.Value : 0), Math.Max(0, duration - inValue));
        return this with { FadeIn = inValue, FadeOut = outValue };
    }

    /// <summary>
    /// Writes multipliers for clip frames from up to to into both spans, which must hold at least
    /// to - from entries; left is built as a mono gain, then split by pan.
    /// </summary>
    public void ChannelGains(int from, int to, double masterDB, Lane? lane, Span<float> left, Span<float> right)
    {
        var count = to - from;
        if (count <= 0) return;
        left = left[..count]; right = right[..count];

        // Left starts as the volume envelope over the range, and the decibel gain and fades then
        // multiply it in place.
        Automation.Fill(VolumeEnvelope.AsSpan(), from, to, scalar: true, left);
        // GainDB -6 with masterDB 0 gives 10^(-0.3), about 0.501.
        var gain = (float)Math.Pow(10, (GainDB + masterDB) / 20);
        Scale(left, gain, left);
        var (fadeIn, fadeOut) = FadeFrames;
        Automation.ApplyFades(from, to, Audio.Count, fadeIn, fadeOut, FadeInCurve, FadeOutCurve, left);

        // Constant pan attenuates only the opposite side: Pan 0.25 gives left 0.75 and right 1.
        // Right is taken from the unscaled left before left is scaled.
        if (PanEnvelope.IsDefaultOrEmpty)
        { var l = (float)(Pan > 0 ? 1 - Pan : 1); var r = (float)(Pan < 0 ? 1 + Pan : 1); Scale(left, r, right); Scale(left, l, left); }
        else
        {
            // Right briefly holds the pan envelope; each frame then turns mono gain m and pan p
            // into m·min(1, 1-p) left and m·min(1, 1+p) right.
            Automation.Fill(PanEnvelope.AsSpan(), from, to, scalar: false, right);
            var i = 0;
            // The vector cast covers only whole vectors, so the scalar loop from i finishes the
            // leftover frames.
            if (Vector.IsHardwareAccelerated && count >= Vector<float>.Count)
            {
                var vectors = MemoryMarshal.Cast<float, Vector<float>>(left);
                var envelopes = MemoryMarshal.Cast<float, Vector<float>>(right);
                for (var v = 0; v < vectors.Length; v++)
                { var envelope = envelopes[v]; var mono = vectors[v]; vectors[v] = mono * Vector.Min(Vector<float>.One, Vector<float>.One - envelope); envelopes[v] = mono * Vector.Min(Vector<float>.One, Vector<float>.One + envelope); }
                i = vectors.Length * Vector<float>.Count;
            }
            for (; i < count; i++) { var p = right[i]; var mono = left[i]; left[i] = mono * Math.Min(1f, 1 - p); right[i] = mono * Math.Min(1f, 1 + p); }
        }

        // A lane's pan scales each channel again by its per-side factors.
        if (lane != null && lane.Pan != 0)
        { Scale(left, lane.LeftPan, left); Scale(right, lane.RightPan, right); }
    }

    /// <summary>
    /// Output may be the same span as input, as in the calls above.
    /// </summary>
    static void Scale(ReadOnlySpan<float> input, float factor, Span<float> output)
    {
        var i = 0;
        if (Vector.IsHardwareAccelerated && input.Length >= Vector<float>.Count)
        {
            var source = MemoryMarshal.Cast<float, Vector<float>>(input);
            var target = MemoryMarshal.Cast<float, Vector<float>>(output);
            var multiplier = new Vector<float>(factor);
            for (var v = 0; v < source.Length; v++) target[v] = source[v] * multiplier;
            i = source.Length * Vector<float>.Count;
        }
        for (; i < input.Length; i++) output[i] = input[i] * factor;
    }

    /// <summary>
    /// Fade in survives only when the range starts at frame 0 and fade out only when it reaches
    /// totalFrames; both are then clamped to the new duration.
    /// </summary>
    public Track CropAutomation(FrameRange range, int totalFrames)
    {
        var rate = (double)SampleRate.Mix;
        var selection = new ClosedRange(range.Lower / rate, range.Upper / rate);
        var fadeIn = FadeIn;
        var fadeOut = FadeOut;
        if (range.Lower > 0) fadeIn = 0;
        if (range.Upper < totalFrames) fadeOut = 0;
        var duration = selection.Upper - selection.Lower;
        fadeIn = Math.Min(fadeIn, duration);
        fadeOut = Math.Min(fadeOut, Math.Max(0, duration - fadeIn));
        return this with { VolumeEnvelope = Automation.Cropped(VolumeEnvelope, selection), PanEnvelope = Automation.Cropped(PanEnvelope, selection), FadeIn = fadeIn, FadeOut = fadeOut };
    }

    /// <summary>
    /// Both envelopes are reworked by Automation.Replacing for the selected span now lasting
    /// newCount frames; fades are untouched.
    /// </summary>
    public Track RebaseAutomation(FrameRange range, int newCount)
    {
        var rate = (double)SampleRate.Mix;
        var selection = new ClosedRange(range.Lower / rate, range.Upper / rate);
        return this with { VolumeEnvelope = Automation.Replacing(VolumeEnvelope, selection, newCount / rate), PanEnvelope = Automation.Replacing(PanEnvelope, selection, newCount / rate) };
    }
}
