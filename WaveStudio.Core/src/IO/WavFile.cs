using System.Buffers.Binary;

namespace WaveStudio.Core.IO;

/// <summary>
/// RIFF/WAVE (RF64) <see cref="AudioIO"/> импорт и экспорт: PCM 8–32 бит,
/// IEEE float, A-law/μ-law, MS-ADPCM и IMA-ADPCM. Странности, с которыми
/// живёт звукопроизводство: поля <c>fmt</c> врут про ширину конверторов,
/// RIFF обрезают на 4 ГБ, data-чанки пишут с нулевыми размерами.
/// </summary>
/// <remarks>
/// Там, где размер чанка data равен нулю (файл закрыли, не завершив
/// запись), данные считаются до конца потока. Настоящую позицию данных
/// даёт проход по чанкам.
/// </remarks>
public static class WavFile
{
    /// <summary>Узнаёт файл по первым двенадцати байтам.</summary>
    public static bool Matches(ReadOnlySpan<byte> head) =>
        head.Length >= 12 &&
        (head[..4].SequenceEqual("RIFF"u8) || head[..4].SequenceEqual("RF64"u8) ||
         head[..4].SequenceEqual("BW64"u8)) && head[8..12].SequenceEqual("WAVE"u8);

    /// <summary>
    /// Parsed header of a WAV file: stream info, byte offset of the first sample, on-disk sample
    /// format and, for ADPCM only, the block layout.
    /// </summary>
    internal readonly record struct Layout(AudioFileInfo Info, long DataOffset, SampleFormat Format,
        AdpcmLayout? Adpcm = null);

    /// <remarks>
    /// Разобранный заголовок чужого или битого файла способен врать о
    /// размерах. Всё, что в нём отведено под буфер и счёт, сверяется с
    /// файлом и жёстко ограничивается: иначе выделение заказывают по числу
    /// из чужого заголовка.
    /// </remarks>
    internal static Layout ReadLayout(Stream stream)
    {
        Span<byte> head = stackalloc byte[12];
        stream.ReadExactly(head);
        if (!Matches(head))
            throw new StudioException(Loc.L("Это не WAV-файл."));

        // RF64 and BW64 both carry 0xFFFFFFFF in 32-bit sizes and take the real data size from
        // ds64.
        bool rf64 = !head[..4].SequenceEqual("RIFF"u8);
        long fileLength = stream.Length;
        long ds64Data = -1L;
        // До чанка fmt количество каналов неизвестно, и всё, что завязано с
        // этим числом, дожидается его появления.
        int channels = 0,
            bits = 0,
            align = 0,
            format = 0,
            samplesPerBlock = 0;
        short[] coefficients = AdpcmLayout.MsDefaultCoefficients;
        double sampleRate = 0;
        long dataOffset = -1,
            dataLength = 0,
            factFrames = -1;
        Span<byte> tag = stackalloc byte[8], field = stackalloc byte[16];
        // The loop stops when fewer than eight bytes remain, so a trailing partial chunk header is
        // ignored rather than read past the end.
        while (stream.Position + 8 <= fileLength)
        {
            stream.ReadExactly(tag);
            string id = System.Text.Encoding.ASCII.GetString(tag[..4]);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(tag[4..8]);
            long chunkStart = stream.Position;
            if (id == "ds64" && size >= 16)
            {
                stream.ReadExactly(field);
                // Bytes 8 to 15 of ds64 hold the 64-bit data size; the RIFF size in bytes 0 to 7
                // is not used.
                ds64Data = (long)BinaryPrimitives.ReadUInt64LittleEndian(field[8..16]);
            }
            else if (id == "fmt " && size >= 16)
            {
                // At most 64 bytes go to the buffer, so a huge fmt size cannot force a huge
                // allocation; the rest of the chunk is skipped by the seek below.
                var fmt = new byte[Math.Min(size, 64)];
                stream.ReadExactly(fmt);
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
                align = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(12));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                if (format == 0xFFFE /* WAVEFORMATEXTENSIBLE */ && fmt.Length >= 26)
                    // Реальную природу отсчётов таит подформат
                    format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
                else if (format is 2 or 17 /* MS- и IMA-ADPCM */ && fmt.Length >= 20)
                    samplesPerBlock = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(18));
                if (format == 2 && fmt.Length >= 22)
                {
                    // The coefficient count from the file is capped by what the 64-byte buffer
                    // actually holds, two shorts per pair starting at offset 22.
                    int count = Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(20)),
                        (fmt.Length - 22) / 4);
                    if (count > 0)
                    {
                        coefficients = new short[2 * count];
                        for (int i = 0; i < coefficients.Length; i++)
                            coefficients[i] = BinaryPrimitives.ReadInt16LittleEndian(fmt.AsSpan(22 + 2 * i));
                    }
                }
            }
            else if (id == "fact" && size >= 4)
            {
                stream.ReadExactly(field[..4]);
                factFrames = BinaryPrimitives.ReadUInt32LittleEndian(field);
            }
            else if (id == "data")
            {
                dataOffset = chunkStart;
                // The ds64 size is taken only when ds64 came before data; otherwise the 32-bit
                // field is used as written.
                if (rf64 && size == 0xFFFFFFFFL && ds64Data >= 0) size = ds64Data;
                // 0 вместо настоящего размера пишут при незавершённой записи:
                // всё, что осталось в файле, и есть звук
                dataLength = Math.Min(size == 0 ? long.MaxValue : size, fileLength - chunkStart);
                // fmt уже прочитан — дальше файл не читают
                if (channels > 0) break;
            }
            // Chunks are padded to an even length, so an odd size skips one extra byte.
            long next = chunkStart + size + (size & 1);
            // A data chunk of unknown length or one that overruns the file has nothing valid after
            // it, so the search stops here.
            if (id == "data" && (size == 0 || next > fileLength)) break;
            stream.Position = Math.Min(next, fileLength);
        }
        if (dataOffset < 0 || channels <= 0 || sampleRate <= 0)
            throw new StudioException(Loc.L("Повреждённый WAV-файл."));
        bool isAdpcm = format is 2 or 17;
        if (isAdpcm)
        {
            // ADPCM декодируется в 16-битный PCM
            int overhead = format == 17 ? 4 * channels : 7 * channels;
            // Largest number of samples a block can hold with this align. IMA: 4 header bytes per
            // channel, then 8 samples per 4 bytes per channel, plus the header sample; for example
            // align 1024 in stereo gives (1024-8)/8*8+1 = 1017. MS: 7 header bytes per channel and
            // two samples per byte, plus the two header samples; for example 1024 in stereo gives
            // (1024-14)*2/2+2 = 1012.
            int full = align <= overhead ? 0
                : format == 17 ? (align - overhead) / (4 * channels) * 8 + 1
                : (align - overhead) * 2 / channels + 2;
            // A missing samplesPerBlock, or one larger than the block can hold, is replaced by the
            // computed limit.
            if (samplesPerBlock <= 0 || samplesPerBlock > full) samplesPerBlock = full;
            if (samplesPerBlock <= 0)
                throw new StudioException(Loc.L("Повреждённый WAV-файл."));
            var adpcm = new AdpcmLayout(format == 17 ? AdpcmKind.ImaWav : AdpcmKind.MsWav,
                align, samplesPerBlock, coefficients);
            long frames = adpcm.Frames(dataLength, channels);
            // Кадров в чанке не должно быть больше, чем сказано в fact
            if (factFrames >= 0 && factFrames < frames) frames = factFrames;
            return new Layout(new AudioFileInfo(sampleRate, frames, channels, 16, false),
                dataOffset, SampleFormat.S16LE, adpcm);
        }
        SampleFormat sampleFormat = (format, bits) switch
        {
            (1, 8) => SampleFormat.U8,
            (1, 16) => SampleFormat.S16LE,
            (1, 24) => SampleFormat.S24LE,
            (1, 32) => SampleFormat.S32LE,
            (3, 32) => SampleFormat.F32LE,
            (3, 64) => SampleFormat.F64LE,
            (6, 8) => SampleFormat.ALaw,
            (7, 8) => SampleFormat.ULaw,
            _ => (SampleFormat?)null
        } ?? throw new StudioException(Loc.L("Этот формат аудио не поддерживается."));
        // Шаг кадра храним наш: звук берём даже со вздорного fmt
        int framesAlign = Pcm.BytesPerSample(sampleFormat) * channels;
        // The frame step is always computed from format and channels, so dividing by it below can
        // never hit a zero or a false align.
        if (align != framesAlign) align = framesAlign;
        // Integer division drops a trailing partial frame.
        return new Layout(new AudioFileInfo(sampleRate, dataLength / align, channels, bits, format == 3),
            dataOffset, sampleFormat);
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
        stream.Position = layout.DataOffset;
        return new DecodedAudio(layout.Adpcm != null
            ? Adpcm.Decode(stream, layout.Info.Frames, layout.Info.Channels, layout.Adpcm)
            : Pcm.ReadInterleaved(stream, layout.Info.Frames, layout.Info.Channels, layout.Format),
            layout.Info.SampleRate);
    }

    public static void Write(string path, IReadOnlyList<float[]> channels, int sampleRate, int bits,
        bool isFloat)
    {
        // Arm order matters: float is F32 unless 64 is asked for, and any other integer width
        // falls back to 24-bit.
        SampleFormat format = (isFloat, bits) switch
        {
            (false, 8) => SampleFormat.U8,
            (false, 16) => SampleFormat.S16LE,
            (true, 64) => SampleFormat.F64LE,
            (true, _) => SampleFormat.F32LE,
            (false, 32) => SampleFormat.S32LE,
            _ => SampleFormat.S24LE
        };
        int count = channels.Count;
        int frames = count == 0 ? 0 : channels[0].Length;
        int sampleBytes = Pcm.BytesPerSample(format);
        // Done in long so that frames times channels times width cannot overflow int.
        long dataBytes = (long)frames * count * sampleBytes;
        // 16-байтный fmt вежлив к простым читателям, 18-байтный нужен float
        int fmtSize = isFloat ? 18 : 16;
        // Size of the whole file, including the 8-byte RIFF header and the pad byte. The field
        // below holds only that minus 8, so the check here runs slightly tighter than the format
        // requires.
        long riffSize = 12 + fmtSize + (isFloat ? 12 : 0) + 8 + dataBytes + (dataBytes & 1);
        if (riffSize > uint.MaxValue)
            throw new StudioException(Loc.L("Файл WAV получился бы больше 4 ГБ."));
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write("RIFF"u8);
        writer.Write((uint)riffSize);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(fmtSize);
        writer.Write((ushort)(isFloat ? 3 : 1));
        writer.Write((ushort)count);
        writer.Write(sampleRate);
        writer.Write(sampleRate * count * sampleBytes);
        writer.Write((ushort)(count * sampleBytes));
        writer.Write((ushort)(sampleBytes * 8));
        if (isFloat)
        {
            writer.Write((ushort)0); // cbSize
            writer.Write("fact"u8);
            writer.Write(4);
            writer.Write(frames);
        }
        writer.Write("data"u8);
        writer.Write((uint)dataBytes);
        // BinaryWriter buffers data, so it is flushed before samples go straight to the stream;
        // otherwise the header would land after the samples.
        writer.Flush();
        Pcm.WriteInterleaved(output, channels, format);
        // The pad byte keeps the chunk length even and matches the size counted in riffSize.
        if ((dataBytes & 1) != 0) output.WriteByte(0);
    }
}
