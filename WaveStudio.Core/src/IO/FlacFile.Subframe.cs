namespace WaveStudio.Core.IO;

public static partial class FlacFile
{
   sealed partial class Decoder
   {
      /// <summary>
      /// Decodes one subframe of <paramref name="blockSize"/> samples at <paramref name="bps"/>
      /// bits into <paramref name="output"/>: constant, verbatim, fixed (orders 0–4) or LPC
      /// (orders 1–32), with wasted bits shifted back in at the end.
      /// </summary>
      void Subframe(long[] output, int blockSize, int bps)
      {
         // A zero pad bit, the 6-bit type, then the wasted-bits flag.
         var head = (int)Bits(8);
         if ((head & 0x80) != 0) throw damaged;
         var type = (head >> 1) & 0x3F;
         // Wasted bits are coded in unary as k−1 zeros and a one; the samples are stored k bits
         // narrower and shifted back after decoding.
         var wasted = (head & 1) != 0 ? (int)Unary() + 1 : 0;
         bps -= wasted;
         if (bps < 1) throw damaged;
         if (type == 0)
         {
            var value = Signed(bps);
            Array.Fill(output, value, 0, blockSize);
         }
         else if (type == 1)
         {
            for (var i = 0; i < blockSize; i++) output[i] = Signed(bps);
         }
         else if (type is >= 8 and <= 12)
         {
            var order = type - 8;
            if (order > blockSize) throw damaged;
            for (var i = 0; i < order; i++) output[i] = Signed(bps);
            Residual(output, blockSize, order);
            RestoreFixed(output, blockSize, order);
         }
         else if (type >= 32)
         {
            var order = type - 31;
            if (order > blockSize) throw damaged;
            for (var i = 0; i < order; i++) output[i] = Signed(bps);
            // Precision 15 (all ones) is reserved, and a negative shift is not allowed.
            var precision = (int)Bits(4) + 1;
            if (precision == 16) throw damaged;
            var shift = (int)Signed(5);
            if (shift < 0) throw damaged;
            var coefficients = new long[order];
            for (var i = 0; i < order; i++) coefficients[i] = Signed(precision);
            Residual(output, blockSize, order);
            // Each sample adds the quantised prediction from the samples already restored.
            for (var i = order; i < blockSize; i++)
            {
               long prediction = 0;
               for (var j = 0; j < order; j++) prediction += coefficients[j] * output[i - j - 1];
               output[i] += prediction >> shift;
            }
         }
         else throw damaged;
         if (wasted > 0)
            for (var i = 0; i < blockSize; i++) output[i] <<= wasted;
      }
   }
}
