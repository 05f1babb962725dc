using System.Buffers.Binary;
using WaveStudio.Platform.Windows;
using Xunit;

namespace WaveStudio.Tests;

public class SampleFormatTests
{
    /// <summary>Interleaved little-endian device bytes, encoded here independently of SampleFormat.</summary>
    static byte[] Device(SampleKind kind, int channels, int frames, Func<int, int, float> value)
    {
        int size = kind switch { SampleKind.Int16 => 2, SampleKind.Int24 => 3, _ => 4 };
        var bytes = new byte[frames * channels * size];
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
            {
                var at = bytes.AsSpan((f * channels + c) * size);
                float v = value(f, c);
                if (kind == SampleKind.Int16) BinaryPrimitives.WriteInt16LittleEndian(at, (short)(v * 32768));
                else if (kind == SampleKind.Int24) { int i = (int)(v * 8388608); at[0] = (byte)i; at[1] = (byte)(i >> 8); at[2] = (byte)(i >> 16); }
                else BinaryPrimitives.WriteSingleLittleEndian(at, v);
            }
        return bytes;
    }

    [Theory]
    [InlineData("Int16", 1)] [InlineData("Int16", 2)] [InlineData("Int16", 6)]
    [InlineData("Int24", 1)] [InlineData("Int24", 2)] [InlineData("Int24", 6)]
    [InlineData("Float32", 1)] [InlineData("Float32", 2)] [InlineData("Float32", 6)]
    public unsafe void DeviceFramesBecomeStereoAndGoBack(string name, int channels)
    {
        var kind = Enum.Parse<SampleKind>(name);
        var format = new SampleFormat(kind, channels, 48000);
        const int frames = 3;
        // Every sample distinct and exact in each kind, full-scale negative first.
        float Value(int f, int c) => f + c == 0 ? -1f : (f * channels + c + 1) / 32f * (c % 2 == 0 ? 1 : -1);
        var device = Device(kind, channels, frames, Value);

        float[] left = new float[frames], right = new float[frames];
        fixed (byte* p = device) format.Read((nint)p, left, right, frames);
        // Mono feeds both sides; of six channels only the front pair is heard.
        Assert.Equal(Enumerable.Range(0, frames).Select(f => Value(f, 0)), left);
        Assert.Equal(Enumerable.Range(0, frames).Select(f => Value(f, channels > 1 ? 1 : 0)), right);

        var written = Enumerable.Repeat((byte)0x55, device.Length).ToArray();
        fixed (byte* p = written) format.Write((nint)p, left, right, frames);
        // Back on the device the front pair (or the mono channel) is restored, the rest is silent.
        Assert.Equal(Device(kind, channels, frames, (f, c) => c < 2 ? Value(f, c) : 0), written);
    }
}
