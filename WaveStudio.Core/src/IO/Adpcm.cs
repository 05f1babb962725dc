/*
 * Decodes block-based ADPCM audio from a stream into per-channel float arrays, and builds
 * 256-entry byte-to-float tables for µ-law and A-law. Decode reads one BlockAlign-sized block at a
 * time and passes it to one of three per-channel decoders, chosen by the layout kind. Each decoder
 * fills the shared short buffer with that channel's 16-bit samples and returns how many it wrote.
 * Only the IMA4 decoder keeps state between blocks, in a per-channel slot that Decode owns and
 * passes by reference. The IMA WAV and IMA4 decoders share the nibble step routine and its tables,
 * while the MS decoder uses its own adaptation table.
 */
namespace WaveStudio.Core.IO;

/// Декодер ADPCM-вариантов: возвращает float-семплы [-1;1] по формулам
/// libsndfile — IMA4 (ima_adpcm.c), IMA WAV и MS WAV (msadpcm.c), µ-law/A-law (ulaw.c/alaw.c).
internal static class Adpcm
{
    /// Декодирует не более <paramref name="frames"/> кадров многоканальных блоков (IMA4: по 34 байта
    /// на канал подряд, WAV-варианты: данные каналов чередуются внутри блока).
    public static float[][] Decode(Stream stream, long frames, int channels, AdpcmLayout layout)
    {
        var result = new float[channels][];
        for (int ch = 0; ch < channels; ch++)
        {
            result[ch] = new float[frames];
        }

        var block = new byte[layout.BlockAlign];
        var chunk = new short[layout.SamplesPerBlock];
        // Each slot starts null, so the first IMA4 block of a channel always uses its header
        // predictor as is.
        var ima4 = new (int, int)?[channels];  // предиктор/шаг конца предыдущего блока IMA4 канала
        long produced = 0;

        while (produced < frames)
        {
            // A short final block is still decoded: ReadAtLeast returns fewer bytes instead of
            // throwing, and the read count limits the span the decoders see.
            int read = stream.ReadAtLeast(block, block.Length, throwOnEndOfStream: false);
            if (read <= 0)
            {
                break;
            }

            int blockSamples = 0;
            for (int ch = 0; ch < channels; ch++)
            {
                int written = layout.Kind switch
                {
                    AdpcmKind.ImaWav => ImaWavChannel(block.AsSpan(0, read), ch, channels, chunk),
                    AdpcmKind.MsWav => MsWavChannel(block.AsSpan(0, read), ch, channels, layout.Coefficients, chunk),
                    _ => Ima4Channel(block.AsSpan(0, read), ch, chunk, ref ima4[ch]),
                };
                // Each channel copies its own count, but only the last channel's count moves
                // produced forward; a zero count ends the loop after this block.
                blockSamples = written;

                // Caps the copy at the frames still wanted; for example, 64 decoded samples with
                // 10 frames left copies 10.
                int take = (int)Math.Min(blockSamples, frames - produced);
                for (int i = 0; i < take; i++)
                {
                    // Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
                    result[ch][produced + i] = chunk[i] / 32768f;
                }
            }

            if (blockSamples <= 0)
            {
                break;
            }

            produced += Math.Min(blockSamples, frames - produced);
            // A short read means the stream ended inside this block, so no further read is tried.
            if (read < block.Length)
            {
                break;  // достигнут конец данных
            }
        }

        // Trims the arrays when the data held fewer frames than requested, so each length equals
        // produced.
        if (produced < frames)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                Array.Resize(ref result[ch], (int)produced);
            }
        }

        return result;
    }

    /// <summary>
    /// Saturates instead of wrapping, so a predictor that overshoots stays at the 16-bit limits.
    /// </summary>
    private static short Clamp(int value) => (short)Math.Clamp(value, short.MinValue, short.MaxValue);

    private static readonly int[] Steps =
    [
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66,
        73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408,
        449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
        2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630,
        9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794,
        32767,
    ];

    /// <summary>
    /// Index change chosen by the low 3 bits of a nibble: small codes step down by one, larger ones
    /// step up by 2 to 8.
    /// </summary>
    private static readonly int[] IndexSteps = [-1, -1, -1, -1, 2, 4, 6, 8];

    /// Один IMA-ADPCM-нибл (ima_adpcm.c ima_decode_block): предиктор/шаг обновляются по месту.
    private static short ImaNibble(int nibble, ref int predictor, ref int index)
    {
        // The difference is step/8, plus step, step/2 and step/4 for bits 2, 1 and 0. For example,
        // step 7 and nibble 5 give 0+7+1 = 8, which is added because bit 3 is clear, and the index
        // rises by 4.
        int step = Steps[index];
        int diff = step >> 3;
        if ((nibble & 4) != 0)
        {
            diff += step;
        }
        if ((nibble & 2) != 0)
        {
            diff += step >> 1;
        }
        if ((nibble & 1) != 0)
        {
            diff += step >> 2;
        }

        predictor = Clamp((nibble & 8) != 0 ? predictor - diff : predictor + diff);
        // Keeps the index inside the step table, whatever value the header held.
        index = Math.Clamp(index + IndexSteps[nibble & 7], 0, Steps.Length - 1);
        return (short)predictor;
    }

    /// IMA ADPCM из WAV: заголовок ch-канала = [int16 предиктор][u8 индекс][u8 0], далее по 4 байта
    /// на канал поочерёдно, по 8 сэмплов в каждых 4 байтах, младший нибл первым (ima_block_read_ima).
    private static int ImaWavChannel(ReadOnlySpan<byte> block, int channel, int channels, short[] output)
    {
        // A block too short for all the channel headers yields no samples, and this stops Decode.
        if (block.Length < 4 * channels)
        {
            return 0;
        }

        int predictor = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
            block[(4 * channel)..]);
        // A header index out of range is clamped to the last table entry.
        int index = Math.Min(block[4 * channel + 2], Steps.Length - 1);
        int count = 0;
        // The header predictor itself is the channel's first output sample.
        output[count++] = (short)predictor;

        // Channel data groups start after all the headers and repeat every 4*channels bytes; in
        // stereo, channel 1 reads bytes 12, 20, 28 and onward.
        for (int pos = 4 * channels + 4 * channel; pos + 4 <= block.Length && count < output.Length;
            pos += 4 * channels)
        {
            for (int b = 0; b < 4 && count < output.Length; b++)
            {
                output[count++] = ImaNibble(block[pos + b] & 0x0F, ref predictor, ref index);
                if (count < output.Length)
                {
                    output[count++] = ImaNibble(block[pos + b] >> 4, ref predictor, ref index);
                }
            }
        }

        return count;
    }

    /// IMA4 (Apple AIFF 'ima4'): блок ch-канала = 34 байта = [big-endian: биты 15-7 предиктор со
    /// знаком, биты 6-0 индекс][32 байта = 64 нибла, младший первым], на блок — 64 сэмпла канала.
    /// Если заголовок совпадает с конечным состоянием предыдущего блока канала, предиктор берётся
    /// из этого состояния полностью.
    private static int Ima4Channel(
        ReadOnlySpan<byte> block, int channel, short[] output, ref (int Predictor, int Index)? state)
    {
        // Each channel owns a contiguous 34-byte slice. The output must hold at least 64 entries,
        // since the loop writes 64 without checking.
        int offset = 34 * channel;
        if (block.Length < offset + 34)
        {
            return 0;
        }

        var header = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(block[offset..]);
        // Masking keeps the top 9 bits as a signed value; for example, header 0x1234 gives
        // predictor 0x1200 (4608) and index 0x34 (52).
        int predictor = unchecked((short)(header & 0xFF80));
        int index = Math.Min(header & 0x7F, Steps.Length - 1);
        // The full-precision predictor is restored only when both checks match: the stored
        // predictor with its low 7 bits cleared, and the stored index.
        if (state is var (prevPredictor, prevIndex) && (prevPredictor & ~0x7F) == predictor && prevIndex == index)
        {
            // Заголовок продолжает предыдущий блок — младшие биты предиктора не теряются.
            predictor = prevPredictor;
        }

        for (int p = 0; p < 32; p++)
        {
            byte value = block[offset + 2 + p];
            output[2 * p] = ImaNibble(value & 0x0F, ref predictor, ref index);
            output[2 * p + 1] = ImaNibble(value >> 4, ref predictor, ref index);
        }

        // Saves the end state for this channel's next block.
        state = (predictor, index);
        return 64;
    }

    /// MS ADPCM из WAV: блок ch-канала = [u8 bpred][int16 delta][int16 sample1][int16 sample2]
    /// + оставшиеся байты чередующимися MSB-first 4-битными кодами (msadpcm.c wav_w64_msadpcm_decode_block).
    private static int MsWavChannel(ReadOnlySpan<byte> block, int channel, int channels, short[] coefficients, short[] output)
    {
        if (block.Length < 7 * channels)
        {
            return 0;
        }

        // Header fields are interleaved by channel. The predictor indices take the first channels
        // bytes, followed by int16 arrays of deltas, sample1 and sample2, for 7*channels bytes in
        // all.
        int bpred = block[channel];
        // An index whose coefficient pair lies outside the table falls back to pair 0.
        if (2 * bpred + 1 >= coefficients.Length)
        {
            bpred = 0;
        }
        int coef1 = coefficients[2 * bpred];
        int coef2 = coefficients[2 * bpred + 1];
        int delta = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
            block[(channels + 2 * channel)..]);
        int sample1 = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
            block[(3 * channels + 2 * channel)..]);
        int sample2 = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
            block[(5 * channels + 2 * channel)..]);

        int count = 0;
        // The older sample2 is emitted before sample1.
        output[count++] = (short)sample2;
        if (count < output.Length)
        {
            output[count++] = (short)sample1;
        }

        ReadOnlySpan<byte> code = block[(7 * channels)..];
        int sampleCount = (block.Length - 7 * channels) * 2;
        // Nibble i belongs to channel i mod channels, and an even i reads the high nibble; in
        // stereo, channel 0 takes the high nibble and channel 1 the low nibble of each byte.
        for (int i = channel; i < sampleCount && count < output.Length; i += channels)
        {
            int value = code[i / 2] >> (i % 2 == 0 ? 4 : 0) & 0x0F;
            // Codes 8 to 15 are treated as -8 to -1.
            int signed = value >= 8 ? value - 16 : value;
            int predicted = ((sample1 * coef1 + sample2 * coef2) >> 8) + signed * delta;
            int sample = Clamp(predicted);

            // Delta is scaled by the code's factor and kept at 16 or more; for example, delta 100
            // and code 4 give 307*100>>8 = 119.
            delta = Math.Max(16, MsAdaptation[value] * delta >> 8);
            sample2 = sample1;
            sample1 = sample;
            output[count++] = (short)sample;
        }

        return count;
    }

    // Таблица адаптации шага MS ADPCM (msadpcm.c).
    private static readonly int[] MsAdaptation =
    [
        230, 230, 230, 230, 307, 409, 512, 614, 768, 614, 512, 409, 307, 230, 230, 230,
    ];

    /// Таблица µ-law/A-law (G.711) → float: 16-битное значение / 32768.
    private static float[] BuildTable(Func<int, int> decode)
    {
        // One entry per possible byte value, so a coded byte indexes its float directly.
        var table = new float[256];
        for (int i = 0; i < 256; i++)
        {
            table[i] = decode(i) / 32768f;
        }
        return table;
    }

    public static readonly float[] MuLaw = BuildTable(MuLawSample);
    public static readonly float[] ALaw = BuildTable(ALawSample);

    private static int MuLawSample(int value)
    {
        // For example, byte 0xFF inverts to 0 and gives 132-132 = 0, while byte 0x00 inverts to
        // 0xFF and gives 132-(252<<7) = -32124.
        value = ~value & 0xFF;
        int mantissa = (((value & 0x0F) << 3) + 132) << ((value >> 4) & 0x07);
        return (value & 0x80) == 0 ? mantissa - 132 : 132 - mantissa;
    }

    private static int ALawSample(int value)
    {
        // For example, byte 0xD5 becomes 0x80; exponent 0 then gives 8, and because the top bit is
        // set the result stays positive.
        value ^= 0x55;
        int mantissa = (value & 0x0F) << 4;
        int exponent = (value >> 4) & 0x07;
        mantissa = exponent switch
        {
            0 => mantissa + 8,
            1 => mantissa + 0x108,
            _ => (mantissa + 0x108) << (exponent - 1),
        };
        return (value & 0x80) == 0 ? -mantissa : mantissa;
    }
}
