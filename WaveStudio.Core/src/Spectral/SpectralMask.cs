namespace WaveStudio.Core.Spectral;

/// <summary>
/// The exact mask a repair acts on: an ordered stack of additions
/// (value 1) and erase strokes (0) in TIME × scale POSITION space.
///
/// A SpectralMask tells which (frame, bin)s are selected. Paint order
/// decides: the last region containing a point wins.
/// Rasterize is the engine's consumption format.
///
/// Coordinates are raw time (seconds) × scale position (as
/// <see cref="SpectralScaleInfo"/> maps), matching
/// <see cref="SpectralShape.Bounds"/>. They're resolution-independent, so
/// rasterizing the same mask over DIFFERENT frame grids stays comparable.
/// </summary>
public sealed record SpectralMask(
    System.Collections.Immutable.ImmutableArray<SpectralRegion> Regions)
{
    /// <summary>Empty mask: no regions.</summary>
    public SpectralMask() : this(System.Collections.Immutable.ImmutableArray<SpectralRegion>.Empty) { }

    /// <summary>Caps on the number of regions in a mask and of points in
    /// a shape.</summary>
    public const int MaxRegions = 256, MaxPoints = 4096;

    /// <summary>Equality compares the regions element by element, in
    /// order, with the default comparer.</summary>
    public bool Equals(SpectralMask? other) =>
        other is not null &&
        System.Linq.ImmutableArrayExtensions.SequenceEqual(Regions, other.Regions);

    /// <summary>The region count only: consistent with
    /// <see cref="Equals(SpectralMask?)"/> and never hashes the regions
    /// themselves.</summary>
    public override int GetHashCode() => Regions.Length;

    /// <summary>
    /// Erase regions never shrink Extent, so a mask with additions fully erased is still not empty,
    /// and an erase-only mask is empty.
    /// </summary>
    public bool IsEmpty => Extent == null;

    /// <summary>Bounding box of the painted additions, as (time range,
    /// position range); null when empty.</summary>
    public ((double Start, double End) Time, (double Min, double Max) Position)? Extent
    {
        get
        {
            ((double lo, double hi) time, (double lo, double hi) position)? acc = null;
            // A default ImmutableArray throws when enumerated, so it is read as no regions.
            foreach (var r in Regions.IsDefault ? System.Collections.Immutable.ImmutableArray<SpectralRegion>.Empty : Regions)
            {
                // Only additions widen the box, so Extent can be larger than what stays selected.
                if (r.Erase) continue;
                var box = r.Shape.Bounds;
                if (box == null) continue;
                // Item1 of a box is the time range and Item2 the position range; the first
                // addition seeds the box and later ones only widen it.
                acc = acc is { } a
                    ? ((System.Math.Min(a.time.lo, box.Value.Item1.Item1), System.Math.Max(a.time.hi, box.Value.Item1.Item2)),
                        (System.Math.Min(a.position.lo, box.Value.Item2.Item1), System.Math.Max(a.position.hi, box.Value.Item2.Item2)))
                    : box.Value;
            }
            return acc;
        }
    }

    /// <summary>Point query (exact at the continuous level — rasterization
    /// rounds to grid bins): the last region on top whose shape contains
    /// the point decides (erase → 0), i.e. paint order.</summary>
    public bool Contains(double time, double frequency)
    {
        var on = false;
        foreach (var r in Regions.IsDefault ? System.Collections.Immutable.ImmutableArray<SpectralRegion>.Empty : Regions)
            if (r.Shape.Contains(time, frequency)) on = !r.Erase;
        return on;
    }

    /// <summary>Rasterize onto a frame-major [frame][bin] grid
    /// (row-major, bins innermost) — the engine's consumption format.
    /// <paramref name="frameTimes"/> and <paramref name="binFrequencies"/>
    /// are both ASCENDING. Regions are applied in paint order:
    /// <list type="bullet">
    /// <item>Rectangle — direct fill over its time and frequency ranges.</item>
    /// <item>Stroke — the union of capsules between consecutive spine
    /// points, radius-scaled by
    /// <see cref="SpectralShape.Stroke"/>.RadiusTime and
    /// <see cref="SpectralShape.Stroke"/>.RadiusPosition (ellipse test);
    /// a single point gives one ellipse.</item>
    /// <item>Polygon — per grid frame, the polygon's edge crossings at
    /// that time are sorted and paired; the bins between each pair are
    /// filled.</item>
    /// </list></summary>
    public float[] Rasterize(
        System.Collections.Generic.IReadOnlyList<double> frameTimes,
        System.Collections.Generic.IReadOnlyList<double> binFrequencies)
    {
        var windows = frameTimes.Count; var bins = binFrequencies.Count;
        var result = new float[windows * bins];
        // An empty grid or a default region array gives an all-zero result of the right size.
        if (windows == 0 || bins == 0 || Regions.IsDefault) return result;
        // Arrays are used as they are; other lists are copied once so the binary searches index an
        // array.
        var times = frameTimes as double[] ?? System.Linq.Enumerable.ToArray(frameTimes);
        var frequencies = binFrequencies as double[] ?? System.Linq.Enumerable.ToArray(binFrequencies);
        /* Per-scale position table of the bins, memoized by scale: every
           stroke and polygon compares against the bins' positions. */
        var positions = new System.Collections.Generic.Dictionary<SpectralScale, double[]>();
        double[] PositionsOf(SpectralScale scale)
        {
            if (positions.TryGetValue(scale, out var cached)) return cached;
            var computed = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(frequencies, f => SpectralScaleInfo.Position(scale, f)));
            positions[scale] = computed;
            return computed;
        }

        foreach (var region in Regions)
        {
            // Each region writes its weight over whatever earlier regions wrote, which keeps paint
            // order per bin.
            var w = region.Erase ? 0f : 1f;
            switch (region.Shape)
            {
                case SpectralShape.Rectangle r:
                {
                    var (tLo, tHi) = Indices(times, r.Time.Item1, r.Time.Item2);
                    // Rectangles are matched against the raw bin frequencies, not scale positions.
                    var (fLo, fHi) = Indices(frequencies, r.Frequency.Item1, r.Frequency.Item2);
                    if (fLo >= fHi) break;
                    for (var t = tLo; t < tHi; t++)
                        System.MemoryExtensions.AsSpan(result, t * bins + fLo, fHi - fLo).Fill(w);
                    break;
                }
                case SpectralShape.Stroke s:
                    // The negated comparisons also reject NaN radii, and a zero radius would
                    // divide by zero below.
                    if (s.Points.IsEmpty || !(s.RadiusTime > 0) || !(s.RadiusPosition > 0)) break;
                    /* Bin positions ascend with the bins, so they can be
                       searched. */
                    var positionKeys = PositionsOf(s.Scale);
                    var pointCount = s.Points.Length;
                    var spinePosition = new double[pointCount]; var spineTime = new double[pointCount];
                    for (var i = 0; i < pointCount; i++)
                    {
                        // Dividing by the radii turns the ellipse into a unit circle. With
                        // RadiusTime 0.01 and RadiusPosition 2, an offset of 0.005 s and 1
                        // position gives 0.25 + 0.25 = 0.5, which is inside.
                        spineTime[i] = s.Points[i].Time / s.RadiusTime;
                        spinePosition[i] = SpectralScaleInfo.Position(s.Scale, s.Points[i].Frequency)
                                           / s.RadiusPosition;
                    }
                    /* Per spine span: a capsule of unit radius in radius-scaled
                       space around the segment to the next point. A single-point
                       spine degenerates to the unit disc. */
                    for (var i = 0; i < pointCount; i++)
                    {
                        // The last point has no successor. It is skipped when there are several
                        // points, because the previous capsule already ends in its disc. A lone
                        // point pairs with itself.
                        var j = System.Math.Min(pointCount - 1, i + 1);
                        if (i == j && pointCount > 1) continue;
                        var t0 = spineTime[i]; var f0 = spinePosition[i];
                        var t1 = spineTime[j]; var f1 = spinePosition[j];
                        /* Only the capsule's bounding box is scanned. */
                        var (tLo, tHi) = Indices(times, (System.Math.Min(t0, t1) - 1) * s.RadiusTime,
                            (System.Math.Max(t0, t1) + 1) * s.RadiusTime);
                        var (fLo, fHi) = Indices(positionKeys,
                            (System.Math.Min(f0, f1) - 1) * s.RadiusPosition,
                            (System.Math.Max(f0, f1) + 1) * s.RadiusPosition);
                        if (fLo >= fHi) continue;
                        var dt = t1 - t0; var df = f1 - f0; var len2 = dt * dt + df * df;
                        for (var tIdx = tLo; tIdx < tHi; tIdx++)
                        {
                            var time = times[tIdx] / s.RadiusTime;
                            for (var fIdx = fLo; fIdx < fHi; fIdx++)
                            {
                                var position = positionKeys[fIdx] / s.RadiusPosition;
                                // u is the projection onto the segment, clamped to [0,1] to give
                                // the nearest segment point. Coincident points (len2 = 0) reduce
                                // to the disc around t0.
                                var u = len2 > 0
                                    ? System.Math.Max(0, System.Math.Min(1, ((time - t0) * dt + (position - f0) * df) / len2))
                                    : 0;
                                var qt = time - (t0 + u * dt);
                                var qf = position - (f0 + u * df);
                                if (qt * qt + qf * qf <= 1) result[tIdx * bins + fIdx] = w;
                            }
                        }
                    }
                    break;
                // Polygons with fewer than three points match no case and paint nothing.
                case SpectralShape.Polygon polygon when polygon.Points.Length >= 3:
                {
                    var polyPositions = PositionsOf(polygon.Scale);
                    var vertices = System.Linq.Enumerable.ToArray(
                        System.Linq.ImmutableArrayExtensions.Select(polygon.Points,
                            p => (time: p.Time, position: SpectralScaleInfo.Position(polygon.Scale, p.Frequency))));
                    var (tLo, tHi) = Indices(times,
                        System.Linq.Enumerable.Min(polygon.Points, p => p.Time),
                        System.Linq.Enumerable.Max(polygon.Points, p => p.Time));
                    var cross = new System.Collections.Generic.List<double>();
                    for (var t = tLo; t < tHi; t++)
                    {
                        /* The positions where the polygon's edges cross this
                           frame's time are collected into `cross`, then sorted;
                           the list is reused across frames. */
                        cross.Clear();
                        Crossings(vertices, times[t], cross);
                        cross.Sort();
                        // Sorted crossings are paired even-odd as (0,1), (2,3) and so on; an odd
                        // last crossing is ignored.
                        for (var c = 0; c + 1 < cross.Count; c += 2)
                        {
                            // The fill is half-open in position. With positions [0,1,2,3] and
                            // crossings 0.5 and 2, only bin 1 is filled.
                            var from = LowerBound(polyPositions, cross[c]);
                            var toExcl = LowerBound(polyPositions, cross[c + 1]);
                            if (from < toExcl)
                                System.MemoryExtensions.AsSpan(result, t * bins + from, toExcl - from).Fill(w);
                        }
                    }
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>Tests each edge (wrap included) against the line at
    /// <paramref name="time"/>, adding the interpolated position of every
    /// crossing to <paramref name="result"/>. The half-open rule makes a
    /// time exactly at a vertex count once, and edges of constant time
    /// never.</summary>
    public static void Crossings(
        (double time, double position)[] vertices, double time,
        System.Collections.Generic.List<double> result)
    {
        // Starting from the last vertex tests the closing edge first. The array must not be empty.
        var (prevTime, prevPosition) = vertices[vertices.Length - 1];
        foreach (var (curTime, curPosition) in vertices)
        {
            // The condition implies curTime ≠ prevTime, so the division is never by zero.
            if ((prevTime <= time && time < curTime) || (curTime <= time && time < prevTime))
                result.Add(prevPosition + (time - prevTime) / (curTime - prevTime)
                                        * (curPosition - prevPosition));
            (prevTime, prevPosition) = (curTime, curPosition);
        }
    }

    /// <summary>First index whose value is NOT less than value, by binary
    /// search over an ascending list.</summary>
    public static int LowerBound(System.Collections.Generic.IReadOnlyList<double> values, double value)
    {
        // The result is Count when every value is less, and 0 for an empty list.
        var lo = 0; var hi = values.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (values[mid] < value) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Index range [Start, End) of entries whose value lies in
    /// [low,high] (ascending values). An inverted interval (low &gt; high)
    /// or one with a NaN bound is an empty range.</summary>
    public static (int Start, int End) Indices(System.Collections.Generic.IReadOnlyList<double> values, double low, double high)
    {
        // The negated test also treats a NaN bound as empty.
        if (!(low <= high)) return (0, 0);
        var lo = LowerBound(values, low);
        var hi = LowerBound(values, high);
        while (hi < values.Count && values[hi] <= high) hi++;
        return (lo, System.Math.Max(lo, hi));
    }
}
