using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WaveStudio.Core.IO;

namespace WaveStudio.Platform.Windows;

/// <summary>Кодеки Media Foundation: чтение MP3, AAC, WMA и подобных, запись AAC (M4A) и MP3.</summary>
[SupportedOSPlatform("windows")]
internal sealed class MediaFoundationCodecs : IAudioCodecs
{
    /// <summary>
    /// Extensions of the formats Windows decodes with its own Media Foundation codecs, in lower
    /// case with the dot, as AudioIO passes them.
    /// </summary>
    private static readonly HashSet<string> decodable =
        [".mp3", ".m4a", ".m4b", ".aac", ".mp4", ".wma", ".3gp", ".ac3"];

    /// <summary>Whether an encoder exists is asked once per subtype; the answer does not change while the program runs.</summary>
    private readonly Lazy<bool> aac = new(() => HasEncoder(AudioSubtypes.MFAudioFormat_AAC));
    private readonly Lazy<bool> mp3 = new(() => HasEncoder(AudioSubtypes.MFAudioFormat_MP3));

    public bool CanDecode(string extension) => decodable.Contains(extension);

    public DecodedAudio Decode(string path)
    {
        using var reader = new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });
        ISampleProvider samples = reader.ToSampleProvider();
        int count = samples.WaveFormat.Channels;
        // The length Media Foundation reports comes from the duration, so it only sizes the
        // channels to start with; they grow if the stream runs longer.
        int capacity = (int)Math.Clamp(reader.Length / Math.Max(1, reader.WaveFormat.BlockAlign), 1, Array.MaxLength);
        var channels = new float[count][];
        for (int channel = 0; channel < count; channel++)
            channels[channel] = new float[capacity];
        var block = new float[count * 4096];
        int frames = 0;
        int read;
        while ((read = samples.Read(block, 0, block.Length)) > 0)
        {
            int whole = read / count;
            if (frames + whole > capacity)
            {
                capacity = Math.Max(frames + whole, capacity * 2);
                for (int channel = 0; channel < count; channel++)
                    Array.Resize(ref channels[channel], capacity);
            }
            for (int frame = 0; frame < whole; frame++)
                for (int channel = 0; channel < count; channel++)
                    channels[channel][frames + frame] = block[frame * count + channel];
            frames += whole;
        }
        for (int channel = 0; channel < count; channel++)
            Array.Resize(ref channels[channel], frames);
        return new DecodedAudio(channels, samples.WaveFormat.SampleRate);
    }

    public bool CanEncode(ExportFormat format)
        => format.IsAAC() ? aac.Value : format.IsMP3() && mp3.Value;

    public void Encode(float[] left, float[] right, int sampleRate, string path, ExportFormat format)
    {
        // The Media Foundation AAC and MP3 encoders take 16-bit PCM; the container follows the
        // file's extension.
        var input = new SampleToWaveProvider16(new StereoSamples(left, right, sampleRate));
        if (format.IsAAC())
            MediaFoundationEncoder.EncodeToAac(input, path, format.BitRate());
        else if (format.IsMP3())
            MediaFoundationEncoder.EncodeToMp3(input, path, format.BitRate());
        else
            throw new ArgumentOutOfRangeException(nameof(format));
    }

    private static bool HasEncoder(Guid subtype)
    {
        try { return MediaFoundationEncoder.GetOutputMediaTypes(subtype).Length > 0; }
        catch (COMException) { return false; }
    }

    /// <summary>Two channel arrays read as one interleaved float stream.</summary>
    private sealed class StereoSamples(float[] left, float[] right, int sampleRate) : ISampleProvider
    {
        private int position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            int frames = Math.Min(count / 2, left.Length - position);
            for (int frame = 0; frame < frames; frame++)
            {
                buffer[offset + 2 * frame] = left[position + frame];
                buffer[offset + 2 * frame + 1] = right[position + frame];
            }
            position += frames;
            return frames * 2;
        }
    }
}
