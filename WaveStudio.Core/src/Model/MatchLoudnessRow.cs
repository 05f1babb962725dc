namespace WaveStudio.Core.Model;

/// <summary>A line of the Match Loudness table, ready to show.</summary>
public sealed record MatchLoudnessRow(Guid Id, string Name, string Lufs, string TruePeak, string Gain, string After,
    bool OverCeiling);
