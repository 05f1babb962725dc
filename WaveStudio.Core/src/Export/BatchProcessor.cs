/*
 * Runs one effect rack over a queue of audio files and writes every result into one output folder.
 * Run reads each input with its own sample rate and passes it through Process, which applies the
 * rack and then optional whole-file normalization. It then picks an output rate, resamples,
 * optionally dithers and writes through ExportPipeline. A failing file is recorded in BatchReport
 * and the loop moves on, while cancellation ends the loop and keeps what was already written.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Effects;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;

namespace WaveStudio.Core.Export;

/// <summary>Пакетная обработка. Движок без состояния и без UI: очередь файлов,
/// один и тот же рэк, папка вывода, формат и (необязательно) частота выхода.</summary>
public sealed record BatchJob(ImmutableArray<string> Inputs, ImmutableArray<EffectSlot> Rack,
    bool Normalize, string OutputFolder, ExportFormat Format)
{
    /// <summary>
    /// When null, each file keeps the rate it was read at.
    /// </summary>
    public ExportSampleRate? SampleRate { get; init; }
    /// <summary>
    /// Takes effect only when Format is ExportFormat.Wav16.
    /// </summary>
    public bool Dither { get; init; } = true;
}

/// <summary>Отчёт о движке партии: записанные файлы и сбои. Отмена — частичный
/// отчёт, а не исключение.</summary>
public sealed class BatchReport
{
    /// <summary>
    /// Full output paths, in the order the inputs were written.
    /// </summary>
    public List<string> Written { get; } = [];
    public List<(string File, string Message)> Failures { get; } = [];
    public bool Cancelled { get; set; }
}

public static class BatchProcessor
{
    public static string OutputPath(string input, string folder, ExportFormat format)
    {
        var baseName = Path.GetFileNameWithoutExtension(input) + Loc.L(" (обработано)");
        var ext = ExportFormatInfo.FileExtension(format);
        var candidate = Path.Combine(folder, baseName + "." + ext);
        var source = Path.GetFullPath(input);
        // If the name is taken or resolves to the input's own full path, the loop tries numbers
        // from 2 upward; with the plain name and number 2 already on disk, the file gets number 3.
        for (var n = 2; File.Exists(candidate) || Path.GetFullPath(candidate) == source; n++)
            candidate = Path.Combine(folder, $"{baseName} {n}.{ext}");
        return candidate;
    }

    /// <summary>Рэк и (опционально) нормализация всего файла.</summary>
    public static AudioData Process(AudioData audio, IEnumerable<EffectSlot> rack, bool normalize,
        Func<bool>? isCancelled = null)
    {
        var processed = RackRenderer.Apply(rack, audio, isCancelled);
        // Normalization runs only on a non-empty result, so the range given to AudioEdits is never
        // zero-length.
        return normalize && processed.Count > 0
            ? AudioEdits.Apply(EditAction.Normalize, processed, new FrameRange(0, processed.Count))
            : processed;
    }

    /// <summary>Пакетный движок: вход → рэк → (нормализация) → передискретизация/
    /// битность формата → файл. Отказ одного файла не прерывает партию; отмена
    /// возвращает частичный отчёт.</summary>
    public static BatchReport Run(BatchJob job, Func<bool>? isCancelled = null,
        Action<int, string>? progress = null)
    {
        var report = new BatchReport();
        for (var i = 0; i < job.Inputs.Length; i++)
        {
            var input = job.Inputs[i];
            // Checked before each file; after a cancel the final progress call below still runs.
            if (isCancelled is not null && isCancelled()) { report.Cancelled = true; break; }
            progress?.Invoke(i, Path.GetFileName(input));
            try
            {
                var processed = Process(AudioIO.Read(input, out var rate), job.Rack, job.Normalize,
                                        isCancelled);
                var output = OutputPath(input, job.OutputFolder, job.Format);
                var target = ExportFormatInfo.EncodableRate(job.Format,
                    job.SampleRate?.Value() ?? rate);
                // Lossy formats are capped at 48000 Hz, so a chosen 96000 Hz becomes 48000, as in
                // ExportOptions.EffectiveSampleRate.
                if (ExportFormatInfo.IsLossy(job.Format)) target = Math.Min(target, 48000d);
                var final = ExportPipeline.Resample(processed, target);
                if (job.Dither && job.Format == ExportFormat.Wav16)
                    final = ExportPipeline.Dither16(final);
                ExportPipeline.Write(final, target, output, job.Format);
                report.Written.Add(output);
            }
            catch (OperationCanceledException) { report.Cancelled = true; break; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Only the file name is stored; the filter excludes OutOfMemoryException, so that
                // exception propagates out of Run.
                report.Failures.Add((Path.GetFileName(input), ex.Message));
            }
        }
        // Reports an index equal to the input count with an empty name to mark the end of the run.
        progress?.Invoke(job.Inputs.Length, "");
        return report;
    }
}
