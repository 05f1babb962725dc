/*
 * Converts between interleaved PCM bytes in several sample formats and per-channel float arrays.
 * ReadInterleaved pulls chunks from a stream, keeps any partial frame for the next read, and
 * passes whole frames to Decode. Decode scales integer samples by their full-scale value and takes
 * mu-law and A-law bytes from the Adpcm.MuLaw and Adpcm.ALaw tables. WriteInterleaved goes the
 * other way, encoding up to 65536 frames at a time through Encode, which clips integer output with
 * ToInteger. Both directions use the same layout: the sample for channel ch of frame n starts at
 * byte (n * channels + ch) * BytesPerSample.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace WaveStudio.Core.IO;

/// <summary>Sample-format conversion for uncompressed PCM data.</summary>
internal static class Pcm
{
    /// <summary>
    /// Any format not listed here, including S32 and F32, falls to the 4-byte default.
    /// </summary>
    public static int BytesPerSample(SampleFormat format) => format switch
    {
        SampleFormat.U8 or SampleFormat.S8 or SampleFormat.ULaw or SampleFormat.ALaw => 1,
        SampleFormat.S16LE or SampleFormat.S16BE => 2,
        SampleFormat.S24LE or SampleFormat.S24BE => 3,
        SampleFormat.F64LE or SampleFormat.F64BE => 8,
        _ => 4, // S32, F32
    };

    public static bool IsFloat(SampleFormat format) =>
        format is SampleFormat.F32LE or SampleFormat.F32BE or SampleFormat.F64LE or SampleFormat.F64BE;

    /// <summary>Reads interleaved PCM from the stream (read to <c>frames</c>), decoding to per-channel floats.</summary>
    public static float[][] ReadInterleaved(Stream stream, long frames, int channels, SampleFormat format)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegative(frames);
        // Channel arrays are indexed by int, so a declared frame count above Array.MaxLength is
        // rejected before anything is allocated.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frames, (long)Array.MaxLength);
        // The checked product throws OverflowException for huge channel counts instead of wrapping
        // to a small or negative frame size.
        int bytesPerFrame = checked(BytesPerSample(format) * channels);

        const int maxChunkBytes = 1 << 20;
        // Rounds the buffer down to a whole number of frames near 1 MiB, with at least one frame.
        // For stereo S24 (6 bytes per frame), 1048576 / 6 = 174762 frames, giving 1048572 bytes.
        var buffer = new byte[Math.Max(bytesPerFrame, maxChunkBytes / bytesPerFrame * bytesPerFrame)];

        // Channel buffers grow with the data actually read, up to the declared frame count.
        long capacity = Math.Min(frames, buffer.Length / bytesPerFrame);
        var data = new float[channels][];
        for (int i = 0; i < channels; i++) data[i] = new float[capacity];

        long f = 0;
        int carried = 0; // bytes left over in the buffer from the previous read, awaiting more data (sample-frame split mid-read)
        while (f < frames)
        {
            // The request is capped by the free space after the carried bytes and by the bytes
            // still owed for the declared frames. This means the read never goes past the last
            // declared frame.
            int want = (int)Math.Min(buffer.Length - carried, (frames - f) * bytesPerFrame - carried);
            int read = stream.Read(buffer, carried, want);
            // At end of stream, any carried partial frame is dropped.
            if (read <= 0) break;
            int avail = carried + read;

            int whole = avail / bytesPerFrame;
            // If the new frames would overflow the channel arrays, capacity at least doubles but
            // never exceeds frames. For example, at capacity 174762 with f = 174762 and whole =
            // 174762, it becomes 349524.
            if (f + whole > capacity)
            {
                capacity = Math.Min(frames, Math.Max(f + whole, capacity * 2));
                for (int i = 0; i < channels; i++) Array.Resize(ref data[i], (int)capacity);
            }
            Decode(buffer.AsSpan(0, whole * bytesPerFrame), whole, channels, format, data, (int)f);
            f += whole;
            // Bytes of a frame split across reads are moved to the front of the buffer, so the
            // next Read appends the rest right after them.
            carried = avail - whole * bytesPerFrame;
            if (carried > 0) Buffer.BlockCopy(buffer, whole * bytesPerFrame, buffer, 0, carried);
        }

        // Files can be truncated; shorten all channels to the frames actually read.
        if (f < capacity)
            for (int i = 0; i < channels; i++) Array.Resize(ref data[i], (int)f);

        return data;
    }

    /// <summary>Decodes <paramref name="frames"/> interleaved sample frames from <paramref name="source"/> into per-channel floats.</summary>
    public static void Decode(ReadOnlySpan<byte> source, int frames, int channels, SampleFormat format,
        float[][] destination, int offset)
    {
        int bps = BytesPerSample(format);
        for (int ch = 0; ch < channels; ch++)
        {
            // AsSpan throws if a destination channel has fewer than offset + frames elements.
            var dst = destination[ch].AsSpan(offset, frames);
            // Each channel starts bps bytes after the previous one, and each frame advances by a
            // whole frame (stride).
            int p = ch * bps;
            int stride = channels * bps;

            switch (format)
            {
                case SampleFormat.U8:
                    // U8 is offset binary: byte 0 maps to -1, 128 to 0 and 255 to 127/128.
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = (source[p] - 128) / 128f;
                    break;
                case SampleFormat.S8:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = unchecked((sbyte)source[p]) / 128f;
                    break;
                case SampleFormat.ULaw:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = Adpcm.MuLaw[source[p]];
                    break;
                case SampleFormat.ALaw:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = Adpcm.ALaw[source[p]];
                    break;
                case SampleFormat.S16LE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = BinaryPrimitives.ReadInt16LittleEndian(source[p..]) / 32768f;
                    break;
                case SampleFormat.S16BE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = BinaryPrimitives.ReadInt16BigEndian(source[p..]) / 32768f;
                    break;
                case SampleFormat.S24LE:
                    for (int n = 0; n < frames; n++, p += stride)
                    {
                        int v = source[p] | (source[p + 1] << 8) | (source[p + 2] << 16);
                        // Shifting left 8 and then arithmetic-right 8 sign-extends bit 23. For
                        // example, bytes FF FF FF give v = 0xFFFFFF, which becomes -1, so the
                        // sample is -1/8388608.
                        dst[n] = (((v << 8) >> 8) / 8388608f);
                    }
                    break;
                case SampleFormat.S24BE:
                    for (int n = 0; n < frames; n++, p += stride)
                    {
                        int v = (source[p] << 16) | (source[p + 1] << 8) | source[p + 2];
                        dst[n] = (((v << 8) >> 8) / 8388608f);
                    }
                    break;
                case SampleFormat.S32LE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = BinaryPrimitives.ReadInt32LittleEndian(source[p..]) / 2147483648f;
                    break;
                case SampleFormat.S32BE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = BinaryPrimitives.ReadInt32BigEndian(source[p..]) / 2147483648f;
                    break;
                case SampleFormat.F32LE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = BinaryPrimitives.ReadSingleLittleEndian(source[p..]);
                    break;
                case SampleFormat.F32BE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = BinaryPrimitives.ReadSingleBigEndian(source[p..]);
                    break;
                case SampleFormat.F64LE:
                    // Doubles are narrowed to float, so precision beyond float is lost.
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = (float)BinaryPrimitives.ReadDoubleLittleEndian(source[p..]);
                    break;
                case SampleFormat.F64BE:
                    for (int n = 0; n < frames; n++, p += stride) dst[n] = (float)BinaryPrimitives.ReadDoubleBigEndian(source[p..]);
                    break;
            }
        }
    }

    /// <summary>Converts a float sample to the integer range of a <paramref name="bits"/>-bit PCM value.</summary>
    public static int ToInteger(float sample, int bits)
    {
        // Any bit depth other than 8, 16 or 24 uses the 32-bit scale.
        float scale = bits switch { 8 => 128f, 16 => 32768f, 24 => 8388608f, _ => 2147483648f };
        if (float.IsNaN(sample)) return 0;
        // The result is clamped to [-scale, scale - 1]. At 16 bits, 1.0 rounds to 32768 and clips
        // to 32767, while -1.0 stays -32768. Infinities clip to the nearest bound.
        double v = Math.Round(sample * scale, MidpointRounding.AwayFromZero);
        double max = scale - 1.0; // clip at the largest positive value
        return (int)Math.Max(-scale, Math.Min(max, v));
    }

    /// <summary>Encodes per-channel floats into interleaved PCM bytes, converting them to <paramref name="format"/>.</summary>
    public static void Encode(IReadOnlyList<float[]> channels, int start, int frames, SampleFormat format, Span<byte> destination)
    {
        int count = channels.Count;
        int bps = BytesPerSample(format);
        for (int ch = 0; ch < count; ch++)
        {
            // Only frames start to start + frames - 1 of each channel are taken. The destination
            // is filled from byte 0 and must hold frames * channel count * bps bytes.
            var src = channels[ch].AsSpan(start, frames);
            int p = ch * bps;
            int stride = count * bps;

            for (int n = 0; n < frames; n++, p += stride)
            {
                var d = destination[p..];
                float v = src[n];
                switch (format)
                {
                    case SampleFormat.U8:
                        // Adds 128 to undo the offset-binary mapping used when decoding U8.
                        d[0] = (byte)(ToInteger(v, 8) + 128);
                        break;
                    case SampleFormat.S8:
                        // The clamped value fits in -128..127, so narrowing through sbyte keeps
                        // its two's-complement byte.
                        d[0] = unchecked((byte)(sbyte)ToInteger(v, 8));
                        break;
                    case SampleFormat.S16LE:
                        BinaryPrimitives.WriteInt16LittleEndian(d, (short)ToInteger(v, 16));
                        break;
                    case SampleFormat.S16BE:
                        BinaryPrimitives.WriteInt16BigEndian(d, (short)ToInteger(v, 16));
                        break;
                    case SampleFormat.S24LE:
                    {
                        int iv = ToInteger(v, 24);
                        // The low three bytes of the two's-complement int are written, which keeps
                        // the sign for negative values in 24 bits.
                        d[0] = (byte)iv; d[1] = (byte)(iv >> 8); d[2] = (byte)(iv >> 16);
                        break;
                    }
                    case SampleFormat.S24BE:
                    {
                        int iv = ToInteger(v, 24);
                        d[0] = (byte)(iv >> 16); d[1] = (byte)(iv >> 8); d[2] = (byte)iv;
                        break;
                    }
                    case SampleFormat.S32LE:
                        BinaryPrimitives.WriteInt32LittleEndian(d, ToInteger(v, 32));
                        break;
                    case SampleFormat.S32BE:
                        BinaryPrimitives.WriteInt32BigEndian(d, ToInteger(v, 32));
                        break;
                    case SampleFormat.F32LE:
                        BinaryPrimitives.WriteSingleLittleEndian(d, v);
                        break;
                    case SampleFormat.F32BE:
                        BinaryPrimitives.WriteSingleBigEndian(d, v);
                        break;
                    case SampleFormat.F64LE:
                        // Floats are widened to double exactly, so F64 output carries only float
                        // precision.
                        BinaryPrimitives.WriteDoubleLittleEndian(d, v);
                        break;
                    case SampleFormat.F64BE:
                        BinaryPrimitives.WriteDoubleBigEndian(d, v);
                        break;
                }
            }
        }
    }

    /// <summary>Interleaves per-channel floats and writes them to the stream.</summary>
    public static void WriteInterleaved(Stream stream, IReadOnlyList<float[]> channels, SampleFormat format)
    {
        // The frame count comes from channel 0. Any shorter channel makes Encode's AsSpan throw.
        // With no channels, nothing is written.
        int frames = channels.Count == 0 ? 0 : channels[0].Length;
        int bytesPerFrame = BytesPerSample(format) * channels.Count;
        // The buffer holds 65536 frames and is reused for every chunk.
        var buffer = new byte[65536 * bytesPerFrame];
        for (int written = 0; written < frames; written += 65536)
        {
            // The final chunk covers only the remaining frames, and only its encoded bytes are
            // written.
            int chunk = Math.Min(65536, frames - written);
            Encode(channels, written, chunk, format, buffer);
            stream.Write(buffer, 0, chunk * bytesPerFrame);
        }
    }
}
