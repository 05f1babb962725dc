// SCAFFOLD: replaced by the real subframe decoder (issue "Core: the missing halves").
namespace WaveStudio.Core.IO;

public static partial class FlacFile
{
   sealed partial class Decoder
   {
      void Subframe(long[] output, int blockSize, int bps) => throw new NotImplementedException("SCAFFOLD");
   }
}
