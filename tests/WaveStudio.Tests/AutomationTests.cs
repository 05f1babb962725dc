using System.Collections.Immutable;
using WaveStudio.Core;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using Xunit;

namespace WaveStudio.Tests;

public class AutomationTests
{
    static Track Clip(double seconds, params (double Time, double Value)[] volume) =>
        new Track("t", new AudioData(new float[(int)(seconds * 48000)], new float[(int)(seconds * 48000)]))
        { VolumeEnvelope = [.. volume.Select(p => new AutomationPoint(p.Time, p.Value))] };

    static (double, double)[] Points(ImmutableArray<AutomationPoint> points) => [.. points.Select(p => (Math.Round(p.Time, 9), Math.Round(p.Value, 9)))];

    [Fact]
    public void EnvelopeAndFadesGiveEachFrameItsGain()
    {
        var track = Clip(1, (0, 0), (1, -20)) with { FadeIn = 0.1, FadeOut = 0.1, FadeOutCurve = FadeCurve.Cosine };
        float[] left = new float[48000], right = new float[48000];
        track.ChannelGains(0, 48000, 0, null, left, right);
        Assert.Equal(0f, left[0]);
        Assert.Equal(0.5 * Math.Pow(10, -1.0 / 20), left[2400], 4);      // -1 dB at 0.05 s, halfway up the linear fade-in
        Assert.Equal(Math.Pow(10, -10.0 / 20), left[24000], 4);          // -10 dB halfway between the points
        Assert.Equal(0.5 * Math.Pow(10, -19.0 / 20), left[45600], 3);    // S-curve halfway down
        Assert.Equal(0f, left[47999]);
        Assert.Equal(left, right);
        // A block that starts inside the clip, as the mixer asks for one, gives the same gains.
        float[] l = new float[40], r = new float[40];
        track.ChannelGains(45590, 45630, 0, null, l, r);
        Assert.Equal(left[45590..45630], l);
    }

    [Fact]
    public void PanEnvelopeLowersTheOtherSide()
    {
        var track = Clip(0.01) with { GainDB = -6, PanEnvelope = [new(0, -1), new(0.01, 1)] };
        float[] left = new float[480], right = new float[480];
        track.ChannelGains(0, 480, 0, null, left, right);
        var gain = (float)Math.Pow(10, -6.0 / 20);
        Assert.Equal(gain, left[0]); Assert.Equal(0f, right[0]);
        Assert.Equal(gain, left[240], 5); Assert.Equal(gain, right[240], 5);
        Assert.Equal(gain, right[479]); Assert.True(left[479] < 0.01f);
    }

    [Fact]
    public void TrimCropsTheEnvelopeAndRestoresItFromTheHandle()
    {
        var track = Clip(2, (0, 0), (1, -20));
        var trimmed = track.Trim(ClipEdge.Start, 24000);
        // The point before the new start becomes an edge point with the value there.
        Assert.Equal([(0.0, -10.0), (0.5, -20.0)], Points(trimmed.VolumeEnvelope));
        Assert.Equal([(0.0, 0.0), (1.0, -20.0)], Points(trimmed.Trim(ClipEdge.Start, -24000).VolumeEnvelope));

        // An edit made while trimmed is kept, and the handle's points come back around it.
        var edited = trimmed with { VolumeEnvelope = [new(0, -10), new(0.5, -6)] };
        Assert.Equal([(0.0, 0.0), (0.5, -10.0), (1.0, -6.0)], Points(edited.Trim(ClipEdge.Start, -24000).VolumeEnvelope));
        // A point added after the last one is pinned at the window's end, so the tail handle
        // does not change what was heard.
        var tail = Clip(2, (0, 0), (1.5, -20)).Trim(ClipEdge.End, 48000) with { VolumeEnvelope = [new(0, 0), new(0.5, -10)] };
        Assert.Equal([(0.0, 0.0), (0.5, -10.0), (1.0, -10.0), (1.5, -20.0)], Points(tail.Trim(ClipEdge.End, -48000).VolumeEnvelope));
    }

    [Fact]
    public void EditsKeepPointsOverTheirAudio()
    {
        var track = Clip(3, (0, 0), (1, -20), (2, -6));
        // A paste of one second at 0.5 s moves the later points by a second.
        Assert.Equal([(0.0, 0.0), (2.0, -20.0), (3.0, -6.0)], Points(track.RebaseAutomation(new FrameRange(24000, 24000), 48000).VolumeEnvelope));
        // Deleting 0.5–1.5 s pulls the points inside to the cut and the later ones back.
        Assert.Equal([(0.0, 0.0), (0.5, -20.0), (1.0, -6.0)], Points(track.RebaseAutomation(new FrameRange(24000, 72000), 0).VolumeEnvelope));
        // A stretch to twice the length spreads the points inside it.
        Assert.Equal([(0.0, 0.0), (2.0, -20.0), (4.0, -6.0)], Points(track.RebaseAutomation(new FrameRange(0, 144000), 288000).VolumeEnvelope));
        // Splitting at 1.5 s crops each half, with the value at the cut on both sides.
        Assert.Equal([(0.0, 0.0), (1.0, -20.0), (1.5, -13.0)], Points(track.CropAutomation(new FrameRange(0, 72000), 144000).VolumeEnvelope));
        Assert.Equal([(0.0, -13.0), (0.5, -6.0)], Points(track.CropAutomation(new FrameRange(72000, 144000), 144000).VolumeEnvelope));
    }

    [Fact]
    public void InsertAndMoveKeepPointsInOrder()
    {
        ImmutableArray<AutomationPoint> points = [new(0, 0), new(1, -20)];
        Assert.Equal(1, Automation.Insert(new(0.5, -6), ref points));
        Assert.Equal(2, Automation.Insert(new(0.5, -3), ref points));      // a step goes after the point at its time
        Assert.Equal(4, Automation.Insert(new(2, 0), ref points));
        // A move is clamped to the range and held between its neighbours, so the index stays.
        Automation.Move(1, new(5, 40), ref points, Automation.VolumeRange, 3);
        Assert.Equal(new AutomationPoint(0.5, 12), points[1]);
        Automation.Move(4, new(9, -90), ref points, Automation.VolumeRange, 3);
        Assert.Equal(new AutomationPoint(3, -60), points[4]);
        Automation.Move(0, new(-1, 0), ref points, Automation.VolumeRange, 3);
        Assert.Equal(0, points[0].Time);
        Automation.Move(7, new(0, 0), ref points, Automation.VolumeRange, 3);
        Assert.Equal(5, points.Length);
        Assert.True(Automation.IsValid(points, Automation.VolumeRange));
    }
}

public class FavoriteParameterTests
{
    [Fact]
    public void AppliedFavoriteKeepsOnlyDeclaredParametersClamped()
    {
        var parameters = ImmutableSortedDictionary.CreateRange(StringComparer.Ordinal, new Dictionary<string, double>
        { ["threshold"] = -100, ["makeup"] = 5, ["attack"] = double.NaN, ["bogus"] = 1 });
        var slot = new EffectSlot(Guid.NewGuid(), EffectPreset.Compressor, Params: parameters);
        var applied = FavoritesStore.Applying(new EffectFavorite("f", [slot]), [], append: true);
        Assert.NotEqual(slot.Id, applied[0].Id);
        Assert.Equal([("attack", 5.0), ("makeup", 5.0), ("threshold", -60.0)], applied[0].Parameters.Select(p => (p.Key, p.Value)));
        // Nothing supplied stays empty, so a reset rack slot reads its defaults.
        Assert.Empty(EffectPresetParameters.Sanitized(EffectPreset.Compressor, null));
        Assert.Null(EffectPresetParameters.Parameter(EffectPreset.Compressor, "bogus"));
    }
}
