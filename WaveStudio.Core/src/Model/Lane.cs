/*
 * Holds a lane's name, color, gain, pan and mute/solo state, with neutral and validity checks and
 * per-channel pan factors.
 */
namespace WaveStudio.Core.Model;

public sealed record Lane
{
    public const int ColorCount = 8;
    public static readonly ClosedRange GainRange = new(-60.0, 12.0);

    public Lane(string name)
    {
        Name = name;
    }

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; }
    public int Color { get; init; }
    public double GainDB { get; init; }
    public double Pan { get; init; }
    public bool Muted { get; init; }
    public bool Solo { get; init; }

    public bool IsNeutral => GainDB == 0 && Pan == 0 && !Muted && !Solo;

    /// <summary>
    /// Gain must be finite and within GainRange; pan must be finite and between -1 and 1.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(GainDB) && GainRange.Contains(GainDB) &&
        double.IsFinite(Pan) && Pan is >= -1.0 and <= 1.0;

    /// <summary>
    /// Pan only ever attenuates the opposite channel: Pan 0.25 gives LeftPan 0.75 and RightPan 1.0.
    /// </summary>
    public float LeftPan => (float)(Pan > 0 ? 1 - Pan : 1.0);
    public float RightPan => (float)(Pan < 0 ? 1 + Pan : 1.0);
}
