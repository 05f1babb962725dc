/*
 * Defines the export targets and, through extension methods, the labels, file extensions, bit
 * rates and sample-rate limits each target needs. The raw name is the string form that FromRawName
 * maps back to a format by searching All, and the AAC and MP3 checks feed IsLossy and
 * EncodableRate.
 */
namespace WaveStudio.Core.IO;

/// Целевой формат экспорта.
public enum ExportFormat
{
    Wav24,
    Wav16,
    Wav32f,
    Aiff24,
    Flac,
    Aac256,
    Aac192,
    Aac128,
    Mp3_320,
    Mp3_192,
    Mp3_128,
}

/// Метаданные формата экспорта: подписи, расширения, битрейты.
public static class ExportFormatInfo
{
    /// <summary>
    /// Raw names are the lowercase case names; for example, Wav24 gives "wav24" and Mp3_320 gives
    /// "mp3_320".
    /// </summary>
    public static string RawName(this ExportFormat format) => format switch
    {
        ExportFormat.Mp3_320 => "mp3_320",
        ExportFormat.Mp3_192 => "mp3_192",
        ExportFormat.Mp3_128 => "mp3_128",
        _ => format.ToString().ToLowerInvariant(), // имя кейса в нижнем регистре
    };

    /// Формат по точному raw-имени ("wav24"); null, если такого нет.
    public static ExportFormat? FromRawName(string raw) =>
        All.Cast<ExportFormat?>().FirstOrDefault(f => RawName(f!.Value) == raw);

    public static bool IsAAC(this ExportFormat format) => format is ExportFormat.Aac256
        or ExportFormat.Aac192 or ExportFormat.Aac128;

    public static bool IsMP3(this ExportFormat format) =>
        format is ExportFormat.Mp3_320 or ExportFormat.Mp3_192 or ExportFormat.Mp3_128;

    public static bool IsLossy(this ExportFormat format) => format.IsAAC() || format.IsMP3();

    /// <summary>
    /// Only Flac goes through Loc.L. Any value not listed, Mp3_128 included, falls to the last arm.
    /// </summary>
    public static string Title(this ExportFormat format) => format switch
    {
        ExportFormat.Wav24 => "WAV · 24 bit",
        ExportFormat.Wav16 => "WAV · 16 bit",
        ExportFormat.Wav32f => "WAV · 32 bit float",
        ExportFormat.Aiff24 => "AIFF · 24 bit",
        ExportFormat.Flac => Loc.L("FLAC · без потерь"),
        ExportFormat.Aac256 => "AAC 256 kbps (M4A)",
        ExportFormat.Aac192 => "AAC 192 kbps (M4A)",
        ExportFormat.Aac128 => "AAC 128 kbps (M4A)",
        ExportFormat.Mp3_320 => "MP3 320 kbps",
        ExportFormat.Mp3_192 => "MP3 192 kbps",
        _ => "MP3 128 kbps",
    };

    /// <summary>
    /// All WAV variants share "wav" and all AAC variants share "m4a"; the fallback arm covers the
    /// MP3 formats.
    /// </summary>
    public static string FileExtension(this ExportFormat format) => format switch
    {
        ExportFormat.Wav24 or ExportFormat.Wav16 or ExportFormat.Wav32f => "wav",
        ExportFormat.Aiff24 => "aiff",
        ExportFormat.Flac => "flac",
        ExportFormat.Aac256 or ExportFormat.Aac192 or ExportFormat.Aac128 => "m4a",
        _ => "mp3",
    };

    /// <summary>
    /// Bit rates are in bits per second; formats without a listed rate return 0.
    /// </summary>
    public static int BitRate(this ExportFormat format) => format switch
    {
        ExportFormat.Aac256 => 256_000,
        ExportFormat.Aac192 => 192_000,
        ExportFormat.Aac128 => 128_000,
        ExportFormat.Mp3_320 => 320_000,
        ExportFormat.Mp3_192 => 192_000,
        ExportFormat.Mp3_128 => 128_000,
        _ => 0,
    };

    /// Частота, которую может записать кодер: для lossy-форматов 44.1 и 48 kHz остаются как есть,
    /// любая другая заменяется на 48 kHz; форматы без потерь сохраняют исходную частоту.
    public static double EncodableRate(this ExportFormat format, double rate) =>
        format.IsLossy() && rate is not (44_100 or 48_000) ? 48_000 : rate;

    /// <summary>
    /// Enum.GetValues lists members in value order, which here matches declaration order.
    /// FromRawName casts these to nullable so that a name with no match returns null instead of
    /// Wav24, the default value.
    /// </summary>
    public static IReadOnlyList<ExportFormat> All { get; } = Enum.GetValues<ExportFormat>();
}
