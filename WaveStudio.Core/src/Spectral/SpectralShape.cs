using System.Collections.Immutable;

namespace WaveStudio.Core.Spectral;

/// <summary>
/// A painted spectral selection in clip time (seconds) and frequency (Hz). Strokes and
/// polygons keep the scale they were drawn on, which their radii and edges are measured in.
/// </summary>
public abstract record SpectralShape
{
    /// <summary>The box the shape covers, as (time range, frequency range); null when empty.</summary>
    public abstract ((double Start, double End) Time, (double Min, double Max) Frequency)? Bounds { get; }

    /// <summary>Whether the point lies inside the shape.</summary>
    public abstract bool Contains(double time, double frequency);

    /// <summary>A box over a time span and a frequency band.</summary>
    public sealed record Rectangle((double Start, double End) Time, (double Min, double Max) Frequency) : SpectralShape
    {
        public override ((double Start, double End) Time, (double Min, double Max) Frequency)? Bounds => (Time, Frequency);

        public override bool Contains(double time, double frequency)
            => time >= Time.Start && time <= Time.End && frequency >= Frequency.Min && frequency <= Frequency.Max;
    }

    /// <summary>A brush stroke: capsules of the given radii around a spine of points.</summary>
    public sealed record Stroke(ImmutableArray<SpectralPoint> Points, double RadiusTime, double RadiusPosition,
        SpectralScale Scale) : SpectralShape
    {
        public override ((double Start, double End) Time, (double Min, double Max) Frequency)? Bounds
        {
            get
            {
                if (Points.IsDefaultOrEmpty) return null;
                var positions = Points.Select(p => Scale.Position(p.Frequency)).ToArray();
                return ((Points.Min(p => p.Time) - RadiusTime, Points.Max(p => p.Time) + RadiusTime),
                    (Scale.Frequency(positions.Min() - RadiusPosition), Scale.Frequency(positions.Max() + RadiusPosition)));
            }
        }

        public override bool Contains(double time, double frequency)
        {
            if (Points.IsDefaultOrEmpty || !(RadiusTime > 0) || !(RadiusPosition > 0)) return false;
            double t = time / RadiusTime, f = Scale.Position(frequency) / RadiusPosition;
            for (var i = 0; i < Points.Length; i++)
            {
                var a = Points[i];
                var b = Points[Math.Min(Points.Length - 1, i + 1)];
                double t0 = a.Time / RadiusTime, f0 = Scale.Position(a.Frequency) / RadiusPosition;
                double dt = b.Time / RadiusTime - t0, df = Scale.Position(b.Frequency) / RadiusPosition - f0;
                var len2 = dt * dt + df * df;
                var u = len2 > 0 ? Math.Clamp(((t - t0) * dt + (f - f0) * df) / len2, 0, 1) : 0;
                double qt = t - (t0 + u * dt), qf = f - (f0 + u * df);
                if (qt * qt + qf * qf <= 1) return true;
            }
            return false;
        }
    }

    /// <summary>A closed lasso outline.</summary>
    public sealed record Polygon(ImmutableArray<SpectralPoint> Points, SpectralScale Scale) : SpectralShape
    {
        public override ((double Start, double End) Time, (double Min, double Max) Frequency)? Bounds
            => Points.IsDefaultOrEmpty ? null
                : ((Points.Min(p => p.Time), Points.Max(p => p.Time)), (Points.Min(p => p.Frequency), Points.Max(p => p.Frequency)));

        public override bool Contains(double time, double frequency)
        {
            if (Points.IsDefault || Points.Length < 3) return false;
            var crossings = new List<double>();
            SpectralMask.Crossings([.. Points.Select(p => (p.Time, Scale.Position(p.Frequency)))], time, crossings);
            var position = Scale.Position(frequency);
            return crossings.Count(c => c > position) % 2 == 1;
        }
    }
}

/// <summary>One step of a mask: a shape that adds to the selection or erases from it.</summary>
public sealed record SpectralRegion(SpectralShape Shape, bool Erase);
