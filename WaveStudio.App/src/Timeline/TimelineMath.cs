using WaveStudio.App.Logic;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;

namespace WaveStudio.App.Timeline;

/// <summary>
/// The timeline's geometry: where clips, fades, envelopes, beats and ruler ticks fall in pixels,
/// and which clip part a point hits. Inside a row the clip body leaves 9 px above and below; the
/// fades and envelopes span that body.
/// </summary>
public static class TimelineMath
{
    /// <summary>The inset of the clip body from the top and bottom of its row.</summary>
    public const double Inset = 9;
    /// <summary>The distance from the body's top at which the fade handles sit.</summary>
    public const double HandleDrop = 6;
    /// <summary>How near, in pixels, a handle or envelope point catches the pointer.</summary>
    public const double PointReach = 6;
    /// <summary>How near, in pixels, an envelope line catches the pointer.</summary>
    public const double LineReach = 4;
    /// <summary>The least space between two labelled ruler ticks.</summary>
    public const double RulerSpacing = 90;
    /// <summary>The least space between two beat lines.</summary>
    public const double BeatSpacing = 8;

    /// <summary>The horizontal zoom, as shown beside the zoom buttons: "×1", "×2.5".</summary>
    public static string ZoomLabel(double zoom) => "×" + PanelText.F(zoom);

    /// <summary>The tempo on the tempo button: "120 BPM", "92.5 BPM".</summary>
    public static string TempoLabel(double tempo) => PanelText.F(tempo) + " BPM";

    /// <summary>
    /// How much of a level meter a linear peak fills: decibels from −60 to 0 spread evenly, so
    /// −6 dBFS fills 90 %; silence and anything under −60 dBFS fill nothing.
    /// </summary>
    public static double MeterFraction(float level)
    {
        if (!(level > 0)) return 0;
        return Math.Clamp((20 * Math.Log10(level) + 60) / 60, 0, 1);
    }

    /// <summary>
    /// The x of every bar line and of the eighth-note lines between them across a timeline of the
    /// given duration and width. Eighths are left out when they would crowd closer than
    /// <see cref="BeatSpacing"/>; then beats are, then bars.
    /// </summary>
    public static (IReadOnlyList<double> Bars, IReadOnlyList<double> Eighths) BeatLines(BeatGrid grid, double duration, double width)
    {
        var bars = new List<double>();
        var eighths = new List<double>();
        if (!(duration > 0) || !(width > 0)) return (bars, eighths);
        var pps = width / duration;
        // The finest division that keeps its lines apart: eighths (half beats), beats, or none.
        var perBeat = grid.SecondsPerBeat / 2 * pps >= BeatSpacing ? 2 : grid.SecondsPerBeat * pps >= BeatSpacing ? 1 : 0;
        if (grid.SecondsPerBar * pps < BeatSpacing) return (bars, eighths);
        var perBar = grid.BeatsPerBar * Math.Max(1, perBeat);
        var step = grid.SecondsPerBar / perBar;
        for (var i = 0; i * step <= duration; i++)
        {
            var x = i * step * pps;
            if (i % perBar == 0) bars.Add(x);
            else if (perBeat > 0) eighths.Add(x);
        }
        return (bars, eighths);
    }

    /// <summary>The x of a clip's start.</summary>
    public static double ClipX(Track clip, TimeScale scale) => scale.X(clip.Start);

    /// <summary>A clip's width in pixels.</summary>
    public static double ClipWidth(Track clip, TimeScale scale) => clip.Audio.Duration * scale.PixelsPerSecond;

    /// <summary>
    /// A fade's gain line between <paramref name="top"/> (full gain) and <paramref name="bottom"/>
    /// (silence). A fade-in starts at <paramref name="edge"/> and runs right; a fade-out ends
    /// there, so <paramref name="edge"/> is the clip's start or end.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> FadeCurve(WaveStudio.Core.Model.FadeCurve curve, bool rising, double edge, double width,
        double top, double bottom)
    {
        // About one point every two pixels, and at least a few for a short fade.
        var count = Math.Max(8, (int)Math.Ceiling(width / 2));
        var points = new List<(double X, double Y)>(count + 1);
        var left = rising ? edge : edge - width;
        for (var i = 0; i <= count; i++)
        {
            var t = i / (double)count;
            var gain = Automation.Shape(curve, rising ? t : 1 - t);
            points.Add((left + t * width, bottom - gain * (bottom - top)));
        }
        return points;
    }

    private static ClosedRange Range(bool pan) => pan ? Automation.PanRange : Automation.VolumeRange;

    /// <summary>
    /// The y of an envelope value in its row: volume from its lowest at the body's bottom to its
    /// highest at the top; pan from left at the top to right at the bottom.
    /// </summary>
    public static double EnvelopeY(double value, bool pan, double rowHeight)
    {
        var range = Range(pan);
        var fraction = (Math.Clamp(value, range.Lower, range.Upper) - range.Lower) / (range.Upper - range.Lower);
        var top = Inset;
        var bottom = rowHeight - Inset;
        return pan ? top + fraction * (bottom - top) : bottom - fraction * (bottom - top);
    }

    /// <summary>The envelope value at a y in its row, kept in the envelope's range.</summary>
    public static double EnvelopeValue(double y, bool pan, double rowHeight)
    {
        var range = Range(pan);
        var top = Inset;
        var bottom = rowHeight - Inset;
        var fraction = Math.Clamp((y - top) / Math.Max(1, bottom - top), 0, 1);
        if (!pan) fraction = 1 - fraction;
        return range.Lower + fraction * (range.Upper - range.Lower);
    }

    /// <summary>
    /// An envelope's line across its clip, in clip coordinates: flat at the first and last points'
    /// values beyond them, and flat at 0 (unity volume, centre pan) without points.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> EnvelopeLine(Track clip, bool pan, double pixelsPerSecond, double rowHeight)
    {
        var points = pan ? clip.PanEnvelope : clip.VolumeEnvelope;
        var width = clip.Audio.Duration * pixelsPerSecond;
        if (points.IsDefaultOrEmpty)
        {
            var y = EnvelopeY(0, pan, rowHeight);
            return [(0, y), (width, y)];
        }
        var line = new List<(double X, double Y)>(points.Length + 2) { (0, EnvelopeY(points[0].Value, pan, rowHeight)) };
        foreach (var point in points)
            line.Add((point.Time * pixelsPerSecond, EnvelopeY(point.Value, pan, rowHeight)));
        line.Add((width, EnvelopeY(points[^1].Value, pan, rowHeight)));
        return line;
    }

    /// <summary>
    /// The centre of a fade's handle, in clip coordinates: at the fade's inner end near the body's
    /// top, kept off the clip's edge so a fade of zero length can still be grabbed.
    /// </summary>
    public static (double X, double Y) FadeHandleCenter(Track clip, bool fadeIn, double pixelsPerSecond)
    {
        var (inFrames, outFrames) = clip.FadeFrames;
        var width = clip.Audio.Duration * pixelsPerSecond;
        var y = Inset + HandleDrop;
        return fadeIn
            ? (Math.Max(PointReach, inFrames / (double)SampleRate.Mix * pixelsPerSecond), y)
            : (Math.Min(width - PointReach, width - outFrames / (double)SampleRate.Mix * pixelsPerSecond), y);
    }

    /// <summary>The fade length, in seconds, a handle dragged to a clip x gives; never negative.</summary>
    public static double FadeSeconds(Track clip, bool fadeIn, double localX, double pixelsPerSecond)
    {
        var pps = Math.Max(1e-9, pixelsPerSecond);
        var width = clip.Audio.Duration * pps;
        return Math.Max(0, (fadeIn ? localX : width - localX) / pps);
    }

    /// <summary>The time inside a clip at a clip x, kept within the clip.</summary>
    public static double ClipTime(Track clip, double localX, double pixelsPerSecond) =>
        Math.Clamp(localX / Math.Max(1e-9, pixelsPerSecond), 0, clip.Audio.Duration);

    /// <summary>The row under a y, or null above the first row or below the last.</summary>
    public static int? RowAt(double y, double rowHeight, int rowCount)
    {
        if (!(rowHeight > 0) || !(y >= 0)) return null;
        var row = (int)Math.Floor(y / rowHeight);
        return row < rowCount ? row : null;
    }

    /// <summary>
    /// The clip part under a canvas point, or null between clips. Clips drawn later lie on top and
    /// win. On a clip, the fade handles come first, then — when the envelopes are shown and
    /// editable — their points and lines, then the body with its trim edges.
    /// </summary>
    public static ClipHit? HitTest(IReadOnlyList<(Track Clip, int Row)> placements, double x, double y, HitOptions options)
    {
        var pps = options.Scale.PixelsPerSecond;
        var rh = options.RowHeight;
        for (var i = placements.Count - 1; i >= 0; i--)
        {
            var (clip, row) = placements[i];
            var width = ClipWidth(clip, options.Scale);
            var lx = x - ClipX(clip, options.Scale);
            var ly = y - row * rh;
            if (lx < 0 || lx > width || ly < Inset || ly > rh - Inset) continue;

            foreach (var fadeIn in new[] { true, false })
            {
                var (hx, hy) = FadeHandleCenter(clip, fadeIn, pps);
                if (Math.Abs(lx - hx) <= PointReach && Math.Abs(ly - hy) <= PointReach)
                    return new ClipHit(clip, row, fadeIn ? ClipPart.FadeIn : ClipPart.FadeOut);
            }

            if (options.ShowEnvelopes && options.EnvelopesEditable
                && LaneLayout.EnvelopeHitSpan(width, options.Trim).Contains(lx))
            {
                foreach (var pan in new[] { false, true })
                {
                    var points = pan ? clip.PanEnvelope : clip.VolumeEnvelope;
                    for (var p = 0; p < points.Length; p++)
                        if (Math.Abs(lx - points[p].Time * pps) <= PointReach
                            && Math.Abs(ly - EnvelopeY(points[p].Value, pan, rh)) <= PointReach)
                            return new ClipHit(clip, row, pan ? ClipPart.PanPoint : ClipPart.VolumePoint, p);
                }
                foreach (var pan in new[] { false, true })
                    if (Math.Abs(ly - LineY(EnvelopeLine(clip, pan, pps, rh), lx)) <= LineReach)
                        return new ClipHit(clip, row, pan ? ClipPart.PanLine : ClipPart.VolumeLine);
            }

            var edge = options.Trim ? LaneLayout.TrimEdge(lx, ly, width, rh) : null;
            return new ClipHit(clip, row, ClipPart.Body, -1, edge);
        }
        return null;
    }

    /// <summary>The y of a polyline at an x, between the two points around it.</summary>
    private static double LineY(IReadOnlyList<(double X, double Y)> line, double x)
    {
        for (var i = 1; i < line.Count; i++)
        {
            var (x0, y0) = line[i - 1];
            var (x1, y1) = line[i];
            if (x <= x1) return x1 > x0 ? y0 + (y1 - y0) * (x - x0) / (x1 - x0) : y1;
        }
        return line[^1].Y;
    }

    /// <summary>The nice steps a ruler chooses from, in seconds.</summary>
    private static readonly double[] steps =
        [0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1200, 1800, 3600];

    /// <summary>
    /// The ruler's labelled ticks and the small ticks between them across a timeline of the given
    /// duration and width: the finest step that keeps labels <see cref="RulerSpacing"/> apart —
    /// bars and beats for the bars format, whole seconds, minutes and their fractions otherwise.
    /// </summary>
    public static (IReadOnlyList<(double X, string Label)> Majors, IReadOnlyList<double> Minors) RulerTicks(
        double duration, double width, TimeFormat format, BeatGrid grid)
    {
        var majors = new List<(double X, string Label)>();
        var minors = new List<double>();
        if (!(duration > 0) || !(width > 0)) return (majors, minors);
        var pps = width / duration;
        double step;
        int divisions;
        if (format == TimeFormat.Bars)
        {
            // Quarter and half beats, beats, then bars doubling: 1, 2, 4… bars.
            var beat = grid.SecondsPerBeat;
            var candidates = new List<(double Step, int Divisions)> { (beat / 4, 1), (beat / 2, 2), (beat, 2) };
            for (var bars = 1; bars <= 1024; bars *= 2)
                candidates.Add((grid.SecondsPerBar * bars, bars == 1 ? grid.BeatsPerBar : 4));
            (step, divisions) = candidates.FirstOrDefault(c => c.Step * pps >= RulerSpacing, candidates[^1]);
        }
        else
        {
            step = steps.FirstOrDefault(s => s * pps >= RulerSpacing, steps[^1]);
            // Steps of 1, 10, 100… split in tenths would crowd, so into fifths; 2s in fourths,
            // 5s, 15s and 30s in fifths or thirds.
            var mantissa = step / Math.Pow(10, Math.Floor(Math.Log10(step) + 1e-9));
            divisions = Math.Abs(mantissa - 2) < 1e-6 ? 4 : Math.Abs(mantissa - 1.5) < 1e-6 ? 3 : 5;
        }
        var count = (int)Math.Floor(duration / step + 1e-9);
        for (var i = 0; i <= count; i++)
        {
            var time = i * step;
            majors.Add((time * pps, TimeFormatter.RulerLabel(time, step, format, grid)));
            for (var d = 1; d < divisions; d++)
            {
                var minor = time + d * step / divisions;
                if (minor <= duration) minors.Add(minor * pps);
            }
        }
        return (majors, minors);
    }
}
