using System.Collections.Immutable;
using WaveStudio.Core.IO;

namespace WaveStudio.Core.Model;

/// <summary>
/// Clip envelopes: breakpoints in seconds from the clip's start, sorted by time, joined by straight
/// lines and held flat before the first and after the last point. Volume points are in dB, pan
/// points run from -1 (left) to 1 (right).
/// </summary>
public static class Automation
{
    /// <summary>The volume envelope's dB range, the same as the gain faders'.</summary>
    public static ClosedRange VolumeRange { get; } = new(-60, 12);

    /// <summary>The pan envelope's range, from full left to full right.</summary>
    public static ClosedRange PanRange { get; } = new(-1, 1);

    /// <summary>
    /// The part of an envelope inside a window, in the window's own time. Where points lie beyond
    /// an edge, a point carrying the envelope's value there is added at that edge, so the kept
    /// stretch sounds as before: points 0 s at 0 dB and 2 s at -20 dB cropped to 1–2 s give 0 s at
    /// -10 dB and 1 s at -20 dB.
    /// </summary>
    public static ImmutableArray<AutomationPoint> Cropped(ImmutableArray<AutomationPoint> points, ClosedRange window)
    {
        if (points.IsDefaultOrEmpty) return ImmutableArray<AutomationPoint>.Empty;
        var builder = ImmutableArray.CreateBuilder<AutomationPoint>(points.Length + 2);
        // A point exactly on an edge already fixes the value there.
        if (points[0].Time < window.Lower && !points.Any(p => p.Time == window.Lower))
            builder.Add(new AutomationPoint(0, ValueAt(points.AsSpan(), window.Lower)));
        foreach (var point in points)
            if (window.Contains(point.Time)) builder.Add(point with { Time = point.Time - window.Lower });
        if (points[^1].Time > window.Upper && !points.Any(p => p.Time == window.Upper))
            builder.Add(new AutomationPoint(window.Length, ValueAt(points.AsSpan(), window.Upper)));
        return builder.ToImmutable();
    }

    /// <summary>
    /// Puts an edited visible envelope (window time) back into the stored untrimmed one (source
    /// time): the stored points outside the window stay, the visible ones replace those inside.
    /// Where stored points lie beyond an edge, the visible envelope's value is pinned at that edge,
    /// so the window keeps sounding as edited. An emptied visible envelope empties the whole one.
    /// </summary>
    public static ImmutableArray<AutomationPoint> Restored(ImmutableArray<AutomationPoint> visible, ImmutableArray<AutomationPoint> stored, ClosedRange window)
    {
        if (visible.IsDefaultOrEmpty) return ImmutableArray<AutomationPoint>.Empty;
        var outer = stored.IsDefault ? ImmutableArray<AutomationPoint>.Empty : stored;
        var builder = ImmutableArray.CreateBuilder<AutomationPoint>();
        builder.AddRange(outer.Where(p => p.Time < window.Lower));
        if (builder.Count > 0 && visible[0].Time > 0)
            builder.Add(new AutomationPoint(window.Lower, visible[0].Value));
        // Clamping to the window keeps the order against the stored points after it.
        foreach (var point in visible)
            builder.Add(point with { Time = Math.Min(window.Upper, point.Time + window.Lower) });
        var after = outer.Where(p => p.Time > window.Upper).ToList();
        if (after.Count > 0 && builder[^1].Time < window.Upper)
            builder.Add(new AutomationPoint(window.Upper, visible[^1].Value));
        builder.AddRange(after);
        return builder.ToImmutable();
    }

    /// <summary>
    /// Follows an edit that replaced the selection with newLength seconds of audio: points before
    /// it stay, points inside are stretched over the new length and points after it move by the
    /// change in length. An empty selection (a paste) moves the points from its time on.
    /// </summary>
    public static ImmutableArray<AutomationPoint> Replacing(ImmutableArray<AutomationPoint> points, ClosedRange selection, double newLength)
    {
        if (points.IsDefaultOrEmpty) return ImmutableArray<AutomationPoint>.Empty;
        var shift = newLength - selection.Length;
        var scale = selection.Length > 0 ? newLength / selection.Length : 0;
        return [.. points.Select(p => p with
        {
            Time = p.Time < selection.Lower ? p.Time
                : p.Time >= selection.Upper ? p.Time + shift
                : selection.Lower + (p.Time - selection.Lower) * scale,
        })];
    }

    /// <summary>The rules a stored envelope must meet, the same as a project file's.</summary>
    public static bool IsValid(ImmutableArray<AutomationPoint> points, ClosedRange range)
        => ProjectIO.AutomationIsValid(points, range);

    /// <summary>
    /// The envelope's value for each clip frame in [from, to), written from output[0]. Volume
    /// (scalar) is interpolated in dB and written as linear gain, -6 dB giving about 0.501; pan is
    /// written as it is. An empty envelope gives unity gain or centre pan.
    /// </summary>
    public static void Fill(ReadOnlySpan<AutomationPoint> points, int from, int to, bool scalar, Span<float> output)
    {
        var count = to - from;
        if (count <= 0) return;
        if (points.IsEmpty) { output[..count].Fill(scalar ? 1f : 0f); return; }
        var rate = (double)SampleRate.Mix;
        // next is the first point after the current time; it only moves forward.
        var next = Next(points, from / rate);
        for (var i = 0; i < count; i++)
        {
            var time = (from + i) / rate;
            while (next < points.Length && points[next].Time <= time) next++;
            var value = Interpolated(points, next, time);
            output[i] = scalar ? (float)Math.Pow(10, value / 20) : (float)value;
        }
    }

    /// <summary>
    /// Multiplies the gains of clip frames [from, to) of a clip of count frames by its fades: the
    /// fade-in rises from silence over its first fadeIn frames, the fade-out falls to silence at
    /// its last frame. Linear is a straight line, Logarithmic a quarter sine that rises fast (so
    /// two crossing fades keep their power), Cosine an S-curve.
    /// </summary>
    public static void ApplyFades(int from, int to, int count, int fadeIn, int fadeOut, FadeCurve fadeInCurve, FadeCurve fadeOutCurve, Span<float> gains)
    {
        for (var frame = Math.Max(from, 0); frame < Math.Min(to, fadeIn); frame++)
            gains[frame - from] *= (float)Shape(fadeInCurve, frame / (double)fadeIn);
        for (var frame = Math.Max(from, count - fadeOut); frame < Math.Min(to, count); frame++)
            gains[frame - from] *= (float)Shape(fadeOutCurve, (count - 1 - frame) / (double)fadeOut);
    }

    /// <summary>
    /// Adds a point after any at the same or an earlier time, so the list stays sorted, and returns
    /// its index.
    /// </summary>
    public static int Insert(AutomationPoint point, ref ImmutableArray<AutomationPoint> points)
    {
        var index = Next(points.AsSpan(), point.Time);
        points = points.Insert(index, point);
        return index;
    }

    /// <summary>
    /// Moves the point at index: the value is clamped to the range, the time to the clip's
    /// duration and then between its neighbours, so the point keeps its index. An index outside
    /// the list changes nothing.
    /// </summary>
    public static void Move(int index, AutomationPoint point, ref ImmutableArray<AutomationPoint> points, ClosedRange range, double duration)
    {
        if (index < 0 || index >= points.Length) return;
        var time = Math.Min(duration, Math.Max(0, point.Time));
        if (index > 0) time = Math.Max(points[index - 1].Time, time);
        if (index < points.Length - 1) time = Math.Min(points[index + 1].Time, time);
        points = points.SetItem(index, new AutomationPoint(time, Math.Min(range.Upper, Math.Max(range.Lower, point.Value))));
    }

    /// <summary>The index of the first point later than time.</summary>
    static int Next(ReadOnlySpan<AutomationPoint> points, double time)
    {
        int lower = 0, upper = points.Length;
        while (lower < upper)
        {
            var middle = (lower + upper) / 2;
            if (points[middle].Time <= time) lower = middle + 1; else upper = middle;
        }
        return lower;
    }

    /// <summary>The value at time, with next the first point later than it.</summary>
    static double Interpolated(ReadOnlySpan<AutomationPoint> points, int next, double time)
    {
        if (next == 0) return points[0].Value;
        if (next == points.Length) return points[^1].Value;
        var (a, b) = (points[next - 1], points[next]);
        // a.Time <= time < b.Time, so the span is never zero.
        return a.Value + (b.Value - a.Value) * (time - a.Time) / (b.Time - a.Time);
    }

    static double ValueAt(ReadOnlySpan<AutomationPoint> points, double time) => Interpolated(points, Next(points, time), time);

    /// <summary>The rising gain of a fade shape at position x from 0 to 1; the timeline draws fades with it.</summary>
    public static double Shape(FadeCurve curve, double x) => curve switch
    {
        FadeCurve.Logarithmic => Math.Sin(x * Math.PI / 2),
        FadeCurve.Cosine => (1 - Math.Cos(x * Math.PI)) / 2,
        _ => x,
    };
}
