using WaveStudio.Core.IO;

namespace WaveStudio.Core.Export;

/// <summary>Поддерживаемые частоты выхода — только ряд 44,1 / 48 / 96 kHz.</summary>
public enum ExportSampleRate
{
    Hz44100 = 44100,
    Hz48000 = 48000,
    Hz96000 = 96000,
}

public static class ExportSampleRateInfo
{
    /// <summary>
    /// The discard arm also covers any undefined value.
    /// </summary>
    public static string Title(this ExportSampleRate rate) => rate switch
    {
        ExportSampleRate.Hz44100 => Loc.L("44,1 кГц"),
        ExportSampleRate.Hz48000 => Loc.L("48 кГц"),
        _ => Loc.L("96 кГц"),
    };

    /// <summary>
    /// The enum value is the rate in Hz, e.g. Hz44100 → 44100.0.
    /// </summary>
    public static double Value(this ExportSampleRate rate) => (int)rate;

    /// <summary>
    /// The cast to nullable makes an unsupported value such as 22050 give null rather than
    /// default(ExportSampleRate).
    /// </summary>
    public static ExportSampleRate? FromValue(int value)
        => All.Cast<ExportSampleRate?>().FirstOrDefault(r => (int)r!.Value == value);

    public static IReadOnlyList<ExportSampleRate> All { get; } = Enum.GetValues<ExportSampleRate>();
}

/// <summary>Выбор выхода в буфере Export: формат, частота, нормализация до цели,
/// дизеринг. Для lossy-форматов эффективная частота не выше 48 кГц.</summary>
public sealed record ExportOptions
{
    public ExportFormat Format { get; init; } = ExportFormat.Wav24;
    public ExportSampleRate SampleRate { get; init; } = ExportSampleRate.Hz48000;
    public LoudnessTarget Loudness { get; init; } = LoudnessTarget.Peak;
    public bool Dither { get; init; } = true;

    /// <summary>Дизеринг действует только на WAV/16 — при вещественном/24-битном выводе его нет.</summary>
    public bool Dithers => Dither && Format == ExportFormat.Wav16;

    /// <summary>Lossy-форматы кодируются не выше 48 kHz: выбранные 96 kHz заменяются на 48 kHz.</summary>
    public ExportSampleRate EffectiveSampleRate => ExportFormatInfo.IsLossy(Format)
        ? (SampleRate == ExportSampleRate.Hz96000 ? ExportSampleRate.Hz48000 : SampleRate)
        : SampleRate;
}
