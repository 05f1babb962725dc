using NAudio.CoreAudioApi;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Platform.Windows;

/// <summary>Sample representations the renderer can produce.</summary>
internal enum SampleKind
{
    /// <summary>
    /// Float32 and the integer widths match the formats WASAPI may return.
    /// </summary>
    Float32,
    Int16,
    Int24,
    Int32
}

/// <summary>Флаги диагностики, не изменяющие поведение по умолчанию.</summary>
internal static class WasapiOptions
{
    /// <summary>Принуждать совместный режим к формату микшера устройства.</summary>
    internal static volatile bool ForceMixFormat;
}
