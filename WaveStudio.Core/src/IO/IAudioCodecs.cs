namespace WaveStudio.Core.IO;

/// <summary>
/// The codec seam of a studio platform — decoding an audio file into samples and encoding samples
/// back into one.
/// </summary>
public interface IAudioCodecs
{
    /// <summary>True when the platform's codecs can decode a file of this extension.</summary>
    bool CanDecode(string extension);

    /// <summary>Decodes a file.</summary>
    DecodedAudio Decode(string path);

    /// <summary>True when the platform can encode the export format.</summary>
    bool CanEncode(ExportFormat format);

    /// <summary>Encodes float channel arrays to a file.</summary>
    void Encode(float[] left, float[] right, int sampleRate, string path, ExportFormat format);
}
