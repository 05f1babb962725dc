/*
 * Designs second-order IIR sections for equalizer bands, measures their response in decibels and
 * runs them over audio. Design divides every coefficient by a0, so each stored section has an
 * implied leading denominator of 1. Process runs the sections one after another over the whole
 * buffer, and the AudioData overload filters both channels in parallel on copies.
 */
namespace WaveStudio.Core.Dsp;

/// <summary>
/// The default values make a section that passes input through unchanged, since y equals x.
/// </summary>
public readonly record struct Biquad(
    double B0 = 1.0,
    double B1 = 0.0,
    double B2 = 0.0,
    double A1 = 0.0,
    double A2 = 0.0
)
{
    public static Biquad Design(EQBandKind kind, double frequency, double gainDB, double q, double sampleRate = AudioData.SampleRate)
    {
        // Keeps w0 below pi. At 48000 Hz the upper limit is 23520 Hz, and the lower limit is 1 Hz.
        var freq = Math.Min(sampleRate * 0.49, Math.Max(1.0, frequency));
        var w0 = Math.Tau * freq / sampleRate;
        var cosW0 = Math.Cos(w0);
        // Q is floored at 0.05, so a q of zero or less cannot divide by zero or flip the sign of
        // alpha.
        var alpha = Math.Sin(w0) / (2.0 * Math.Max(0.05, q));
        // Square root of the linear gain. For example, 6 dB gives an A of about 1.413.
        var A = Math.Pow(10.0, gainDB / 40.0);

        double b0, b1, b2, a0, a1, a2;
        switch (kind)
        {
            case EQBandKind.HighPass:
                b0 = (1.0 + cosW0) / 2; b1 = -(1.0 + cosW0); b2 = (1.0 + cosW0) / 2; a0 = 1.0 + alpha; a1 = -2 * cosW0; a2 = 1.0 - alpha; break;
            case EQBandKind.LowPass:
                b0 = (1.0 - cosW0) / 2; b1 = 1.0 - cosW0; b2 = (1.0 - cosW0) / 2; a0 = 1.0 + alpha; a1 = -2 * cosW0; a2 = 1.0 - alpha; break;
            case EQBandKind.Peak:
                b0 = 1.0 + alpha * A; b1 = -2 * cosW0; b2 = 1.0 - alpha * A; a0 = 1.0 + alpha / A; a1 = -2 * cosW0; a2 = 1.0 - alpha / A; break;
            case EQBandKind.LowShelf:
                {
                    var a = Math.Sqrt(A);
                    var aa = 2.0 * a * alpha;
                    b0 = A * ((A + 1) - (A - 1) * cosW0 + aa);
                    b1 = 2.0 * A * ((A - 1) - (A + 1) * cosW0);
                    b2 = A * ((A + 1) - (A - 1) * cosW0 - aa);
                    a0 = (A + 1) + (A - 1) * cosW0 + aa;
                    a1 = -2.0 * ((A - 1) + (A + 1) * cosW0);
                    a2 = (A + 1) + (A - 1) * cosW0 - aa;
                    break;
                }
            // Every kind not matched above gets the high-shelf form.
            default:
                {
                    var a = Math.Sqrt(A);
                    var aa = 2.0 * a * alpha;
                    b0 = A * ((A + 1) + (A - 1) * cosW0 + aa);
                    b1 = -2.0 * A * ((A - 1) + (A + 1) * cosW0);
                    b2 = A * ((A + 1) + (A - 1) * cosW0 - aa);
                    a0 = (A + 1) - (A - 1) * cosW0 + aa;
                    a1 = 2.0 * ((A - 1) - (A + 1) * cosW0);
                    a2 = (A + 1) - (A - 1) * cosW0 - aa;
                    break;
                }
        }
        return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    public static double QForBandwidth(double octaves, double frequency, double sampleRate = AudioData.SampleRate)
    {
        var freq = Math.Min(sampleRate * 0.49, Math.Max(1.0, frequency));
        var w0 = Math.Tau * freq / sampleRate;
        // Octaves are floored at 1e-4. For one octave at a low frequency, w0/sin(w0) is near 1, so
        // this is sinh(0.347), about 0.354, and the returned Q is about 1.414.
        var halfInverseQ = Math.Sinh(Math.Log(2.0) / 2.0 * Math.Max(1e-4, octaves) * w0 / Math.Sin(w0));
        return 1.0 / (2.0 * halfInverseQ);
    }

    public double MagnitudeDB(double frequency, double sampleRate = AudioData.SampleRate)
    {
        var w = Math.Tau * frequency / sampleRate;
        var c = Math.Cos(w);
        var s = Math.Sin(w);
        var c2 = Math.Cos(2 * w);
        var s2 = Math.Sin(2 * w);
        // Real and imaginary parts of the numerator and denominator at e^-jw, using the normalized
        // a0 of 1.
        var nr = B0 + B1 * c + B2 * c2;
        var ni = -(B1 * s + B2 * s2);
        var dr = 1.0 + A1 * c + A2 * c2;
        var di = -(A1 * s + A2 * s2);
        // Both floors keep the result finite, so the lowest value returned is -300 dB.
        var mag2 = (nr * nr + ni * ni) / Math.Max(1e-30, dr * dr + di * di);
        return 10.0 * Math.Log10(Math.Max(1e-30, mag2));
    }

    public static void Process(Span<float> samples, ReadOnlySpan<Biquad> sections)
    {
        foreach (var biquad in sections)
        {
            double b0 = biquad.B0, b1 = biquad.B1, b2 = biquad.B2, a1 = biquad.A1, a2 = biquad.A2;
            // The state is reset for each section, so sections are cascaded and no history is
            // carried between calls.
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (var i = 0; i < samples.Length; i++)
            {
                var x = samples[i];
                var y = Denormals.Flush(b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2);
                x2 = x1; x1 = x;
                y2 = y1; y1 = y;
                samples[i] = (float)y;
            }
        }
    }

    public static AudioData Process(AudioData audio, ReadOnlySpan<Biquad> sections)
    {
        if (sections.IsEmpty || audio.Count == 0) return audio;
        // The channels are cloned, so the caller's AudioData is left unchanged.
        var left = (float[])audio.Left.Clone();
        var right = (float[])audio.Right.Clone();
        // A span cannot be captured by a lambda, so the sections are copied to an array.
        var copy = sections.ToArray();
        System.Threading.Tasks.Parallel.Invoke(
            () => Process(left, copy),
            () => Process(right, copy));
        return new AudioData(left, right);
    }
}
