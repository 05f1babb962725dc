namespace WaveStudio.Core.Export;

/// <summary>The loudness a bounce normalizes to.</summary>
public enum LoudnessTarget
{
    // No normalization.
    None,
    // Normalize to the sample peak.
    Peak,
    /// <summary>
    /// As in the rest of this enum, position sets the numeric value, so new targets belong after
    /// Atsc.
    /// </summary>
    Streaming,
    Podcast,
    // EBU R128 broadcast.
    Ebu,
    // ATSC A/85 broadcast.
    Atsc
}

#if false // repeats ExportSampleRate in Export/ExportOptions.cs
/// <summary>A bounce's sample rate.</summary>
public enum ExportSampleRate { Hz44100 = 44100, Hz48000 = 48000, Hz96000 = 96000 }
#endif
