using WaveStudio.Core;
using WaveStudio.Core.Navigation;
using Xunit;

namespace WaveStudio.Tests;

public class MetronomeTests
{
    static double Peak(float[] samples, int from) => samples[Math.Max(0, from)..Math.Min(samples.Length, from + 1440)].Max(Math.Abs);

    [Fact]
    public void ClicksFallOnBeatsWithBarStartsAccented()
    {
        var silence = new AudioData(new float[120000], new float[120000]);
        var clicked = Metronome.AddClicks(silence, 0, new BeatGrid(120, 4));
        Assert.All(silence.Left, s => Assert.Equal(0f, s));
        // At 120 BPM a beat is 24000 frames; beats 0 and 4 open bars.
        var peaks = new[] { 0, 24000, 48000, 72000, 96000 }.Select(f => Peak(clicked.Left, f)).ToArray();
        Assert.All(peaks, p => Assert.True(p > 0.1));
        Assert.True(peaks[0] > peaks[1] * 1.4 && peaks[4] > peaks[3] * 1.4);
        Assert.Equal(peaks[1], peaks[2], 3);
        Assert.Equal(0f, clicked.Left[12000]);
        Assert.Equal(0f, clicked.Left[23999]);
        Assert.Equal(clicked.Left, clicked.Right);
    }

    [Fact]
    public void ClicksFollowTheProjectClockFromTheOrigin()
    {
        // Frame 0 is 0.01 s on the clock: beat 0's click rings on into the buffer, beat 1 lands at
        // 0.5 - 0.01 s and beat 2 opens the next 2-beat bar.
        float[] left = new float[48000], right = new float[48000];
        Metronome.AddClicks(left, right, 0.01, new BeatGrid(120, 2));
        Assert.True(Peak(left, 0) > 0.05);
        Assert.Equal(0f, left[1000]);
        Assert.Equal(0f, left[23519]);
        Assert.True(Peak(left, 23520) > 0.1);
        Assert.True(Peak(left, 47520) > Peak(left, 23520) * 1.4);
        Assert.Equal(left, right);
    }
}
