namespace WaveStudio.Core.IO;

/// <summary>
/// Metadata that the file headers yield.
/// </summary>
public readonly record struct AudioFileInfo(
    double SampleRate,
    long Frames,
    int Channels,
    int BitsPerSample,
    bool IsFloat);
