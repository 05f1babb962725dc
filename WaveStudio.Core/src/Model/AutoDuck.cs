namespace WaveStudio.Core.Model;

using System.Collections.Immutable;

/// <summary>
/// Best-effort speech detection and the pure-data part of automatic ducking. Times are in seconds
/// on the timeline the caller passes in. Each voice's gain is applied to the threshold rather than
/// to its samples, so the audio itself is only read.
/// </summary>
public static class AutoDuck
{
    /// <summary>
    /// Energy is measured over non-overlapping windows of this length, in seconds.
    /// </summary>
    public const double Window = 0.05;

    /// <summary>
    /// One voice to analyse; its <see cref="Start"/> is where it begins on the timeline, in seconds.
    /// </summary>
    public readonly record struct Voice(AudioData Audio, double Start, double GainDB);

    /// <summary>
    /// Speech regions across every voice, in seconds, with anything closer together than
    /// <paramref name="hold"/> merged into one. Two voices can overlap, in which case their regions
    /// union the way two speakers talking over each other should.
    /// </summary>
    public static List<ClosedRange> SpeechRegions(IEnumerable<Voice> voices, double thresholdDB, double hold)
    {
        // Samples per window; at 48000 Hz this is 2400.
        int n = (int)(Window * AudioData.SampleRate);
        var raw = new List<ClosedRange>();
        foreach (Voice v in voices)
        {
            double gain = Math.Pow(10, v.GainDB / 20);
            // Gain scales the threshold instead of the samples, so a -6 dB voice (gain about 0.5)
            // needs samples twice as loud to count. The Max keeps a gain of zero from dividing by
            // zero.
            double level = Math.Pow(10, thresholdDB / 20) / Math.Max(gain, 1e-9);
            // Compare sums of squares rather than RMS so the threshold is one multiplication, not
            // one sqrt per window. Multiplied by 2 because the energy is found by squaring and summing BOTH
            // channels, so for a mono voice (which stores its one channel twice) RMS is sqrt((L²+R²)/(2N)):
            // without the 2 a -20 dB threshold would fire on -23 dB.
            float thresholdSq = (float)(level * level * 2.0);
            int total = v.Audio.Count;
            float[] left = v.Audio.Left, right = v.Audio.Right;
            for (int pos = 0; pos < total; pos += n)
            {
                int length = Math.Min(n, total - pos);
                ReadOnlySpan<float> l = left.AsSpan(pos, length), r = right.AsSpan(pos, length);
                float sumSq = SumOfSquares(l) + SumOfSquares(r);
                // The last window can be shorter than n, so dividing by its own length keeps its
                // average comparable to full windows.
                if (sumSq / length > thresholdSq)
                {
                    double t0 = v.Start + pos / (double)AudioData.SampleRate;
                    raw.Add(new ClosedRange(t0, t0 + length / (double)AudioData.SampleRate));
                }
            }
        }
        // Regions from different voices arrive interleaved, and the merge below only works on them
        // sorted by start.
        raw.Sort((a, b) => a.Lower.CompareTo(b.Lower));
        var merged = new List<ClosedRange>();
        foreach (ClosedRange r in raw)
        {
            // The Max is needed because one voice's region can end after a later-starting region
            // from another voice ends.
            if (merged.Count > 0 && r.Lower - merged[^1].Upper < hold)
                merged[^1] = new ClosedRange(merged[^1].Lower, Math.Max(merged[^1].Upper, r.Upper));
            else merged.Add(r);
        }
        return merged;
    }

    /// <summary>Sum of squared samples, accumulated in double and returned as a float.</summary>
    private static float SumOfSquares(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        // Accumulating in double limits rounding across thousands of samples.
        foreach (float x in samples) sum += x * x;
        return (float)sum;
    }

    /// <summary>
    /// Down, hold, up at each region, staying at 0 dB elsewhere. The outer points lie at the fades'
    /// start and end rather than the regions'. Regions whose fades would overlap are merged first, so
    /// points never come out of order. At most 499 regions are turned into points, four each, and the
    /// result is cropped to the clip.
    /// </summary>
    public static ImmutableArray<AutomationPoint> Keyframes(IReadOnlyList<ClosedRange> regions,
        double clipStart, double clipDuration, AutoDuckSettings settings)
    {
        double fadeDown = Math.Max(0, settings.FadeDownMS) / 1000, fadeUp = Math.Max(0, settings.FadeUpMS) / 1000;
        // Depth is clamped between the automation volume floor and 0 dB, so a positive setting
        // never boosts.
        double depth = Math.Min(0, Math.Max(Automation.VolumeRange.Lower, settings.DuckDB));
        // Merge regions whose fades would overlap first, so the point count below reflects the
        // envelope actually drawn rather than every speech region there happens to be and so an
        // overlapping pair can never be drawn with points out of order.
        var merged = new List<ClosedRange>();
        foreach (ClosedRange region in regions)
        {
            double start = region.Lower - clipStart, end = region.Upper - clipStart;
            // Drop regions whose fades lie wholly outside the clip. Times are now relative to the
            // clip start.
            if (end + fadeUp <= 0 || start - fadeDown >= clipDuration) continue;
            // This test assumes regions arrive sorted by start, as SpeechRegions returns them.
            // Regions merge once the up-fade of one would reach the down-fade of the next.
            if (merged.Count > 0 && start - fadeDown <= merged[^1].Upper + fadeUp)
                merged[^1] = new ClosedRange(merged[^1].Lower, Math.Max(merged[^1].Upper, end));
            else merged.Add(new ClosedRange(start, end));
        }
        var builder = ImmutableArray.CreateBuilder<AutomationPoint>();
        // 499 regions at four points each gives at most 1996 points.
        foreach (ClosedRange region in merged.Take(499))
        {
            builder.Add(new AutomationPoint(region.Lower - fadeDown, 0));
            builder.Add(new AutomationPoint(region.Lower, depth));
            builder.Add(new AutomationPoint(region.Upper, depth));
            builder.Add(new AutomationPoint(region.Upper + fadeUp, 0));
        }
        // The Max keeps a negative duration from making an inverted crop range.
        return Automation.Cropped(builder.ToImmutable(), new ClosedRange(0, Math.Max(0, clipDuration)));
    }
}
