namespace WaveStudio.Core.IO;

/// <summary>Block layout of an ADPCM stream: codec kind, block size, samples per block and predictor coefficients.</summary>
internal sealed record AdpcmLayout(AdpcmKind Kind, int BlockAlign, int SamplesPerBlock,
    short[] Coefficients)
{
    public static readonly short[] MsDefaultCoefficients =
        [256, 0, 512, -256, 0, 0, 192, 64, 240, 0, 460, -208, 392, -232];

    /// <summary>Apple QuickTime 'ima4'/'aima': 34-byte frame per channel, 64-sample blocks,
    /// blocks are frames back to back with no shared header.</summary>
    public static AdpcmLayout AppleIma4(int channels) =>
        new(AdpcmKind.AppleIma4, 34 * channels, 64, []);

    public long Frames(long bytes, int channels)
    {
        // Whole blocks each give SamplesPerBlock frames; the leftover bytes form a partial block.
        long full = bytes / BlockAlign * SamplesPerBlock;
        long rest = bytes % BlockAlign;
        long tail = Kind switch
        {
            AdpcmKind.ImaWav => rest >= 4 * channels ? 1 + (rest - 4 * channels) / (4 * channels) * 8 : 0,
            AdpcmKind.MsWav => rest >= 7 * channels ? 2 + (rest - 7 * channels) * 2 / channels : 0,
            _ => 0,
        };
        return full + tail;
    }
}
