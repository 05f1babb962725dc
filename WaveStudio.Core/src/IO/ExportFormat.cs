namespace WaveStudio.Core.IO;

/// <summary>The file formats a bounce can be written in.</summary>
public enum ExportFormat
{
    /// <summary>
    /// Values are implicit ordinals; reordering formats renumbers every later member.
    /// </summary>
    Wav24, Wav16, Wav32f, Aiff24, Flac,
    Aac256, Aac192, Aac128,
    Mp3_320, Mp3_192, Mp3_128
}
