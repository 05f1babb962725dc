using WaveStudio.Core.Navigation;

namespace WaveStudio.Core;

/// <summary>
/// The click track heard over playback and recording: a short decaying tone on every beat of the
/// grid, higher and louder on the first beat of each bar. Beats are counted from the project's
/// zero, so the clicks stay on the grid wherever the buffer starts.
/// </summary>
public static class Metronome
{
    /// <summary>The length of one click: 30 ms, by which its tone has died away.</summary>
    const double ClickSeconds = 0.03;

    /// <summary>A copy of the audio with the clicks added; its frame 0 lies at start on the project clock.</summary>
    public static AudioData AddClicks(AudioData audio, double start, BeatGrid grid)
    {
        var left = (float[])audio.Left.Clone();
        var right = (float[])audio.Right.Clone();
        AddClicks(left, right, start, grid);
        return new AudioData(left, right);
    }

    /// <summary>Adds the clicks in place to both channels, whose frame 0 lies at origin on the project clock.</summary>
    public static void AddClicks(float[] left, float[] right, double origin, BeatGrid grid)
    {
        var count = Math.Min(left.Length, right.Length);
        var rate = (double)SampleRate.Mix;
        // A click that began just before the buffer still rings into its first frames.
        if (count == 0 || grid.Beats(new ClosedRange(origin - ClickSeconds, origin + count / rate)) is not { } beats) return;
        var originFrame = Num.RoundToInt(origin * rate);
        var length = Num.RoundToInt(ClickSeconds * rate);
        for (var beat = beats.Lower; beat <= beats.Upper; beat++)
        {
            // Beat 0 and every BeatsPerBar-th beat after it open a bar: 1760 Hz against 1320 Hz.
            var accent = beat % grid.BeatsPerBar == 0;
            double frequency = accent ? 1760 : 1320, amplitude = accent ? 0.5 : 0.3;
            var at = grid.FrameOfBeat(beat) - originFrame;
            for (var i = Math.Max(0, -at); i < length && at + i < count; i++)
            {
                var time = i / rate;
                // The tone starts at zero phase and decays by e^-6 over the click.
                var sample = (float)(amplitude * Math.Exp(-time * 200) * Math.Sin(2 * Math.PI * frequency * time));
                left[at + i] += sample;
                right[at + i] += sample;
            }
        }
    }
}
