using WaveStudio.Core;
using WaveStudio.Core.Effects;
using Xunit;

namespace WaveStudio.Tests;

public class EffectsTests
{
    static AudioData Sine(double hz, double amplitude, int frames)
    {
        var s = new float[frames];
        for (var i = 0; i < frames; i++) s[i] = (float)(amplitude * Math.Sin(Math.Tau * hz * i / 48000));
        return new AudioData(s, (float[])s.Clone());
    }

    static AudioData Impulse(int frames)
    {
        var s = new float[frames];
        s[0] = 1;
        return new AudioData(s, (float[])s.Clone());
    }

    static double Rms(float[] s, int from, int to)
    {
        double sum = 0;
        for (var i = from; i < to; i++) sum += s[i] * s[i];
        return Math.Sqrt(sum / (to - from));
    }

    static double Db(double ratio) => 20 * Math.Log10(ratio);

    /// <summary>Gain of a 1 s tone through the preset, measured on its settled second half.</summary>
    [Theory]
    [InlineData(EffectPreset.LowCut, 30, -99, -6)]       // high-pass cuts a low tone
    [InlineData(EffectPreset.Telephone, 10000, -99, -12)] // low-pass cuts a high tone
    [InlineData(EffectPreset.Telephone, 1000, -1, 1)]     // … and keeps the band between
    [InlineData(EffectPreset.Dehum60, 60, -99, -20)]      // notch: 0.08 is a width in octaves,
    [InlineData(EffectPreset.Dehum60, 100, -3, 0)]        // so a tone between the harmonics stays
    [InlineData(EffectPreset.Warm, 50, 2, 4)]             // low shelf lifts the lows by its gain
    [InlineData(EffectPreset.Bright, 3200, 2, 3)]         // presence peak at its frequency
    public void FiltersShapeTonesAsNamed(EffectPreset preset, double hz, double minDb, double maxDb)
    {
        var input = Sine(hz, 0.25, 48000);
        var output = AudioEffects.Apply(preset, input);
        Assert.Equal(input.Count, output.Count);
        var gain = Db(Rms(output.Right, 24000, 48000) / Rms(input.Right, 24000, 48000));
        Assert.InRange(gain, minDb, maxDb);
    }

    [Fact]
    public void CompressorLowersTheLoudPassageOnly()
    {
        var quiet = Sine(1000, 0.05, 24000);
        var loud = Sine(1000, 0.9, 24000);
        var input = new AudioData([.. quiet.Left, .. loud.Left], [.. quiet.Right, .. loud.Right]);
        var output = AudioEffects.Apply(EffectPreset.Compressor, input);
        // Threshold -20 dB, headroom 8 dB: the -26 dB part passes, the -1 dB part comes down to
        // near -13 dB; makeup then lifts both alike.
        Assert.InRange(Db(Rms(output.Left, 4800, 24000) / Rms(input.Left, 4800, 24000)), -0.1, 0.1);
        Assert.InRange(Db(Rms(output.Left, 30000, 48000) / Rms(input.Left, 30000, 48000)), -14, -5);
        var lifted = AudioEffects.Apply(EffectPreset.Compressor, input, new Dictionary<string, double> { ["makeup"] = 6 });
        Assert.InRange(Db(Rms(lifted.Left, 4800, 24000) / Rms(input.Left, 4800, 24000)), 5.9, 6.1);
    }

    [Fact]
    public void LimiterKeepsPeaksUnderTheCeiling()
    {
        var input = Sine(440, 1.0, 9600);
        Assert.True(AudioEffects.Apply(EffectPreset.Limiter, input).Peak <= Math.Pow(10, -1 / 20.0));
        var deep = AudioEffects.Apply(EffectPreset.Limiter, input, new Dictionary<string, double> { ["ceiling"] = -6 });
        Assert.True(deep.Peak <= Math.Pow(10, -6 / 20.0));
        Assert.True(deep.Peak > Math.Pow(10, -7 / 20.0));
    }

    [Fact]
    public void DistortionAddsHarmonicsAndRaisesRms()
    {
        var input = Sine(1000, 0.5, 4800);
        var output = AudioEffects.Apply(EffectPreset.Distortion, input,
            new Dictionary<string, double> { ["preGain"] = 12, ["mix"] = 100 });
        Assert.True(Rms(output.Left, 0, 4800) > Rms(input.Left, 0, 4800) * 1.2);
        // Third harmonic by correlation with a 3 kHz sine: absent in the input, clear in the output.
        double third = 0;
        for (var i = 0; i < 4800; i++) third += output.Left[i] * Math.Sin(Math.Tau * 3000 * i / 48000);
        Assert.True(Math.Abs(third) / 2400 > 0.02);
    }

    [Fact]
    public void ReverbLeavesATailThatGrowsWithTheSpace()
    {
        var input = Impulse(48000);
        var room = AudioEffects.Apply(EffectPreset.Reverb, input);
        var cathedral = AudioEffects.Apply(EffectPreset.Cathedral, input);
        Assert.Equal(input.Count, room.Count);
        Assert.True(Rms(room.Left, 4800, 9600) > 1e-3);
        Assert.True(Rms(cathedral.Left, 38400, 48000) > 10 * Rms(room.Left, 38400, 48000));
        // The two channels' tails differ, so the reverb widens a mono source.
        Assert.NotEqual(room.Left[6000], room.Right[6000]);
    }

    [Fact]
    public void EchoRepeatsAnImpulseAfterTheDelay()
    {
        var output = AudioEffects.Apply(EffectPreset.Echo, Impulse(12000),
            new Dictionary<string, double> { ["delay"] = 100, ["feedback"] = 50, ["mix"] = 50 });
        Assert.Equal(0.5f, output.Left[0], 3);
        Assert.True(Rms(output.Left, 10, 4790) < 1e-6);
        var first = Rms(output.Left, 4800, 4840);
        var second = Rms(output.Left, 9600, 9640);
        Assert.True(first > 0.01);
        Assert.InRange(second / first, 0.3, 0.6);
    }
}
