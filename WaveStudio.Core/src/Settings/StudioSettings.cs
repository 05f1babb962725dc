using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core.Settings;

/// <summary>
/// The persisted preference bag: studio.settings.json, stock values when the file is absent.
/// Saving is whole-file (WriteIndented, ordered keys) and atomic: the document lands in a
/// sibling temp file, then renames over the target; a failed save leaves the old preferences
/// intact. The export loudness field stays optional so the persisted shape is unchanged
/// unless a value was explicitly written.
/// </summary>
public sealed record StudioSettings
{
    public string InputDevice { get; init; } = "";
    public string OutputDevice { get; init; } = "";
    public int Countdown { get; init; } = 0;
    public bool FollowPlayhead { get; init; } = true;
    public string ExportFormat { get; init; } = ExportFormatInfo.RawName(IO.ExportFormat.Wav24);
    public bool ExportNormalize { get; init; } = true;
    public string? ExportLoudness { get; init; } = null;
    public int ExportSampleRate { get; init; } = 48000;
    public bool ExportDither { get; init; } = true;
    public bool Autosave { get; init; } = true;
    public bool OverdubPlayback { get; init; } = true;
    public int PreRoll { get; init; } = 2;
    public double LatencyCorrection { get; init; } = 0.0;
    public bool MonitorInput { get; init; } = false;
    public double MonitorLevel { get; init; } = 0.8;
    public string TimeFormat { get; init; } = TimeFormatInfo.RawName(Navigation.TimeFormat.Clock);
    public string Language { get; init; } = "system";

    /// <summary>The export defaults decoded through the enum codecs.</summary>
    public ExportOptions ExportOptions =>
        new()
        {
            Format = ExportFormatInfo.FromRawName(ExportFormat) ?? default,
            Loudness = LoudnessTargetInfo.FromRawName(ExportLoudness)
                ?? (ExportNormalize ? LoudnessTarget.Peak : LoudnessTarget.None),
            SampleRate = ExportSampleRateInfo.FromValue(ExportSampleRate)
                ?? Export.ExportSampleRate.Hz48000,
            Dither = ExportDither
        };

    /// <summary>The copy with the export defaults written.</summary>
    public StudioSettings WithExportOptions(ExportOptions options) =>
        this with
        {
            ExportFormat = ExportFormatInfo.RawName(options.Format),
            ExportNormalize = options.Loudness != LoudnessTarget.None,
            ExportLoudness = LoudnessTargetInfo.RawName(options.Loudness),
            ExportSampleRate = (int)options.SampleRate,
            ExportDither = options.Dither
        };

    /// <summary>The ruler time format; an unknown raw value falls back to clock.</summary>
    public TimeFormat TimeFormatValue => TimeFormatInfo.FromRawName(TimeFormat) ?? Navigation.TimeFormat.Clock;

    /// <summary>Load the persisted bag, falling back to stock defaults.</summary>
    public static StudioSettings Load(string? path = null) =>
        TryLoad(path) ?? new StudioSettings();

    /// <summary>The persisted bag, or null when absent/unreadable.</summary>
    public static StudioSettings? TryLoad(string? path = null)
    {
        var resolved = path ?? AppPaths.SettingsFile;
        JsonObject? json = null;
        try
        {
            // A missing file, malformed JSON, an I/O or access error, or a root that is not an
            // object all yield null. Other exceptions still propagate.
            if (File.Exists(resolved))
                json = JsonNode.Parse(File.ReadAllText(resolved)) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            json = null;
        }

        return json is null ? null : FromJson(json);
    }

    /// <summary>
    /// Decode a persisted JSON shape (numbers accept JSON numbers and numeric strings,
    /// missing or unusable keys take stock defaults; bool: JSON true / number non-zero;
    /// Int truncates and clamps to Int32).
    /// </summary>
    public static StudioSettings FromJson(JsonObject json)
    {
        string? Text(string key)
        {
            // Only JSON strings are accepted. A number or bool under a text key reads as null, and
            // the caller keeps the default.
            return json[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
        }

        bool Flag(string key, bool fallback)
        {
            if (json[key] is not JsonValue v) return fallback;
            if (v.TryGetValue<bool>(out var b)) return b;
            // Any non-zero JSON number counts as true. A string such as "true" is not accepted and
            // yields the fallback.
            if (v.TryGetValue<double>(out var d)) return d != 0.0;
            return fallback;
        }

        double Number(string key, double fallback)
        {
            if (json[key] is not JsonValue v) return fallback;
            // A JSON number is taken as is. The string branch parses with invariant culture, so
            // "0.5" reads the same under every locale.
            if (v.TryGetValue<double>(out var d)) return d;
            if (v.TryGetValue<string>(out var s) &&
                double.TryParse(s, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return fallback;
        }

        int Integer(string key, int fallback)
        {
            // NaN marks a missing or unparsable key, so it and a parsed "Infinity" both take the
            // fallback. Finite values truncate toward zero and clamp: 2.9 becomes 2, -2.7 becomes
            // -2, and 5e10 becomes int.MaxValue.
            var value = Number(key, double.NaN);
            return double.IsFinite(value)
                ? (int)Math.Clamp(Math.Truncate(value), int.MinValue, int.MaxValue)
                : fallback;
        }

        // Starting from stock values lets each key fall back on its own, so one bad entry never
        // discards the rest.
        var current = new StudioSettings();
        
        return current with
        {
            InputDevice = Text("input.device.uid") ?? current.InputDevice,
            OutputDevice = Text("output.device.uid") ?? current.OutputDevice,
            Countdown = Integer("record.countdown", current.Countdown),
            FollowPlayhead = Flag("playback.follow", current.FollowPlayhead),
            ExportFormat = Text("export.default.format") ?? current.ExportFormat,
            ExportNormalize = Flag("export.default.normalize", current.ExportNormalize),
            ExportLoudness = Text("export.default.loudness"),
            ExportSampleRate = Integer("export.default.samplerate", current.ExportSampleRate),
            ExportDither = Flag("export.default.dither", current.ExportDither),
            Autosave = Flag("project.autosave", current.Autosave),
            OverdubPlayback = Flag("record.overdub", current.OverdubPlayback),
            PreRoll = Integer("record.preroll", current.PreRoll),
            LatencyCorrection = Number("record.latency.ms", current.LatencyCorrection),
            MonitorInput = Flag("record.monitor", current.MonitorInput),
            MonitorLevel = Number("record.monitor.level", current.MonitorLevel),
            TimeFormat = Text("timeFormat") ?? current.TimeFormat,
            Language = Text("app.language") ?? current.Language
        };
    }

    /// <summary>The persisted shape in canonical order (the optional export default last).</summary>
    public JsonObject ToJson()
    {
        // JSON has no NaN or Infinity literal and writing one would fail, so non-finite values
        // persist as 0.
        JsonNode Finite(double value) => JsonValue.Create(double.IsFinite(value) ? value : 0.0);
        var json = new JsonObject
        {
            ["input.device.uid"] = InputDevice,
            ["output.device.uid"] = OutputDevice,
            ["record.countdown"] = Countdown,
            ["playback.follow"] = FollowPlayhead,
            ["export.default.format"] = ExportFormat,
            ["export.default.normalize"] = ExportNormalize,
            ["export.default.samplerate"] = ExportSampleRate,
            ["export.default.dither"] = ExportDither,
            ["project.autosave"] = Autosave,
            ["record.overdub"] = OverdubPlayback,
            ["record.preroll"] = PreRoll,
            ["record.latency.ms"] = Finite(LatencyCorrection),
            ["record.monitor"] = MonitorInput,
            ["record.monitor.level"] = Finite(MonitorLevel),
            ["timeFormat"] = TimeFormat,
            ["app.language"] = Language
        };
        // The loudness key is written only when set. A file that never held it round-trips without
        // it, and ExportOptions then derives loudness from the normalize flag.
        if (ExportLoudness is not null) json["export.default.loudness"] = ExportLoudness;
        return json;
    }

    /// <summary>
    /// Save atomically: the document lands in a sibling temp file, then renames over the
    /// target (File.Move with overwrite). A failed save leaves the old preferences intact.
    /// </summary>
    public void Save(string? path = null)
    {
        var resolved = path ?? AppPaths.SettingsFile;
        var absolute = Path.GetFullPath(resolved);
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
        // A fresh GUID per save keeps concurrent saves from sharing a temp file. Keeping it beside
        // the target means the move replaces the file in one step instead of copying.
        var temp = absolute + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(
                temp,
                ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, absolute, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from a
            // failed write or move. The exception still reaches the caller.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
