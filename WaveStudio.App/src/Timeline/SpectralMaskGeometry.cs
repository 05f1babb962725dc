/*
 * Turns a spectral mask into one fill geometry and an optional extent rectangle, using a
 * caller-supplied time-to-x function and a frequency-to-y mapping over the band from top to bottom
 * in the current SpectralScale. Build walks the regions in order and converts each rectangle,
 * stroke or polygon into a shape. Additive shapes are unioned, and eraser shapes are subtracted
 * only from what has accumulated so far, so region order matters. Strokes and polygons recorded on
 * a different frequency scale are sampled densely, so that their outlines bend to follow the
 * current scale. Fill and ExtentPen are shared paint for drawing the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using WaveStudio.Core.Spectral;

namespace WaveStudio.App.Timeline;

/// <summary>
/// Builds the fill geometry and the extent rectangle of a spectral mask in view coordinates.
/// </summary>
public static class SpectralMaskGeometry
{
    public static readonly IBrush Fill = new SolidColorBrush(Theme.Palette.Accent, 0.42);
    public static readonly IPen ExtentPen = new Pen(new SolidColorBrush(Colors.White, 0.45),
        dashStyle: new DashStyle(new[] { 3d, 3d }, 0));

    public static (Geometry? Geometry, Rect? Extent) Build(SpectralMask mask, Func<double, double> x,
        double pixelsPerSecond, double top, double bottom, SpectralScale scale)
    {
        // The negated comparisons also reject NaN, so a zero, negative or NaN pixels-per-second
        // value, or an empty or inverted band, yields no geometry at all.
        if (!(pixelsPerSecond > 0) || !(bottom > top)) return (null, null);
        Geometry? hatch = null;
        double y(double f) => SpectralScaleInfo.Y(scale, f, top, bottom);

        foreach (var region in mask.Regions)
        {
            Geometry? shape;
            switch (region.Shape)
            {
                case SpectralShape.Rectangle rectangle:
                    // The top edge comes from the maximum frequency because higher frequencies map
                    // to smaller y, and Max(1) keeps a degenerate region at least one pixel in
                    // size.
                    shape = new RectangleGeometry(new Rect(
                        x(rectangle.Time.Start),
                        y(rectangle.Frequency.Max),
                        Math.Max(1, x(rectangle.Time.End) - x(rectangle.Time.Start)),
                        Math.Max(1, y(rectangle.Frequency.Min) - y(rectangle.Frequency.Max))));
                    break;
                // This guarded case must stay ahead of the plain Stroke case, which would
                // otherwise catch every stroke.
                case SpectralShape.Stroke stroke when stroke.Scale != scale:
                    shape = ForeignStroke(stroke, x, y);
                    break;
                case SpectralShape.Stroke stroke:
                    shape = Stroke(stroke, x, y, pixelsPerSecond, top, bottom);
                    break;
                case SpectralShape.Polygon polygon:
                    shape = Polygon(polygon, x, y, scale);
                    break;
                default:
                    shape = null;
                    break;
            }
            if (shape is null) continue;
            if (region.Erase)
            {
                // An eraser region only cuts into fill that already exists.
                if (hatch is not null) hatch = new CombinedGeometry(GeometryCombineMode.Exclude, hatch, shape);
            }
            else hatch = hatch is null
                ? shape
                : new CombinedGeometry(GeometryCombineMode.Union, hatch, shape);
        }

        // The extent is computed from the mask's own time and frequency range, independent of any
        // regions that were erased.
        Rect? extentRect = mask.Extent is var (e, f)
            ? new Rect(x(e.Start), y(f.Max), Math.Max(1, x(e.End) - x(e.Start)), Math.Max(1, y(f.Min) - y(f.Max)))
            : null;
        return (hatch, extentRect);
    }

    // Normalized ellipse geometry: one x unit and one scale-position unit are the same
    // geometric distance in either orientation.
    static Geometry? Stroke(SpectralShape.Stroke s, Func<double, double> x, Func<double, double> y,
        double pixelsPerSecond, double top, double bottom)
    {
        var rx = s.RadiusTime * pixelsPerSecond;
        // RadiusPosition is a fraction of the band height: 0.05 on a 200-pixel band gives ry = 10.
        var ry = s.RadiusPosition * (bottom - top);
        if (!(rx > 0) || !(ry > 0) || s.Points.IsDefaultOrEmpty) return null;
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            var first = s.Points[0];
            context.BeginFigure(new Point(x(first.Time) / rx, y(first.Frequency) / ry), false);
            if (s.Points.Length == 1)
                context.LineTo(new Point(x(first.Time) / rx + 0.0001, y(first.Frequency) / ry));
            foreach (var point in s.Points.Skip(1))
                context.LineTo(new Point(x(point.Time) / rx, y(point.Frequency) / ry));
            context.EndFigure(false);
        }
        // In the divided space the brush ellipse is a unit circle, so a pen 2 units wide
        // (half-width 1) with round caps traces it. Scaling back by (rx, ry) turns that half-width
        // into rx horizontally and ry vertically.
        var widened = path.GetWidenedGeometry(new Pen(Brushes.White, 2.0, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round));
        return widened is null ? null : Transformed(widened, Matrix.CreateScale(rx, ry));
    }

    static Geometry Transformed(Geometry geometry, Matrix matrix)
    {
        // The transform is set on a clone rather than on the geometry that was passed in.
        var clone = geometry.Clone();
        clone.Transform = new MatrixTransform(matrix);
        return clone;
    }

    // A stroke drawn on another frequency scale: each segment is normalized by the brush radii in the
    // stroke's own scale, outlined as a stadium of two sixteen-step half circles, and densely sampled
    // so the outline follows the current scale.
    static Geometry? ForeignStroke(SpectralShape.Stroke s, Func<double, double> x, Func<double, double> y)
    {
        if (!(s.RadiusTime > 0) || !(s.RadiusPosition > 0) || s.Points.IsDefaultOrEmpty) return null;
        // Dividing the time by RadiusTime and the scale position by RadiusPosition makes the brush
        // a unit circle in the stroke's own scale.
        var normalized = s.Points.Select(p => (
            time: p.Time / s.RadiusTime,
            position: SpectralScaleInfo.Position(s.Scale, p.Frequency) / s.RadiusPosition)).ToList();
        // A single point becomes a zero-length segment whose stadium collapses to a circle around
        // that point.
        var segments = normalized.Count == 1
            ? new List<((double time, double position) a, (double time, double position) b)> { (normalized[0], normalized[0]) }
            : normalized.Zip(normalized.Skip(1)).ToList();
        Point point((double time, double position) p) => new(x(p.time * s.RadiusTime),
            y(SpectralScaleInfo.Frequency(s.Scale, p.position * s.RadiusPosition)));
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            // NonZero lets the overlapping stadiums of consecutive segments fill as one area
            // instead of cancelling where they cross.
            context.SetFillRule(FillRule.NonZero);
            foreach (var (a, b) in segments)
            {
                var angle = Math.Atan2(b.position - a.position, b.time - a.time);
                var loop = new List<(double time, double position)>();
                // Theta decreases by π in 16 steps around each centre, from angle+π/2 around b and
                // then from angle−π/2 around a. That gives 34 outline points forming the two round
                // ends of the stadium, joined by their straight sides.
                foreach (var (center, start) in new[] {
                    (b, angle + Math.PI / 2), (a, angle - Math.PI / 2) })
                    for (var step = 0; step <= 16; step++)
                    {
                        var theta = start - step / 16d * Math.PI;
                        loop.Add((center.time + Math.Cos(theta), center.position + Math.Sin(theta)));
                    }
                context.BeginFigure(point(loop[0]), true);
                for (var i = 0; i < loop.Count; i++)
                {
                    var p = loop[i];
                    // The modulo wraps the last point back to the first, closing the outline.
                    var next = loop[(i + 1) % loop.Count];
                    // Each outline edge is cut into one step per 0.25 normalized units (an edge 1
                    // unit long gets 4 steps), and each sub-point is mapped through point() into
                    // the current scale, so straight edges can curve.
                    var density = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((next.time - p.time) * (next.time - p.time)
                        + (next.position - p.position) * (next.position - p.position)) / 0.25));
                    for (var k = 1; k <= density; k++)
                    {
                        var f = k / (double)density;
                        context.LineTo(point((p.time + (next.time - p.time) * f,
                            p.position + (next.position - p.position) * f)));
                    }
                }
                context.EndFigure(true);
            }
        }
        return path;
    }

    static Geometry? Polygon(SpectralShape.Polygon p, Func<double, double> x, Func<double, double> y, SpectralScale scale)
    {
        if (p.Points.IsDefaultOrEmpty) return null;
        // With fewer than three points the shape is an open polyline, which is widened into a
        // 1.5-pixel band on return.
        var closed = p.Points.Length >= 3;
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            // EvenOdd leaves the areas of a self-crossing polygon that are covered twice unfilled.
            context.SetFillRule(FillRule.EvenOdd);
            var first = p.Points[0];
            context.BeginFigure(new Point(x(first.Time), y(first.Frequency)), closed);
            // Appending the first point draws the closing edge with the same interpolation as the
            // other edges.
            var remaining = closed ? p.Points.Skip(1).Append(first) : p.Points.Skip(1);
            var previous = first;
            foreach (var point in remaining)
            {
                var source = previous;
                // When the scale differs, each edge is split into 24 steps interpolated in the
                // polygon's own scale position and converted back to frequency. The edge is
                // therefore straight in its original scale and curved on screen, while time is
                // interpolated linearly.
                var density = p.Scale == scale ? 1 : 24;
                var start = SpectralScaleInfo.Position(p.Scale, source.Frequency);
                var end = SpectralScaleInfo.Position(p.Scale, point.Frequency);
                for (var k = 1; k <= density; k++)
                {
                    var f = k / (double)density;
                    // With a single step the endpoint frequency is used directly, avoiding a
                    // position-to-frequency round trip.
                    var frequency = density == 1 ? point.Frequency
                        : SpectralScaleInfo.Frequency(p.Scale, start + (end - start) * f);
                    context.LineTo(new Point(x(source.Time + (point.Time - source.Time) * f), y(frequency)));
                }
                previous = point;
            }
            context.EndFigure(closed);
        }
        return closed ? path : path.GetWidenedGeometry(new Pen(Brushes.White, 1.5));
    }
}
