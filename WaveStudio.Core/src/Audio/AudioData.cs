using WaveStudio.Core.Export;

namespace WaveStudio.Core;

/// <summary>
/// The engine's audio buffer: two channels at a fixed 48 kHz. Treated as immutable once built;
/// every edit makes a new buffer.
/// </summary>
public sealed class AudioData
{
    public const int SampleRate = 48000;

    public static AudioData Empty { get; } = new([], []);

    public AudioData(float[] left, float[] right)
    {
        if (left.Length != right.Length) throw new ArgumentException("Channels differ in length.");
        Left = left;
        Right = right;
    }

    public float[] Left { get; }
    public float[] Right { get; }

    /// <summary>Frames per channel.</summary>
    public int Count => Left.Length;

    /// <summary>Seconds.</summary>
    public double Duration => Count / (double)SampleRate;

    /// <summary>Memory the samples take: two 4-byte floats a frame.</summary>
    public long Bytes => Count * 8L;

    /// <summary>The largest absolute sample of both channels, linear.</summary>
    public float Peak => Math.Max(Loudness.MaxMagnitude(Left), Loudness.MaxMagnitude(Right));

    /// <summary>A copy of frames [from, toExclusive).</summary>
    public AudioData Slice(int from, int toExclusive) => new(Left[from..toExclusive], Right[from..toExclusive]);

    /// <summary>Integrated loudness in LUFS; null when too short or silent.</summary>
    public double? Integrated() => Loudness.Integrated(this);
}
