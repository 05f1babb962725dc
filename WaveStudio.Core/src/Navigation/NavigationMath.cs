namespace WaveStudio.Core.Navigation;

/// <summary>Steps and scale marks of the waveform's vertical zoom.</summary>
public static class NavigationMath
{
    /// <summary>The amplitude zoom steps, smallest first.</summary>
    public static IReadOnlyList<double> AmplitudeZooms { get; } = [1, 2, 4, 8, 16];

    /// <summary>
    /// The dB marks of the amplitude scale at a zoom: each mark's level and its distance from the
    /// centre line as a fraction of the half height, only the marks inside the view and at least
    /// <paramref name="minimumSpacing"/> pixels from the previous one and from the centre line, from 0 dB down.
    /// </summary>
    public static IEnumerable<(int Db, double Fraction)> AmplitudeMarks(double zoom, double halfHeight, double minimumSpacing)
    {
        double? last = null;
        for (var db = 0; db >= -60; db -= 3)
        {
            var fraction = Math.Pow(10, db / 20.0) * zoom;
            if (fraction > 1) continue;
            // Marks closer to the centre line than the spacing would crowd its own label.
            if (fraction * halfHeight < minimumSpacing) yield break;
            if (last is { } previous && (previous - fraction) * halfHeight < minimumSpacing) continue;
            last = fraction;
            yield return (db, fraction);
        }
    }
}
