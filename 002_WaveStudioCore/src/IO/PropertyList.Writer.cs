// SCAFFOLD: replaced by the real binary writer (issue "Core: the missing halves").
namespace WaveStudio.Core.IO;

public static partial class PropertyList
{
    public static void WriteBinary(object? root, Stream stream) => throw new NotImplementedException("SCAFFOLD");
}
