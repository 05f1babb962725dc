/*
 * Reads AIFF and AIFC files by walking their big-endian chunks: COMM supplies the channel count,
 * frame count, bit depth, sample rate and compression type, and SSND supplies where the samples
 * start. The compression type and bit depth are then mapped to a sample format, or to an Apple
 * IMA4 ADPCM layout. The frame count is clamped to what the file really holds. Info and Read both
 * go through ReadLayout, and Read then seeks to the data offset before decoding. Write emits a
 * plain AIFF: a fixed 54-byte header followed by interleaved samples.
 */
using System.Buffers.Binary;

namespace WaveStudio.Core.IO;

/// <summary>
/// AIFF/AIFC <see cref="AudioIO"/> импорт: целочисленный PCM, float,
/// A-law/μ-law и Apple IMA4.
/// </summary>
public static class AiffFile
{
    /// <summary>Узнаёт файл по первым двенадцати байтам.</summary>
    public static bool Matches(ReadOnlySpan<byte> head) =>
        head.Length >= 12 && head[..4].SequenceEqual("FORM"u8) &&
        (head[8..12].SequenceEqual("AIFF"u8) || head[8..12].SequenceEqual("AIFC"u8));

    /// <summary>
    /// Adpcm is set only for IMA4 files; DataOffset is the absolute byte position of the first
    /// sample.
    /// </summary>
    internal readonly record struct Layout(AudioFileInfo Info, long DataOffset, SampleFormat Format,
        AdpcmLayout? Adpcm = null);

    /// <summary>
    /// The walk runs to the end of the stream, so a later COMM overrides an earlier one and the
    /// stream is left past the last chunk.
    /// </summary>
    internal static Layout ReadLayout(Stream stream)
    {
        Span<byte> head = stackalloc byte[12];
        stream.ReadExactly(head);
        if (!Matches(head))
            throw new StudioException(Loc.L("Это не AIFF-файл."));
        bool compressed = head[8..12].SequenceEqual("AIFC"u8);
        long fileLength = stream.Length;
        int channels = 0,
            bits = 0;
        long frames = 0;
        double sampleRate = 0;
        string? compression = null;
        long soundPos = -1;
        Span<byte> tag = stackalloc byte[8];
        // A trailing fragment shorter than a chunk header is ignored.
        while (stream.Position + 8 <= fileLength)
        {
            stream.ReadExactly(tag);
            string id = System.Text.Encoding.ASCII.GetString(tag[..4]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(tag[4..8]);
            long chunkStart = stream.Position;
            if (id == "COMM" && size >= 18)
            {
                // The read is capped at 64 bytes; size >= 18 guarantees the ten-byte rate field,
                // but the four-byte compression type needs at least 22 bytes.
                var comm = new byte[Math.Min(size, 64)];
                stream.ReadExactly(comm);
                channels = BinaryPrimitives.ReadInt16BigEndian(comm);
                frames = BinaryPrimitives.ReadUInt32BigEndian(comm.AsSpan(2));
                bits = BinaryPrimitives.ReadInt16BigEndian(comm.AsSpan(6));
                sampleRate = ReadExtended(comm.AsSpan(8, 10));
                if (compressed && comm.Length >= 22) compression = System.Text.Encoding.ASCII.GetString(comm, 18, 4);
            }
            else if (id == "SSND" && size >= 8)
            {
                stream.ReadExactly(tag);
                // The 8 skips SSND's offset and block-size fields. Write's header puts SSND's body
                // at 46 with offset 0, giving soundPos 54.
                soundPos = chunkStart + 8
                    + BinaryPrimitives.ReadUInt32BigEndian(tag[..4]); // смещение данных
            }
            // Odd chunk sizes carry a pad byte, so size 9 moves on by 10. Clamping to the file
            // length ends the loop on an oversized size.
            stream.Position = Math.Min(chunkStart + size + (size & 1), fileLength);
        }
        // Written as !(x > 0) so a NaN rate from the extended field is rejected too.
        if (soundPos < 0 || channels <= 0 || !(sampleRate > 0))
            throw new StudioException(Loc.L("Повреждённый AIFF-файл."));
        if (compression is "ima4" or "IMA4")
        {
            var adpcm = AdpcmLayout.AppleIma4(channels);
            // Here the COMM frame field is compared with a block count, and it is also capped by
            // the whole blocks that fit after soundPos. Frames are blocks times samples per block.
            long blocks = Math.Min(frames, Math.Max(0, fileLength - soundPos) / adpcm.BlockAlign);
            return new Layout(new AudioFileInfo(sampleRate, blocks * adpcm.SamplesPerBlock,
                channels, 16, false), soundPos, SampleFormat.S16BE, adpcm);
        }
        // Compression codes are space-padded four-character tags, hence the trim. Plain AIFF has
        // none (null). Integer cases depend on bits, while float and log cases ignore it. Any
        // other pair yields null and is rejected.
        SampleFormat? sampleFormat = (compression?.TrimEnd(' '), bits) switch
        {
            (null or "NONE" or "twos", 8) => SampleFormat.S8,
            (null or "NONE" or "twos", 16) => SampleFormat.S16BE,
            (null or "NONE" or "twos", 24) => SampleFormat.S24BE,
            (null or "NONE" or "twos", 32) => SampleFormat.S32BE,
            ("sowt", 16) => SampleFormat.S16LE,
            ("sowt", 24) => SampleFormat.S24LE,
            ("sowt", 32) => SampleFormat.S32LE,
            ("fl32" or "FL32", _) => SampleFormat.F32BE,
            ("fl64" or "FL64", _) => SampleFormat.F64BE,
            ("ulaw" or "ULAW", _) => SampleFormat.ULaw,
            ("alaw" or "ALAW", _) => SampleFormat.ALaw,
            _ => null
        };
        if (sampleFormat is not { } format)
            throw new StudioException(Loc.L("Этот формат аудио не поддерживается."));
        // For 16-bit stereo a frame is 4 bytes, so 1000 bytes after soundPos give 250 frames.
        // Max(0, …) covers an offset past the file end.
        long framesInFile = (fileLength - soundPos) / (Pcm.BytesPerSample(format) * channels);
        return new Layout(new AudioFileInfo(sampleRate, Math.Min(frames, Math.Max(0, framesInFile)),
            channels, bits, Pcm.IsFloat(format)), soundPos, format);
    }

    public static AudioFileInfo Info(string path)
    {
        using var stream = File.OpenRead(path);
        return ReadLayout(stream).Info;
    }

    public static DecodedAudio Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1 << 16);
        var layout = ReadLayout(stream);
        // ReadLayout leaves the position at the end of its chunk walk, so this seek is required.
        stream.Position = layout.DataOffset;
        return new DecodedAudio(layout.Adpcm != null
            ? Adpcm.Decode(stream, layout.Info.Frames, layout.Info.Channels, layout.Adpcm)
            : Pcm.ReadInterleaved(stream, layout.Info.Frames, layout.Info.Channels, layout.Format),
            layout.Info.SampleRate);
    }

    /// <summary>80-битное extended-число (IEEE 754) big-endian — частота в COMM.</summary>
    private static double ReadExtended(ReadOnlySpan<byte> bytes)
    {
        // The format has a sign bit, a 15-bit exponent biased by 16383 and a 64-bit mantissa with
        // an explicit integer bit. For 44100, the exponent field is 16398 and the mantissa is
        // 44100·2^48, giving 44100·2^48·2^(16398−16383−63) = 44100.
        int exponent = ((bytes[0] & 0x7F) << 8) | bytes[1];
        ulong mantissa = BinaryPrimitives.ReadUInt64BigEndian(bytes[2..]);
        if (exponent == 0 && mantissa == 0) return 0;
        double magnitude = mantissa * Math.Pow(2, exponent - 16383 - 63);
        return (bytes[0] & 0x80) == 0 ? magnitude : -magnitude;
    }

    private static void WriteExtended(double value, Span<byte> bytes)
    {
        bytes.Clear();
        // Zero, negative and NaN rates leave all ten bytes zero, which ReadExtended returns as 0.
        if (!(value > 0)) return;
        int exponent = (int)Math.Floor(Math.Log2(value));
        double fraction = value / Math.Pow(2, exponent);
        // These loops correct any rounding in Log2 so the fraction ends in [1, 2).
        while (fraction >= 2) { fraction /= 2; exponent += 1; }
        while (fraction < 1) { fraction *= 2; exponent -= 1; }
        // A fraction in [1, 2) scaled by 2^63 sets the top bit, the explicit integer bit.
        ulong mantissa = (ulong)(fraction * Math.Pow(2, 63));
        int biased = exponent + 16383;
        bytes[0] = (byte)(biased >> 8 & 0x7F);
        bytes[1] = (byte)biased;
        BinaryPrimitives.WriteUInt64BigEndian(bytes[2..], mantissa);
    }

    /// <summary>
    /// Writes big-endian integer PCM as a plain AIFF file: a COMM chunk, then an SSND chunk with
    /// zero offset and block size.
    /// </summary>
    public static void Write(string path, IReadOnlyList<float[]> channels, int sampleRate, int bits)
    {
        // Any width other than 8, 16 or 32 falls back to 24-bit, as in WavFile.Write.
        SampleFormat format = bits switch
        {
            8 => SampleFormat.S8,
            16 => SampleFormat.S16BE,
            32 => SampleFormat.S32BE,
            _ => SampleFormat.S24BE
        };
        int count = channels.Count;
        // The frame count comes from the first channel.
        int frames = count == 0 ? 0 : channels[0].Length;
        int sampleBytes = Pcm.BytesPerSample(format);
        long dataBytes = (long)frames * count * sampleBytes;
        // The FORM size counts what follows its own 8-byte header: the form type (4), COMM (8 +
        // 18), the SSND header (8 + 8), the samples and the pad byte.
        long formSize = 4 + 26 + 16 + dataBytes + (dataBytes & 1);
        // The FORM size field is 32 bits wide.
        if (formSize > uint.MaxValue)
            throw new StudioException(Loc.L("Файл AIFF получился бы больше 4 ГБ."));
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        // 54 bytes is 12 for the FORM header, 26 for COMM and 16 for the SSND header and its two
        // fields.
        Span<byte> header = stackalloc byte[54];
        header.Clear();
        "FORM"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..], (uint)formSize);
        "AIFF"u8.CopyTo(header[8..]);
        "COMM"u8.CopyTo(header[12..]);
        BinaryPrimitives.WriteUInt32BigEndian(header[16..], 18);
        BinaryPrimitives.WriteInt16BigEndian(header[20..], (short)count);
        BinaryPrimitives.WriteUInt32BigEndian(header[22..], (uint)frames);
        // Deriving bits from the chosen format means an unsupported width such as 20 is recorded
        // as 24.
        BinaryPrimitives.WriteInt16BigEndian(header[26..], (short)(sampleBytes * 8));
        WriteExtended(sampleRate, header.Slice(28, 10));
        "SSND"u8.CopyTo(header[38..]);
        // The SSND size counts its offset and block-size fields, which stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(header[42..], (uint)(8 + dataBytes));
        output.Write(header);
        // The samples start at byte 54, the soundPos that ReadLayout computes for this file.
        Pcm.WriteInterleaved(output, channels, format);
        // The pad byte keeps the chunk length even and matches the size counted in formSize.
        if ((dataBytes & 1) != 0) output.WriteByte(0);
    }
}
