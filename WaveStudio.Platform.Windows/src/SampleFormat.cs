using System.Buffers.Binary;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;
using WaveStudio.Core;

namespace WaveStudio.Platform.Windows;

/// <summary>
/// Формат потока устройства: вид сэмплов, число каналов и частота. Переводит чередующиеся
/// кадры устройства в стерео программы и обратно.
/// </summary>
internal readonly record struct SampleFormat(SampleKind Kind, int Channels, int Rate)
{
    /// <summary>Bytes of one sample in the device buffer.</summary>
    public int BytesPerSample => Kind switch
    {
        SampleKind.Int16 => 2,
        SampleKind.Int24 => 3,
        _ => 4,
    };

    /// <summary>
    /// The format of a wave format WASAPI gave or accepted. The kind follows the container size,
    /// so 24-bit samples in 32-bit containers read as Int32.
    /// </summary>
    public static SampleFormat From(WaveFormat format)
    {
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible extensible && extensible.SubFormat == AudioSubtypes.MFAudioFormat_Float);
        SampleKind kind = (format.BlockAlign / Math.Max(1, format.Channels), isFloat) switch
        {
            (4, true) => SampleKind.Float32,
            (2, false) => SampleKind.Int16,
            (3, false) => SampleKind.Int24,
            (4, false) => SampleKind.Int32,
            _ => throw new NotSupportedException($"Unsupported device format: {format}"),
        };
        return new SampleFormat(kind, format.Channels, format.SampleRate);
    }

    /// <summary>
    /// Opens a device in shared, event-driven mode: in stereo float at <paramref name="rate"/> when
    /// the device takes it, else in its mix format (always with <see cref="WasapiOptions.ForceMixFormat"/>).
    /// The description names the device and the format it runs in.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static (AudioClient Client, SampleFormat Format, string Description) OpenShared(MMDevice device, int rate,
        long bufferDuration)
    {
        AudioClient client = device.AudioClient;
        try
        {
            WaveFormat wanted = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
            WaveFormat chosen = !WasapiOptions.ForceMixFormat && client.IsFormatSupported(AudioClientShareMode.Shared, wanted)
                ? wanted
                : client.MixFormat;
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, bufferDuration, 0, chosen, Guid.Empty);
            var format = From(chosen);
            return (client, format, Loc.L("{0}: {1} Гц, {2} кан., {3}", WasapiDevices.Name(device), format.Rate, format.Channels, format.Kind));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads <paramref name="frames"/> interleaved frames into stereo. Mono goes to both sides; of
    /// more channels the first two, front left and right, are kept.
    /// </summary>
    public unsafe void Read(nint data, Span<float> left, Span<float> right, int frames)
    {
        int size = BytesPerSample;
        int stride = Channels * size;
        var bytes = new ReadOnlySpan<byte>((void*)data, frames * stride);
        int second = Channels > 1 ? size : 0;
        for (int frame = 0, p = 0; frame < frames; frame++, p += stride)
        {
            left[frame] = Sample(bytes[p..]);
            right[frame] = Sample(bytes[(p + second)..]);
        }
    }

    /// <summary>
    /// Writes <paramref name="frames"/> stereo frames as interleaved device frames. Mono gets the
    /// average of both sides; past the first two channels the device gets silence.
    /// </summary>
    public unsafe void Write(nint data, ReadOnlySpan<float> left, ReadOnlySpan<float> right, int frames)
    {
        int size = BytesPerSample;
        int stride = Channels * size;
        var bytes = new Span<byte>((void*)data, frames * stride);
        if (Channels > 2)
            bytes.Clear();
        for (int frame = 0, p = 0; frame < frames; frame++, p += stride)
        {
            if (Channels == 1)
                Put(bytes[p..], (left[frame] + right[frame]) * 0.5f);
            else
            {
                Put(bytes[p..], left[frame]);
                Put(bytes[(p + size)..], right[frame]);
            }
        }
    }

    private float Sample(ReadOnlySpan<byte> source) => Kind switch
    {
        SampleKind.Int16 => BinaryPrimitives.ReadInt16LittleEndian(source) / 32768f,
        // Shifting the three bytes to the top of an int and back sign-extends them.
        SampleKind.Int24 => ((source[0] << 8 | source[1] << 16 | source[2] << 24) >> 8) / 8388608f,
        SampleKind.Int32 => BinaryPrimitives.ReadInt32LittleEndian(source) / 2147483648f,
        _ => BinaryPrimitives.ReadSingleLittleEndian(source),
    };

    private void Put(Span<byte> destination, float sample)
    {
        switch (Kind)
        {
            case SampleKind.Int16:
                BinaryPrimitives.WriteInt16LittleEndian(destination, (short)Integer(sample, 32768));
                break;
            case SampleKind.Int24:
                int value = (int)Integer(sample, 8388608);
                destination[0] = (byte)value;
                destination[1] = (byte)(value >> 8);
                destination[2] = (byte)(value >> 16);
                break;
            case SampleKind.Int32:
                BinaryPrimitives.WriteInt32LittleEndian(destination, (int)Integer(sample, 2147483648));
                break;
            default:
                BinaryPrimitives.WriteSingleLittleEndian(destination, sample);
                break;
        }
    }

    /// <summary>
    /// The sample on an integer scale, rounded and clipped: with a scale of 32768, 1.0 gives 32767
    /// and -1.0 gives -32768.
    /// </summary>
    private static double Integer(float sample, double scale)
        => Math.Clamp(Math.Round(sample * scale, MidpointRounding.AwayFromZero), -scale, scale - 1);
}
