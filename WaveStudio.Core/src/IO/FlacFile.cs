/*
 * Reads and writes FLAC audio in managed code. Writing converts float channels to integers and
 * cuts them into 4096-sample frames. Frames are encoded in parallel batches of 64 and written in
 * order while an MD5 of the PCM accumulates, then the writer seeks back to fill in STREAMINFO.
 * Reading finds the 'fLaC' marker, walks the metadata blocks for STREAMINFO and loads the whole
 * file into a padded buffer. Decoder then scans for frame sync codes, checks each header's CRC-8
 * and each frame's CRC-16, undoes the stereo coding and scales the samples to float. The CRC
 * tables are built once and shared by both directions.
 */
using System.Buffers.Binary;
using System.Text;
using System.Numerics;

namespace WaveStudio.Core.IO;

/// <summary>FLAC без неуправляемых зависимостей: encoder фиксированным subset, decoder constant/verbatim/fixed/LPC.</summary>
public static partial class FlacFile
{
   /// <summary>
   /// Frame length used by the encoder: header block code 12, and both minimum and maximum block
   /// size in STREAMINFO; only the last frame may be shorter.
   /// </summary>
   const int BlockSize = 4096;
   /// <summary>
   /// Upper bound on the predictor order Lpc tries; the 6-bit subframe type 31+order also caps it
   /// at 32.
   /// </summary>
   const int MaxLpcOrder = 8;
   /// <summary>
   /// Finest Rice partitioning PlanRice will consider, that is up to 256 partitions; it must fit
   /// the 4-bit partition-order field.
   /// </summary>
   const int MaxPartitionOrder = 8;

   /// <summary>
   /// A single shared instance, so Decode can recognise it by reference (ex == damaged) among the
   /// exceptions it catches.
   /// </summary>
   static readonly StudioException damaged = new(Loc.L("Не удалось прочитать аудиофайл: повреждённый FLAC."));
   /// <summary>
   /// Only the fields the decoder needs; STREAMINFO's frame-size bounds and MD5 are not kept.
   /// </summary>
   readonly record struct StreamInfo(int MinBlock, int MaxBlock, int SampleRate, int Channels, int Bits, long TotalSamples);

   /// <summary>
   /// Spans shorter than four bytes never match.
   /// </summary>
   public static bool Matches(ReadOnlySpan<byte> head) => head.Length >= 4 && head[..4].SequenceEqual("fLaC"u8);

   /// <summary>FLAC разрешён после ID3v2-тегов: некоторые источники (напр. YouTube через yt-dlp)
   /// клеят их в начало потока стороннего кодека. Возвращает смещение маркера 'fLaC' либо -1,
   /// если это не FLAC ни по первым четырём байтам, ни за тегами.</summary>
   internal static long MarkerOffset(Stream stream)
   {
      Span<byte> head = stackalloc byte[10];
      stream.Position = 0;
      // With throwOnEndOfStream false the call returns how many bytes arrived; a stream of under
      // four bytes cannot hold the marker.
      if (stream.ReadAtLeast(head, 10, false) < 4) return -1;
      long offset = 0;
      if (head[..3].SequenceEqual("ID3"u8))
      {
         // An ID3v2 size is syncsafe: seven bits per byte, high bit ignored. Bytes 00 00 02 01
         // give (2<<7)|1 = 257, so the marker is looked for at 10 + 257 = 267.
         long size = ((head[6] & 0x7F) << 21) | ((head[7] & 0x7F) << 14) | ((head[8] & 0x7F) << 7) | (head[9] & 0x7F);
         // Flag bit 0x10 of the flags byte announces a 10-byte footer after the tag body, which
         // must also be skipped.
         offset = 10 + size + ((head[5] & 0x10) != 0 ? 10 : 0);
         stream.Position = offset;
         // Overwrites only the first four bytes of head, so Matches below tests the bytes that
         // follow the tag.
         if (stream.ReadAtLeast(head[..4], 4, false) < 4) return -1;
      }
      return Matches(head) ? offset : -1;
   }

   /// <summary>
   /// Body offsets 0–3 hold the block-size bounds and 4–9 the frame sizes, which are skipped. The
   /// 64 bits from offset 10 pack a 20-bit sample rate, channels−1 in 3 bits, bits−1 in 5 bits and
   /// a 36-bit total-sample count.
   /// </summary>
   static StreamInfo ReadStreamInfo(ReadOnlySpan<byte> block)
   {
      var minBlock = BinaryPrimitives.ReadUInt16BigEndian(block);
      var maxBlock = BinaryPrimitives.ReadUInt16BigEndian(block[2..]);
      var packed = BinaryPrimitives.ReadUInt64BigEndian(block[10..]);
      var sampleRate = (int)(packed >> 44);
      var channels = (int)((packed >> 41) & 0b111) + 1;
      var bits = (int)((packed >> 36) & 0b11111) + 1;
      var total = (long)(packed & 0xF_FFFF_FFFFUL);
      return new(minBlock, maxBlock, sampleRate, channels, bits, total);
   }

   /// <summary>
   /// Returns the parsed STREAMINFO together with the absolute offset just past the last metadata
   /// block, where the first audio frame starts.
   /// </summary>
   static (StreamInfo Info, long FrameOffset) ReadMetadata(Stream stream)
   {
      var marker = MarkerOffset(stream);
      if (marker < 0) throw new StudioException(Loc.L("Это не FLAC-файл."));
      stream.Position = marker + 4;
      StreamInfo? info = null;
      Span<byte> header = stackalloc byte[4];
      bool last;
      do
      {
         stream.ReadExactly(header);
         // The top bit of a block header marks the last metadata block, which ends the loop.
         last = (header[0] & 0x80) != 0;
         var type = header[0] & 0x7F;
         var length = (header[1] << 16) | (header[2] << 8) | header[3];
         // Type 0 is STREAMINFO. A block shorter than 34 bytes is skipped like any other, and a
         // later STREAMINFO replaces an earlier one.
         if (type == 0 && length >= 34)
         {
            var block = new byte[length];
            stream.ReadExactly(block);
            info = ReadStreamInfo(block);
         }
         else stream.Position += length;
      } while (!last);
      // Fails when no usable STREAMINFO was seen: rate 0 or a sample width under 4 bits is
      // rejected.
      if (info is not { SampleRate: > 0, Bits: >= 4 } si) throw damaged;
      return (si, stream.Position);
   }

   /// <summary>
   /// Reads only the metadata, never the frames, so the sample count is whatever STREAMINFO
   /// declares, which may be 0 for unknown.
   /// </summary>
   public static AudioFileInfo Info(string path)
   {
      using var file = File.OpenRead(path);
      var meta = ReadMetadata(file).Info;
      return new(meta.SampleRate, meta.TotalSamples, meta.Channels, meta.Bits, false);
   }

   /// <summary>
   /// maxFrames counts samples per channel; 0 means no limit, since Decoder only applies it when
   /// positive.
   /// </summary>
   public static DecodedAudio Read(string path, long maxFrames = 0)
   {
      byte[] bytes;
      StreamInfo info;
      long frameOffset;
      using (var file = File.OpenRead(path))
      {
         (info, frameOffset) = ReadMetadata(file);
         bytes = new byte[file.Length + 16]; // запас: побитовый Load читает по 8 байт за раз
         // The file is re-read from offset 0, so frameOffset from ReadMetadata stays a valid index
         // into bytes.
         file.Position = 0;
         file.ReadExactly(bytes, 0, (int)file.Length);
      }
      // Decoder is given the length without the 16 padding bytes, so its end-of-data checks ignore
      // the padding. Out-of-range and overflow errors from malformed data surface as the shared
      // damaged error.
      try { return new Decoder(bytes, bytes.Length - 16, info, maxFrames).Decode((int)frameOffset); }
      catch (StudioException) { throw; }
      catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException) { throw damaged; }
   }

   /// <summary>
   /// Builds the CRC-8 table for frame headers: polynomial 0x07, most significant bit first,
   /// initial value 0 in Crc8.
   /// </summary>
   static byte[] BuildCrc8()
   {
      var table = new byte[256];
      for (var i = 0; i < 256; i++)
      {
         var crc = i;
         for (var bit = 0; bit < 8; bit++) crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1;
         table[i] = (byte)crc;
      }
      return table;
   }

   /// <summary>
   /// Builds the CRC-16 table for whole frames: polynomial 0x8005, most significant bit first. Bits
   /// shifted above bit 15 are dropped by the ushort cast.
   /// </summary>
   static ushort[] BuildCrc16()
   {
      var table = new ushort[256];
      for (var i = 0; i < 256; i++)
      {
         var crc = i << 8;
         for (var bit = 0; bit < 8; bit++) crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x8005 : crc << 1;
         table[i] = (ushort)crc;
      }
      return table;
   }

   static readonly byte[] crc8Table = BuildCrc8();
   static readonly ushort[] crc16Table = BuildCrc16();

   static byte Crc8(ReadOnlySpan<byte> bytes)
   {
      var crc = 0;
      // With an 8-bit register the whole CRC state indexes the table after being combined with the
      // next byte.
      foreach (var b in bytes) crc = crc8Table[crc ^ b];
      return (byte)crc;
   }

   static ushort Crc16(ReadOnlySpan<byte> bytes)
   {
      ushort crc = 0;
      // The high byte of the register, combined with the input byte, selects the table entry; the
      // low byte moves up.
      foreach (var b in bytes) crc = (ushort)((crc << 8) ^ crc16Table[(crc >> 8) ^ b]);
      return crc;
   }

   /// <summary>Параллельное кодирование кадров фиксированного размера. Для каждого подкадра выбирает Verbatim, Constant, Fixed или LPC.</summary>
   public static void Write(string path, IReadOnlyList<float[]> channels, int sampleRate, int bits = 24)
   {
      // Each frame gets one of the stereo modes in EncodeFrame, and each subframe independently
      // picks a coding in EncodeSubframe.
      var channelCount = channels.Count;
      if (channelCount is < 1 or > 8) throw new ArgumentException("FLAC supports 1–8 channels.");
      if (bits is not (16 or 24)) throw new ArgumentException("FLAC export writes 16 or 24 bit.");
      // Length comes from the first channel; every channel is indexed up to the same length.
      var total = channels[0].Length;
      // Rounds up. 10000 samples give 3 frames, the last holding 10000 − 8192 = 1808 samples.
      var frameCount = (total + BlockSize - 1) / BlockSize;
      using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
      file.Write("fLaC"u8);
      // A 38-byte zero placeholder (4-byte header plus 34-byte STREAMINFO) reserves room that is
      // overwritten at the end, once frame sizes and the MD5 are known.
      var statsOffset = file.Position;
      file.Write(new byte[38]);
      var vendor = Encoding.UTF8.GetBytes("Wave Studio");
      // A Vorbis comment block: 4-byte header, little-endian vendor length, vendor string, then a
      // zero comment count in the last four bytes. 0x84 sets the last-block flag with type 4.
      var comment = new byte[8 + vendor.Length + 4];
      comment[0] = 0x84;
      comment[1] = (byte)((comment.Length - 4) >> 16);
      comment[2] = (byte)((comment.Length - 4) >> 8);
      comment[3] = (byte)(comment.Length - 4);
      BinaryPrimitives.WriteInt32LittleEndian(comment.AsSpan(4), vendor.Length);
      vendor.CopyTo(comment.AsSpan(8));
      file.Write(comment);

      using var md5 = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.MD5);
      var minFrame = int.MaxValue;
      var maxFrame = 0;
      // Encoding runs in parallel, but each task owns slot k and writing happens sequentially
      // afterwards, so frames land in frame-number order.
      var encoded = new byte[64][];
      // Reused for every frame and sized for a full block; md5 takes only the p bytes filled.
      var pcm = new byte[BlockSize * channelCount * (bits / 8)];
      for (var first = 0; first < frameCount; first += 64)
      {
         var count = Math.Min(64, frameCount - first);
         Parallel.For(0, count, k =>
         {
            var frameNumber = first + k;
            var start = frameNumber * BlockSize;
            var size = Math.Min(BlockSize, total - start);
            encoded[k] = EncodeFrame(channels, start, size, frameNumber, sampleRate, bits);
         });
         for (var k = 0; k < count; k++)
         {
            file.Write(encoded[k]);
            minFrame = Math.Min(minFrame, encoded[k].Length);
            maxFrame = Math.Max(maxFrame, encoded[k].Length);
            var frameStart = (first + k) * BlockSize;
            var size = Math.Min(BlockSize, total - frameStart);
            var byteDepth = bits / 8;
            var p = 0;
            // Interleaves frame by frame and sample by sample as little-endian bytes, using the
            // same Pcm.ToInteger conversion that EncodeFrame applies.
            for (var i = 0; i < size; i++)
               for (var ch = 0; ch < channelCount; ch++)
               {
                  var value = Pcm.ToInteger(channels[ch][frameStart + i], bits);
                  pcm[p++] = (byte)value;
                  pcm[p++] = (byte)(value >> 8);
                  if (byteDepth == 3) pcm[p++] = (byte)(value >> 16);
               }
            md5.AppendData(pcm, 0, p);
         }
      }
      var info = new byte[38];
      // Metadata type 0 without the last flag, because the Vorbis comment block follows; length 34
      // is stored in bytes 1–3.
      info[0] = 0;
      info[3] = 34;
      BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(4), BlockSize);
      BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(6), BlockSize);
      // With no frames the minimum would stay at int.MaxValue, so 0 is written instead.
      if (frameCount == 0) minFrame = 0;
      // Minimum and maximum frame sizes go into 24-bit big-endian fields.
      info[8] = (byte)(minFrame >> 16); info[9] = (byte)(minFrame >> 8); info[10] = (byte)minFrame;
      info[11] = (byte)(maxFrame >> 16); info[12] = (byte)(maxFrame >> 8); info[13] = (byte)maxFrame;
      // Same layout ReadStreamInfo unpacks. For 44100 Hz stereo 16-bit the fields are 44100, 1 and
      // 15 at shifts 44, 41 and 36, and the sample total fills the low bits.
      var packed = ((ulong)sampleRate << 44) | ((ulong)(channelCount - 1) << 41) | ((ulong)(bits - 1) << 36) | (uint)total;
      BinaryPrimitives.WriteUInt64BigEndian(info.AsSpan(14), packed);
      // The 16-byte digest occupies the last bytes of the STREAMINFO body, starting at 4 + 18 =
      // 22.
      md5.GetHashAndReset().CopyTo(info, 22);
      file.Position = statsOffset;
      file.Write(info);
   }

   /// <summary>
   /// Returns one complete frame: header with CRC-8, one subframe per coded channel, byte padding,
   /// then CRC-16 over everything before it.
   /// </summary>
   static byte[] EncodeFrame(IReadOnlyList<float[]> channels, int start, int size, int frameNumber, int sampleRate, int bits)
   {
      var channelCount = channels.Count;
      var raw = new long[channelCount][];
      for (var ch = 0; ch < channelCount; ch++)
      {
         raw[ch] = new long[size];
         for (var i = 0; i < size; i++) raw[ch][i] = Pcm.ToInteger(channels[ch][start + i], bits);
      }
      // Channel assignment codes 0–7 mean independent channels, count − 1.
      var assignment = channelCount - 1;
      var residualChannels = raw;
      var residualBits = Enumerable.Repeat(bits, channelCount).ToArray();
      if (channelCount == 2)
      {
         var left = raw[0];
         var right = raw[1];
         var mid = new long[size];
         var side = new long[size];
         for (var i = 0; i < size; i++)
         {
            // Mid uses an arithmetic shift that drops the low bit of left+right. Side keeps it,
            // since left−right has the same parity, so Decorrelate can rebuild both channels
            // exactly. Side needs one more bit.
            mid[i] = (left[i] + right[i]) >> 1;
            side[i] = left[i] - right[i];
         }
         var cL = QuickCost(left); var cR = QuickCost(right); var cM = QuickCost(mid); var cS = QuickCost(side);
         var independent = cL + cR; var leftSide = cL + cS; var sideRight = cS + cR; var mixed = cM + cS;
         var best = Math.Min(Math.Min(independent, leftSide), Math.Min(sideRight, mixed));
         // A stereo mode is chosen only when strictly cheaper than independent coding; ties go to
         // mid/side, then left/side, then side/right. Codes 8, 9 and 10 give the side channel
         // bits+1, matching the decoder.
         if (best == mixed && mixed < independent) { assignment = 10; residualChannels = [mid, side]; residualBits = [bits, bits + 1]; }
         else if (best == leftSide && leftSide < independent) { assignment = 8; residualChannels = [left, side]; residualBits = [bits, bits + 1]; }
         else if (best == sideRight && sideRight < independent) { assignment = 9; residualChannels = [side, right]; residualBits = [bits + 1, bits]; }
      }
      // Initial capacity only; BitWriter grows when the estimate is short.
      var writer = new BitWriter(size * channelCount * 4 + 64);
      writer.Write(0xFFF8, 16); // sync, reserved, fixed strategy
      // Standard sizes get a code; otherwise 6 or 7 mean an explicit size−1 in 8 or 16 bits after
      // the frame number. A final frame of 1808 gives code 7 and writes 1807.
      var blockCode = size switch
      {
         192 => 1, 576 => 2, 1152 => 3, 2304 => 4, 4608 => 5, 256 => 8, 512 => 9, 1024 => 10, 2048 => 11, 4096 => 12, 8192 => 13, 16384 => 14, 32768 => 15,
         _ when size > 256 => 7, _ => 6
      };
      // Codes 12–14 store the rate in kHz, Hz or tens of Hz after the header; 0 defers to
      // STREAMINFO. 11025 Hz is not a multiple of 1000, so it gets code 13.
      var rateCode = sampleRate switch
      {
         88200 => 1, 176400 => 2, 192000 => 3, 8000 => 4, 16000 => 5, 22050 => 6, 24000 => 7, 32000 => 8, 44100 => 9, 48000 => 10, 96000 => 11,
         _ when sampleRate % 1000 == 0 && sampleRate / 1000 <= 255 => 12,
         _ when sampleRate <= ushort.MaxValue => 13,
         _ when sampleRate % 10 == 0 && sampleRate / 10 <= ushort.MaxValue => 14,
         _ => 0
      };
      writer.Write((ulong)blockCode, 4);
      writer.Write((ulong)rateCode, 4);
      writer.Write((ulong)assignment, 4);
      // Sample-size code 4 means 16 bits and 6 means 24; Write accepts no other widths.
      writer.Write((ulong)(bits == 16 ? 4 : 6), 3);
      writer.Write(0, 1);
      // The frame number is stored instead of a sample number, because the blocking strategy bit
      // written above is 0.
      WriteCodedNumber(writer, (ulong)frameNumber);
      if (blockCode == 6) writer.Write((ulong)(size - 1), 8);
      else if (blockCode == 7) writer.Write((ulong)(size - 1), 16);
      if (rateCode == 12) writer.Write((ulong)(sampleRate / 1000), 8);
      else if (rateCode == 13) writer.Write((ulong)sampleRate, 16);
      else if (rateCode == 14) writer.Write((ulong)(sampleRate / 10), 16);
      // Every header field ends on a byte boundary, so Bytes holds exactly the header here.
      writer.Write(Crc8(writer.Bytes), 8);
      // One subframe per coded channel, in assignment order, each at its own sample width.
      for (var ch = 0; ch < residualChannels.Length; ch++) EncodeSubframe(writer, residualChannels[ch], residualBits[ch]);
      writer.AlignToByte();
      // AlignToByte ran first, so the CRC covers the whole frame from the sync code through the
      // padding.
      writer.Write(Crc16(writer.Bytes), 16);
      return writer.Bytes.ToArray();
   }

   /// <summary>
   /// UTF-8-style variable-length number. 200 needs one extra byte: lead (0xFF00 &gt;&gt; 2) &amp;
   /// 0xFF = 0xC0 combined with 200 &gt;&gt; 6 = 3 gives 0xC3, and the continuation byte 0x80 |
   /// (200 &amp; 0x3F) gives 0x88.
   /// </summary>
   static void WriteCodedNumber(BitWriter writer, ulong value)
   {
      if (value < 0x80) { writer.Write(value, 8); return; }
      var extra = value < 0x800 ? 1 : value < 0x10000 ? 2 : value < 0x200000 ? 3 : value < 0x4000000 ? 4 : value < 0x80000000UL ? 5 : 6;
      // The & binds before the |, so the marker bits are masked first and the top value bits are
      // then merged in. Six extra bytes use the fixed lead 0xFE.
      var head = extra == 6 ? 0xFE : (0xFF00UL >> (extra + 1)) & 0xFF | (value >> (6 * extra));
      writer.Write(head & 0xFF, 8);
      for (var i = extra - 1; i >= 0; i--) writer.Write(0x80 | ((value >> (6 * i)) & 0x3F), 8);
   }

   static long QuickCost(long[] x)
   {
      long sum = 0;
      // This equals the order-2 fixed-predictor residual; blocks under three samples cost 0.
      for (var i = 2; i < x.Length; i++) sum += Math.Abs(x[i] - 2 * x[i - 1] + x[i - 2]);
      return sum;
   }

   /// <summary>
   /// Subframe header byte: a zero pad bit, a 6-bit type, then a zero wasted-bits flag, hence type
   /// &lt;&lt; 1. Constant is type 0 and verbatim type 1, written as byte 2.
   /// </summary>
   static void EncodeSubframe(BitWriter writer, long[] x, int bps)
   {
      var n = x.Length;
      var constant = true;
      for (var i = 1; i < n && constant; i++) constant = x[i] == x[0];
      // A constant block, including a single-sample block, is just the header plus one value.
      if (constant) { writer.Write(0, 8); writer.WriteSigned(x[0], bps); return; }

      Plan? plan = null;
      // Starts at the verbatim size, so fixed or LPC is used only when its estimate is strictly
      // smaller.
      var best = (long)bps * n;
      var maxFixed = Math.Min(4, n - 1);
      var sums = new long[5];
      // Starting every order at the same index makes the sums comparable. d1 through d4 are built
      // by differencing the previous order's difference.
      for (var i = Math.Max(1, maxFixed); i < n; i++)
      {
         var value = x[i];
         var d1 = value - x[i - 1];
         sums[0] += Math.Abs(value);
         if (maxFixed >= 1) sums[1] += Math.Abs(d1);
         if (maxFixed >= 2) { var d2 = d1 - (x[i - 1] - x[i - 2]); sums[2] += Math.Abs(d2);
            if (maxFixed >= 3) { var d3 = d2 - (x[i - 1] - 2 * x[i - 2] + x[i - 3]); sums[3] += Math.Abs(d3);
               if (maxFixed >= 4) sums[4] += Math.Abs(d3 - (x[i - 1] - 3 * x[i - 2] + 3 * x[i - 3] - x[i - 4])); }}
      }
      var order = 0;
      // Strict less-than keeps the lowest order on ties.
      for (var o = 1; o <= maxFixed; o++) if (sums[o] < sums[order]) order = o;
      var residual = FixedResidual(x, order);
      var rice = PlanRice(residual, order, n);
      // Header byte, warm-up samples at full width, then the Rice-coded residual.
      var fixedBits = 8L + order * bps + rice.Bits;
      if (fixedBits < best) { best = fixedBits; plan = new(8 + order, order, residual, null, 0, 0, rice); }

      // LPC is tried only above 32 samples.
      if (n > 32)
      {
         var (lpcOrder, coefficients, precision, shift, lpcResidual) = Lpc(x, bps);
         if (lpcResidual != null)
         {
            var lpcRice = PlanRice(lpcResidual, lpcOrder, n);
            // Adds the 4-bit precision and 5-bit shift fields and the quantised coefficients to
            // the fixed-subframe cost.
            var lpcBits = 8L + lpcOrder * bps + 4 + 5 + lpcOrder * precision + lpcRice.Bits;
            if (lpcBits < best) { best = lpcBits; plan = new(31 + lpcOrder, lpcOrder, lpcResidual, coefficients, precision, shift, lpcRice); }
         }
      }
      // Neither predictor beat raw samples, so the block is written verbatim.
      if (plan is null) { writer.Write(2, 8); foreach (var v in x) writer.WriteSigned(v, bps); return; }
      writer.Write((ulong)(plan.Type << 1), 8);
      // Warm-up samples are the first Order raw values; the residual starts after them.
      for (var i = 0; i < plan.Order; i++) writer.WriteSigned(x[i], bps);
      if (plan.Coefficients != null)
      {
         // Precision is stored minus one in 4 bits, and the shift as a signed 5-bit value.
         writer.Write((ulong)(plan.Precision - 1), 4);
         writer.WriteSigned(plan.Shift, 5);
         foreach (var c in plan.Coefficients) writer.WriteSigned(c, plan.Precision);
      }
      WriteResidual(writer, plan.Residual, plan.Order, n, plan.Rice);
   }

   /// <summary>
   /// Type is the 6-bit subframe type: 8+order for fixed, 31+order for LPC.
   /// </summary>
   sealed record Plan(int Type, int Order, long[] Residual, int[]? Coefficients, int Precision, int Shift, RicePlan Rice);
   /// <summary>
   /// Method 0 uses 4-bit Rice parameters and method 1 uses 5-bit ones; Bits is the estimated
   /// residual size including partition headers.
   /// </summary>
   sealed record RicePlan(int PartitionOrder, int[] Parameters, long Bits, int Method);

   static long[] FixedResidual(long[] x, int order)
   {
      var output = new long[x.Length];
      // Entries before order stay 0; they are never read, because PlanRice and WriteResidual start
      // at order.
      for (var n = order; n < x.Length; n++)
         output[n] = order switch
         {
            0 => x[n],
            1 => x[n] - x[n - 1],
            2 => x[n] - 2 * x[n - 1] + x[n - 2],
            3 => x[n] - 3 * x[n - 1] + 3 * x[n - 2] - x[n - 3],
            _ => x[n] - 4 * x[n - 1] + 6 * x[n - 2] - 4 * x[n - 3] + x[n - 4]
         };
      return output;
   }

   /// <summary>
   /// Tapers the block, takes its autocorrelation, runs the Levinson–Durbin recursion, picks an
   /// order by estimated size, quantises the coefficients and forms the residual. On failure it
   /// returns default, with null arrays, so the caller tests Residual.
   /// </summary>
   static (int Order, int[]? Coefficients, int Precision, int Shift, long[]? Residual) Lpc(long[] x, int bps)
   {
      var n = x.Length;
      var maxOrder = Math.Min(MaxLpcOrder, n - 1);
      var w = new double[n];
      for (var i = 0; i < n; i++)
      {
         // p runs from 0 to 1. The first and last quarters get raised-cosine fades and the middle
         // half stays at 1.
         var p = (double)i / (n - 1);
         var window = 1.0;
         if (p < 0.25) window = 0.5 - 0.5 * Math.Cos(Math.PI * p / 0.25);
         else if (p > 0.75) window = 0.5 - 0.5 * Math.Cos(Math.PI * (1 - p) / 0.25);
         w[i] = x[i] * window;
      }

      var auto = new double[maxOrder + 1];
      for (var lag = 0; lag <= maxOrder; lag++)
      {
         double sum = 0;
         for (var i = lag; i < n; i++) sum += w[i] * w[i - lag];
         auto[lag] = sum;
      }
      // A silent block, or one whose energy is NaN, has nothing to predict.
      if (!(auto[0] > 0)) return default;
      var lpcByOrder = new double[maxOrder + 1][];
      var errorByOrder = new double[maxOrder + 1];
      var prev = new double[maxOrder];
      var error = auto[0];
      for (var order = 0; order < maxOrder; order++)
      {
         // acc is the reflection coefficient for this order. prev holds the predictor with the
         // opposite sign, which the negation when storing undoes.
         var acc = -auto[order + 1];
         for (var j = 0; j < order; j++) acc -= prev[j] * auto[order - j];
         acc /= error;
         var next = (double[])prev.Clone();
         next[order] = acc;
         for (var j = 0; j < order; j++) next[j] = prev[j] + acc * prev[order - 1 - j];
         prev = next;
         // Each order shrinks the prediction error by 1 − k². A non-positive result stops the
         // recursion at this order and records a tiny error, so it looks very cheap.
         error *= 1 - acc * acc;
         if (!(error > 0)) { maxOrder = order + 1; errorByOrder[order + 1] = 1e-9; lpcByOrder[order + 1] = prev.Take(order + 1).Select(v => -v).ToArray(); break; }
         errorByOrder[order + 1] = error;
         lpcByOrder[order + 1] = prev.Take(order + 1).Select(v => -v).ToArray();
      }
      var precision = bps <= 16 ? 12 : 15;
      double bestBits = double.MaxValue; var chosenOrder = 1;
      for (var order = 1; order <= maxOrder; order++)
      {
         if (lpcByOrder[order] is null) continue;
         // Estimates per-sample residual bits as half log2 of the scaled error variance, clamped
         // at 0, times the predicted samples, plus the coefficient and warm-up cost.
         var bits = Math.Max(0, 0.5 * Math.Log2(Math.Max(errorByOrder[order], 1e-9) / n * 2 * Math.Log(2))) * (n - order) + order * (precision + bps);
         if (bits < bestBits) { bestBits = bits; chosenOrder = order; }
      }
      var lpc = lpcByOrder[chosenOrder];
      var maxAbs = lpc.Max(Math.Abs);
      if (!(maxAbs > 0) || !double.IsFinite(maxAbs)) return default;
      // Picks the shift so the largest coefficient fits in a signed field of precision
      // bits. With 16-bit input and a maximum of 1.8: intBits 1, shift 10, and 1.8·1024 ≈ 1843
      // fits below 2047.
      var intBits = (int)Math.Floor(Math.Log2(maxAbs)) + 1;
      var shift = precision - 1 - intBits;
      // Capped at 15, the largest shift a signed 5-bit field holds.
      if (shift > 15) shift = 15;
      // A coefficient too large for the precision cannot be represented, so LPC is abandoned.
      if (shift < 0) return default;
      var maxValue = (1 << (precision - 1)) - 1;
      var minValue = -(1 << (precision - 1));
      var coefficients = new int[chosenOrder];
      double carry = 0;
      // Error feedback: each coefficient's rounding error is added to the next before rounding, so
      // the total quantisation error stays under one step.
      for (var i = 0; i < chosenOrder; i++)
      {
         carry += lpc[i] * (1 << shift);
         var rounded = Math.Clamp((long)Math.Round(carry, MidpointRounding.AwayFromZero), minValue, maxValue);
         carry -= rounded;
         coefficients[i] = (int)rounded;
      }
      var residual = new long[n];
      for (var i = chosenOrder; i < n; i++)
      {
         long prediction = 0;
         // Uses the quantised integer coefficients, and >> floors the prediction toward negative
         // infinity.
         for (var j = 0; j < chosenOrder; j++) prediction += coefficients[j] * x[i - j - 1];
         var value = x[i] - (prediction >> shift);
         // An out-of-range residual drops LPC, leaving the fixed or verbatim plan.
         if (value is > int.MaxValue or < -int.MaxValue) return default;
         residual[i] = value;
      }
      // Precision carries the coefficient width written in the header, and Shift carries the
      // quantisation shift.
      return (chosenOrder, coefficients, precision, shift, residual);
   }

   /// <summary>
   /// Finds the finest partitioning allowed, sums folded residuals per partition, then evaluates
   /// every coarser level by merging sums pairwise, keeping the cheapest estimate.
   /// </summary>
   static RicePlan PlanRice(long[] residual, int order, int n)
   {
      // Order p needs n divisible by 2^p and partitions longer than the warm-up. For 4096 samples
      // at order 2 it reaches 8 (16 per partition); for 1808 it stops at 4 (113 each).
      var partitionOrder = 0;
      while (partitionOrder < MaxPartitionOrder && n % (1 << (partitionOrder + 1)) == 0 && n >> (partitionOrder + 1) > order) partitionOrder++;
      var partitions = 1 << partitionOrder;
      var sums = new ulong[partitions];
      var initial = n >> partitionOrder;
      for (var p = 0; p < partitions; p++)
      {
         ulong sum = 0;
         for (var i = Math.Max(order, p * initial); i < (p + 1) * initial; i++)
         {
            var value = residual[i];
            // Zigzag folding maps 0, −1, 1, −2 to 0, 1, 2, 3.
            sum += (ulong)((value << 1) ^ (value >> 63));
         }
         sums[p] = sum;
      }
      RicePlan? best = null;
      for (var level = partitionOrder; level >= 0; level--)
      {
         var count = 1 << level;
         var size = n >> level;
         var parameters = new int[count];
         long bits = 0;
         var escape = false;
         for (var p = 0; p < count; p++)
         {
            // The first partition excludes the warm-up samples.
            var values = p == 0 ? size - order : size;
            var sum = sums[p];
            var parameter = 0;
            long partitionBits = long.MaxValue;
            if (values > 0)
            {
               // Starts from log2 of the mean folded value and tries one parameter either side, up
               // to 30.
               var guess = sum > (ulong)values ? BitOperations.Log2(sum / (ulong)values) : 0;
               for (var candidate = Math.Max(0, guess - 1); candidate <= Math.Min(30, guess + 1); candidate++)
               {
                  // Each value costs a unary terminator plus k low bits, plus sum >> k zeros in
                  // total; the clamp keeps the addition from overflowing.
                  var estimate = (long)values * (candidate + 1) + (long)Math.Min(sum >> candidate, 0x1FFFFFFFFFFFFFFFUL);
                  if (estimate < partitionBits) { partitionBits = estimate; parameter = candidate; }
               }
            }
            else partitionBits = 0;
            parameters[p] = parameter;
            // A 4-bit field holds at most 14 (15 is the escape code), so any larger parameter
            // switches the whole level to method 1 with 5-bit fields.
            escape |= parameter > 14;
            bits += partitionBits;
         }
         // 2 method bits and 4 partition-order bits, plus one parameter field per partition.
         bits += 6 + (long)count * (escape ? 5 : 4);
         // Levels run finest first, and only a strictly smaller total replaces the best, so ties
         // keep the finer partitioning.
         if (best is null || bits < best.Bits) best = new(level, parameters, bits, escape ? 1 : 0);
         if (level > 0)
         {
            var next = new ulong[count / 2];
            for (var i = 0; i < next.Length; i++) next[i] = sums[2 * i] + sums[2 * i + 1];
            sums = next;
         }
      }
      return best!;
   }

   static void WriteResidual(BitWriter writer, long[] residual, int order, int n, RicePlan plan)
   {
      writer.Write((ulong)plan.Method, 2);
      writer.Write((ulong)plan.PartitionOrder, 4);
      var fieldBits = plan.Method == 0 ? 4 : 5;
      var initial = n >> plan.PartitionOrder;
      // The first partition begins after the warm-up; later ones begin where the previous ended.
      var start = order;
      for (var p = 0; p < plan.Parameters.Length; p++)
      {
         var k = plan.Parameters[p];
         writer.Write((ulong)k, fieldBits);
         var end = (p + 1) * initial;
         for (var i = start; i < end; i++) writer.WriteRice(residual[i], k);
         start = end;
      }
   }

   sealed partial class Decoder
   {
      /// <summary>
      /// Reads the file bytes in place. bit is the absolute read position in bits, and length
      /// excludes the 16 padding bytes that Load may read past.
      /// </summary>
      byte[] data; int length; StreamInfo info; long maxFrames; long bit;
      public Decoder(byte[] data, int length, StreamInfo info, long maxFrames) { this.data = data; this.length = length; this.info = info; this.maxFrames = maxFrames; }
      /// <summary>
      /// Reads 8 bytes at the current byte and shifts out the bits already consumed, leaving at
      /// least 57 valid bits at the top.
      /// </summary>
      ulong Load() => BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan((int)(bit >> 3))) << (int)(bit & 7);
      /// <summary>
      /// Takes count bits from the top; count must stay within the 57 guaranteed by Load.
      /// </summary>
      ulong Bits(int count) { if (count == 0) return 0; var v = Load() >> (64 - count); bit += count; return v; }
      /// <summary>
      /// Sign-extends by moving the field to the top of a long and shifting back arithmetically.
      /// </summary>
      long Signed(int count) { if (count == 0) return 0; var v = (long)Bits(count); return (v << (64 - count)) >> (64 - count); }
      /// <summary>
      /// Counts zero bits up to the next 1 and consumes that 1. If no 1 appears before length, the
      /// data is damaged.
      /// </summary>
      long Unary()
      {
         long total = 0;
         do
         {
            var value = Load();
            // Load fills the low bits with zeros, so when value is 0, only the 64 − (bit & 7)
            // genuine bits are counted.
            var remaining = 64 - (int)(bit & 7);
            if (value != 0) { var zeros = BitOperations.LeadingZeroCount(value); total += zeros; bit += zeros + 1; return total; }
            total += remaining; bit += remaining;
         } while (bit >> 3 < length);
         throw damaged;
      }

      public DecodedAudio Decode(int firstFrame)
      {
         var channelCount = info.Channels;
         // Starts at STREAMINFO's total, capped at 1 << 20 or maxFrames, and grows by doubling
         // when needed.
         var capacity = info.TotalSamples > 0 ? Math.Min(info.TotalSamples, 1 << 20) : 1 << 20;
         if (maxFrames > 0) capacity = Math.Min(capacity, maxFrames);
         var output = new float[channelCount][];
         for (var ch = 0; ch < channelCount; ch++) output[ch] = new float[capacity];
         long produced = 0;
         var scratch = new long[channelCount][];
         var position = firstFrame;
         while (position + 2 <= length)
         {
            if (info.TotalSamples > 0 && produced >= info.TotalSamples) break;
            if (maxFrames > 0 && produced >= maxFrames) break;
            // Sync is 0xFF followed by 0xF8 or 0xF9. Anything else advances one byte, so junk
            // between frames is skipped.
            if (data[position] != 0xFF || (data[position + 1] & 0xFE) != 0xF8) { position++; continue; }
            // A header failing its checks or CRC-8 is treated as a false sync.
            if (!TryHeader(position, out var header)) { position++; continue; }
            if (header.Channels != channelCount) throw damaged;
            // Scratch buffers only grow and are reused across frames.
            for (var ch = 0; ch < channelCount; ch++) if (scratch[ch] is null || scratch[ch].Length < header.BlockSize) scratch[ch] = new long[header.BlockSize];
            bit = (long)header.HeaderEnd << 3;
            try
            {
               for (var ch = 0; ch < channelCount; ch++)
               {
                  // Applies the encoder's rule: the side channel carries one extra bit (channel 1
                  // for codes 8 and 10, channel 0 for code 9).
                  var bps = header.Bits + (header.Assignment switch { 8 => ch == 1 ? 1 : 0, 9 => ch == 0 ? 1 : 0, 10 => ch == 1 ? 1 : 0, _ => 0 });
                  Subframe(scratch[ch], header.BlockSize, bps);
               }
            }
            // Побитовый load в конце buffer может выйти за поток или получить EOF-фрагмент.
            // Оборванный последний кадр отбрасывается, если до него уже что-то декодировано.
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException || ex == damaged) { if ((bit >> 3) >= length && produced > 0) break; throw damaged; }
            // Subframes end anywhere, and the CRC-16 starts at the next byte boundary.
            bit = (bit + 7) & ~7L;
            var footer = (int)(bit >> 3);
            if (footer + 2 > length) { if (produced > 0) break; throw damaged; }
            // Unlike a bad header, a frame whose CRC-16 mismatches is an error rather than
            // skipped.
            if (Crc16(data.AsSpan(position, footer - position)) != BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(footer))) throw damaged;
            Decorrelate(scratch, header.BlockSize, header.Assignment);
            var frame = header.BlockSize;
            // The last frame is trimmed so output never exceeds the declared total or maxFrames.
            if (info.TotalSamples > 0) frame = (int)Math.Min(frame, info.TotalSamples - produced);
            if (maxFrames > 0) frame = (int)Math.Min(frame, maxFrames - produced);
            if (produced + frame > output[0].Length)
            {
               var grown = Math.Max(produced + frame, output[0].Length * 2L);
               for (var ch = 0; ch < channelCount; ch++) Array.Resize(ref output[ch], (int)grown);
            }
            // Scales by the STREAMINFO width: 24-bit samples are divided by 8388608, mapping into
            // [−1, 1).
            var scale = 1f / (1L << (info.Bits - 1));
            for (var ch = 0; ch < channelCount; ch++)
            {
               var samples = scratch[ch];
               var destination = output[ch].AsSpan((int)produced, frame);
               for (var i = 0; i < frame; i++) destination[i] = samples[i] * scale;
            }
            produced += frame;
            position = footer + 2;
         }
         // Trims the doubled capacity to the samples actually produced.
         if (produced != output[0].Length) for (var ch = 0; ch < channelCount; ch++) Array.Resize(ref output[ch], (int)produced);
         return new(output, info.SampleRate);
      }
      /// <summary>
      /// Validates a candidate header and reports false instead of throwing. Sample rate and frame
      /// number are skipped; STREAMINFO supplies the rate.
      /// </summary>
      bool TryHeader(int position, out FrameHeader header)
      {
         header = default;
         var p = position + 2;
         if (p + 2 > length) return false;
         var blockCode = data[p] >> 4; var rateCode = data[p] & 0xF; var assignment = data[p + 1] >> 4;
         var sizeCode = data[p + 1] >> 1 & 7;
         // Rejects the reserved bit, rate code 15, assignments above 10, sample-size code 3 and
         // block code 0.
         if ((data[p + 1] & 1) != 0 || rateCode == 15 || assignment > 10 || sizeCode == 3 || blockCode == 0) return false;
         p += 2; var lead = data[p];
         // Classifies the coded number's lead byte only to learn how many continuation bytes
         // follow; a stray continuation byte as lead gives −1.
         var extra = lead < 0x80 ? 0 : lead >= 0xC0 && lead < 0xE0 ? 1 : lead >= 0xE0 && lead < 0xF0 ? 2 : lead >= 0xF0 && lead < 0xF8 ? 3 : lead >= 0xF8 && lead < 0xFC ? 4 : lead >= 0xFC && lead < 0xFE ? 5 : lead == 0xFE ? 6 : -1;
         if (extra < 0) return false; p++;
         for (var i = 0; i < extra; i++) { if (p >= length || (data[p] & 0xC0) != 0x80) return false; p++; }
         // Codes 2–5 give 576 to 4608, and 8–15 give 256 << (code − 8), so 12 means 4096. Codes 6
         // and 7 read size − 1 from the header.
         var blockSize = blockCode switch { 1 => 192, >= 2 and <= 5 => 576 << (blockCode - 2), 6 => data[p++] + 1, 7 => (data[p++] << 8 | data[p++]) + 1, _ => 256 << (blockCode - 8) };
         if (rateCode == 12) p++; else if (rateCode is 13 or 14) p += 2;
         // The CRC-8 covers everything from the sync byte up to the CRC byte itself.
         if (p >= length || Crc8(data.AsSpan(position, p - position)) != data[p]) return false;
         // Size code 0 defers to STREAMINFO, and 7 falls through to 32 bits.
         var bps = sizeCode switch { 0 => info.Bits, 1 => 8, 2 => 12, 4 => 16, 5 => 20, 6 => 24, _ => 32 };
         var channels = assignment < 8 ? assignment + 1 : 2;
         // HeaderEnd is the byte just after the CRC-8, where the first subframe begins.
         header = new(blockSize, assignment, channels, bps, p + 1);
         return true;
      }

      /// <summary>
      /// Reverses WriteResidual's layout into output[order..blockSize]. A parameter equal to the
      /// escape code stores that partition as raw signed values whose width comes from a 5-bit
      /// field.
      /// </summary>
      void Residual(long[] output, int blockSize, int order)
      {
         var method = (int)Bits(2);
         if (method > 1) throw damaged;
         var fieldBits = method == 0 ? 4 : 5;
         var escape = method == 0 ? 15 : 31;
         var partitionOrder = (int)Bits(4);
         var partitions = 1 << partitionOrder;
         var initial = blockSize >> partitionOrder;
         // Partitions must divide the block exactly and each must cover the warm-up samples.
         if ((initial << partitionOrder) != blockSize || initial < order) throw damaged;
         var index = order;
         for (var p = 0; p < partitions; p++)
         {
            var count = p == 0 ? initial - order : initial;
            var parameter = (int)Bits(fieldBits);
            if (parameter == escape)
            {
               var raw = (int)Bits(5);
               for (var i = 0; i < count; i++) output[index++] = Signed(raw);
            }
            else for (var i = 0; i < count; i++)
            {
               var folded = (Unary() << parameter) | (long)Bits(parameter);
               // Undoes zigzag folding: folded 3 gives 1 ^ −1 = −2.
               output[index++] = (folded >>> 1) ^ -(folded & 1);
            }
         }
      }

      /// <summary>
      /// Inverts FixedResidual in place; the first order entries must already hold the warm-up
      /// samples. Order 0 needs nothing.
      /// </summary>
      static void RestoreFixed(long[] x, int n, int order)
      {
         switch (order)
         {
            case 1: for (var i = 1; i < n; i++) x[i] += x[i - 1]; break;
            case 2: for (var i = 2; i < n; i++) x[i] += 2 * x[i - 1] - x[i - 2]; break;
            case 3: for (var i = 3; i < n; i++) x[i] += 3 * x[i - 1] - 3 * x[i - 2] + x[i - 3]; break;
            case 4: for (var i = 4; i < n; i++) x[i] += 4 * x[i - 1] - 6 * x[i - 2] + 4 * x[i - 3] - x[i - 4]; break;
         }
      }

      /// <summary>
      /// Turns the coded pair back into left and right in place; independent assignments are left
      /// untouched.
      /// </summary>
      static void Decorrelate(long[][] channels, int n, int assignment)
      {
         if (assignment < 8) return;
         var a = channels[0]; var b = channels[1];
         for (var i = 0; i < n; i++)
            switch (assignment)
            {
               // Left/side: right = left − side.
               case 8: b[i] = a[i] - b[i]; break;
               // Side/right: left = side + right.
               case 9: a[i] += b[i]; break;
               // Mid/side: the side's low bit restores the bit mid dropped. Left 5 and right 2
               // give mid 3 and side 3, hence (3<<1)|1 = 7, then (7+3)>>1 = 5 and (7−3)>>1 = 2.
               default: { var left = (a[i] << 1) | (b[i] & 1); var right = b[i]; a[i] = (left + right) >> 1; b[i] = (left - right) >> 1; break; }
            }
      }

      readonly record struct FrameHeader(int BlockSize, int Assignment, int Channels, int Bits, int HeaderEnd);
   }

   /// <summary>
   /// Packs bits most significant first into a growable byte array; Bytes exposes only whole bytes
   /// already flushed.
   /// </summary>
   sealed class BitWriter
   {
      byte[] buffer; int length; ulong accumulator; int pending;
      public BitWriter(int capacity) => buffer = new byte[Math.Max(64, capacity)];
      public ReadOnlySpan<byte> Bytes => buffer.AsSpan(0, length);
      void Ensure(int extra)
      {
         if (length + extra > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + extra));
      }
      public void Write(ulong value, int bits)
      {
         if (bits == 0) return;
         // Wider values are split so the mask and shift below never handle more than 32 bits.
         if (bits > 32) { Write(value >> 32, bits - 32); Write(value & 0xFFFFFFFFUL, 32); return; }
         // Only the low bits of value are kept. The accumulator can lose high bits, because only
         // its lowest pending bits are still unflushed.
         accumulator = (accumulator << bits) | (value & (uint.MaxValue >> (32 - bits)));
         // At most 7 leftover plus 32 new bits are pending, which flushes at most 4 bytes, so 8
         // bytes of headroom suffice.
         pending += bits; Ensure(8);
         while (pending >= 8)
         {
            pending -= 8;
            buffer[length++] = (byte)(accumulator >> pending);
         }
      }
      /// <summary>
      /// Two's-complement truncation: the mask in Write keeps the low bits of a negative value.
      /// </summary>
      public void WriteSigned(long value, int bits) => Write((ulong)value, bits);
      /// <summary>
      /// Writes folded &gt;&gt; k zeros and a terminating 1, then the k low bits. −3 with k = 1
      /// folds to 5 and is written as 001 then 1.
      /// </summary>
      public void WriteRice(long value, int k)
      {
         var folded = (ulong)((value << 1) ^ (value >> 63));
         var high = folded >> k;
         // Long zero runs are written 32 at a time to stay within Write's limits.
         for (; high >= 32; high -= 32) Write(0, 32);
         Write(1, (int)high + 1);
         Write(folded, k);
      }
      /// <summary>
      /// Pads with zero bits up to the next byte boundary; does nothing when already aligned.
      /// </summary>
      public void AlignToByte()
      {
         if (pending > 0) Write(0, 8 - pending);
      }
   }
}
