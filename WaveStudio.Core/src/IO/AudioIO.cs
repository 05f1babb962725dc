using System.Buffers;
using System.Runtime.CompilerServices;

namespace WaveStudio.Core.IO;

/// <summary>File I/O for the app: WAV, AIFF and FLAC natively, other formats through the platform codecs.</summary>
public static class AudioIO
{
    // ------------------------------------------------------------------
    // Error handling: file operations fail loudly with a localised message.
    // ------------------------------------------------------------------

    private static string Name(string path) => Path.GetFileName(path);

    /// <summary>Runs a file body and converts every low-level exception into a user-facing one.</summary>
    private static T Guarded<T>(string path, Func<T> body)
    {
        // Exceptions that are already user-facing, and cancellations, pass through unchanged. The
        // other listed types are mapped to messages that name only the file, not its full path.
        try { return body(); }
        catch (StudioException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (FileNotFoundException) { throw new StudioException(Loc.L("Файл «{0}» не найден.", Name(path))); }
        catch (DirectoryNotFoundException) { throw new StudioException(Loc.L("Файл «{0}» не найден.", Name(path))); }
        catch (UnauthorizedAccessException) { throw new StudioException(Loc.L("Нет доступа к файлу «{0}».", Name(path))); }
        catch (EndOfStreamException) { throw new StudioException(Loc.L("Не удалось прочитать аудиофайл: файл обрезан.")); }
        catch (IOException ex) { throw new StudioException(Loc.L("Не удалось открыть файл «{0}»: {1}", Name(path), ex.Message)); }
        catch (OutOfMemoryException) { throw new StudioException(Loc.L("Не удалось выделить память для звука.")); }
    }

    private enum Container { Wav, Aiff, Flac, Other }

    /// <summary>Identify the file by its magic bytes; the extension is not trusted.</summary>
    private static Container Detect(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> head = stackalloc byte[12];
        // A file shorter than 12 bytes gives a shorter slice instead of throwing, so the matchers
        // must handle short input.
        int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (WavFile.Matches(head[..read])) return Container.Wav;
        if (AiffFile.Matches(head[..read])) return Container.Aiff;
        // FLAC is probed on the stream rather than the 12-byte head, so the marker may sit further
        // in. The stream position is already past the head at this point.
        if (FlacFile.MarkerOffset(stream) >= 0) return Container.Flac;
        return Container.Other;
    }

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    /// <summary>Header of a file without decoding its audio. Cheap for WAV/AIFF/FLAC.</summary>
    public static AudioFileInfo Info(string path) => Guarded(path, () => Detect(path) switch
    {
        Container.Wav => WavFile.Info(path),
        Container.Aiff => AiffFile.Info(path),
        Container.Flac => FlacFile.Info(path),
        _ => CompressedInfo(DecodeCompressed(path)),
    });

    private static AudioFileInfo CompressedInfo(DecodedAudio decoded)
        => new(decoded.SampleRate, decoded.Frames, decoded.Channels.Length, 0, true);

    /// <summary>The decoded file in its own rate.</summary>
    public static DecodedAudio ReadNative(string path) => Guarded(path, () => Detect(path) switch
    {
        Container.Wav => WavFile.Read(path),
        Container.Aiff => AiffFile.Read(path),
        Container.Flac => FlacFile.Read(path, 0),
        _ => DecodeCompressed(path),
    });

    /// <summary>
    /// A file as the 48 kHz stereo buffer the engine works on: mono is duplicated, anything
    /// else is resampled. At most eight minutes are kept.
    /// </summary>
    public static AudioData Read(string path) => Read(path, out _);

    /// <summary>
    /// As above, and reports the file's own rate — metadata only, so a viewer can show it.
    /// </summary>
    public static AudioData Read(string path, out double sourceRate)
    {
        var decoded = Guarded(path, () =>
        {
            var container = Detect(path);
            var info = container switch
            {
                Container.Wav => (AudioFileInfo?)WavFile.Info(path),
                Container.Aiff => AiffFile.Info(path),
                Container.Flac => FlacFile.Info(path),
                _ => null,
            };
            // A FLAC header may report zero frames when its length is unknown, so the full check
            // runs only for WAV, AIFF, or a FLAC with a known length. Compressed files have no
            // header info and are checked in ToEngine after decoding.
            if (info is { } known && (container != Container.Flac || known.Frames > 0))
                Check(known.Channels, known.Frames, known.SampleRate);
            else if (info is { } bare)
                // A FLAC header without a length: only channels and rate can be checked here.
                Check(bare.Channels, frames: 1, bare.SampleRate);

            return container switch
            {
                Container.Wav => WavFile.Read(path),
                Container.Aiff => AiffFile.Read(path),
                // Eight minutes at the file's own rate, plus some slack; longer audio is cut
                // down to the engine's limit afterwards.
                Container.Flac => FlacFile.Read(path, (long)Math.Ceiling(info!.Value.SampleRate / AudioData.SampleRate * AudioMath.MaximumFrames) + 8192),
                _ => DecodeCompressed(path),
            };
        });
        sourceRate = decoded.SampleRate;
        return ToEngine(decoded);
    }

    /// <summary>The eight-minute ceiling at 48 kHz, stated as frames at a given rate.</summary>
    private static void Check(int channels, long frames, double rate)
    {
        if (channels > 2)
            throw new StudioException(Loc.L("Поддерживаются моно и стерео. Сначала сведите многоканальный файл."));
        // !(rate > 0) rejects NaN as well as zero and negative rates.
        if (channels < 1 || !(rate > 0))
            throw new StudioException(Loc.L("Этот формат аудио не поддерживается."));
        double seconds = frames / rate;
        // Written as a negated range test so that NaN or infinite durations also fail. 23,040,000
        // is eight minutes at 48 kHz (480 s × 48,000).
        if (!(seconds > 0 && seconds * AudioData.SampleRate <= AudioMath.MaximumFrames))
            throw new StudioException(Loc.L("Откройте аудиофайл длительностью от одного сэмпла до 8 минут."));
    }

    /// <summary>
    /// Mono to stereo, foreign rate to 48 kHz, longer than eight minutes to eight minutes: the engine's contract.
    /// </summary>
    public static AudioData ToEngine(DecodedAudio decoded)
    {
        Check(decoded.Channels.Length, decoded.Frames, decoded.SampleRate);
        float[] left = decoded.Channels[0];
        float[] right = decoded.Channels.Length > 1 ? decoded.Channels[1] : left;
        // left == right compares references and is true only when the mono channel was reused
        // above.
        if (decoded.SampleRate != AudioData.SampleRate)
        {
            (left, right) = left != right
                ? Resampler.Resample(left, right, decoded.SampleRate, AudioData.SampleRate)
                : Duplicate(Resampler.Resample(left, decoded.SampleRate, AudioData.SampleRate));
        }
        else if (left == right)
        {
            // Mono at 48 kHz would leave both channels pointing at one array; the copy gives
            // AudioData two independent buffers.
            right = (float[])left.Clone();
        }

        // Checked after resampling, because a very short file can resample to zero frames even
        // though it passed Check.
        if (left.Length == 0) throw new StudioException(Loc.L("Аудиофайл не содержит звука."));
        const int Cap = AudioMath.MaximumFrames;
        // Check allows exactly eight minutes, but resampling can round the length up by a few
        // frames, so the result is trimmed to the cap.
        if (left.Length > Cap)
        {
            left = left[..Cap];
            right = right[..Cap];
        }
        return new AudioData(left, right);
    }

    private static (float[], float[]) Duplicate(float[] mono) => (mono, (float[])mono.Clone());

    /// <summary>MP3/AAC/OGG and friends, through the platform codecs when they exist.</summary>
    private static readonly HashSet<string> compressedExtensions =
        [".mp3", ".m4a", ".m4b", ".aac", ".mp4", ".wma", ".caf", ".ogg", ".opus", ".3gp", ".amr", ".ac3"];

    private static DecodedAudio DecodeCompressed(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        var codecs = AudioCodecs.Current;
        // The extension matters only here, to choose a platform codec; the native containers are
        // recognised by their contents.
        if (codecs == null || !codecs.CanDecode(extension))
        {
            // .aiff and .aifc are decoded natively; compressed files need the platform codecs.
            if (compressedExtensions.Contains(extension))
                throw new StudioException(Loc.L("Файлы {0} открываются через системные кодеки, а они сейчас недоступны.", extension.TrimStart('.').ToUpperInvariant()));
            throw new StudioException(Loc.L("Этот формат аудио не поддерживается."));
        }
        DecodedAudio decoded;
        try { decoded = codecs.Decode(path); }
        catch (StudioException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { throw new StudioException(Loc.L("Не удалось прочитать аудиофайл: {0}", ex.Message)); }

        // The decoder's output is checked before use: every channel must hold exactly Frames
        // samples, so later code can index any channel in step.
        if (decoded.Channels.Length == 0 || decoded.Channels.Any(channel => channel.Length != decoded.Frames))
            throw new StudioException(Loc.L("Не удалось прочитать аудиофайл."));
        return decoded;
    }

    // ------------------------------------------------------------------
    // Writing
    // ------------------------------------------------------------------

    /// <summary>Writes a 48 kHz buffer in the given format.</summary>
    public static void Write(AudioData audio, string path, ExportFormat format = ExportFormat.Wav24)
        => Write(audio, AudioData.SampleRate, path, format);

    /// <summary>
    /// Writes a buffer at the given rate through a temporary file; formats that accept only
    /// certain rates are resampled first.
    /// </summary>
    public static void Write(AudioData audio, double sampleRate, string path, ExportFormat format)
    {
        string destination = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(destination)!;
        // The temporary file sits in the destination directory, so the final Move stays on one
        // volume. It keeps the target extension, so encoders that pick a format by extension
        // produce the right one.
        string temporary = Path.Combine(directory,
            ".wavestudio-export-" + Guid.NewGuid().ToString().ToUpperInvariant()
            + "." + ExportFormatInfo.FileExtension(format));
        Guarded(path, () =>
        {
            try
            {
                float[][] channels = [audio.Left, audio.Right];
                // Native writers take an integer rate, so a fractional rate is rounded; for
                // example, 44,100.4 is written as 44,100.
                int rate = (int)Math.Round(sampleRate);
                switch (format)
                {
                    case ExportFormat.Wav24: WavFile.Write(temporary, channels, rate, 24, false); break;
                    case ExportFormat.Wav16: WavFile.Write(temporary, channels, rate, 16, false); break;
                    case ExportFormat.Wav32f: WavFile.Write(temporary, channels, rate, 32, true); break;
                    case ExportFormat.Aiff24: AiffFile.Write(temporary, channels, rate, 24); break;
                    case ExportFormat.Flac: FlacFile.Write(temporary, channels, rate, 24); break;
                    default:
                        var codecs = AudioCodecs.Current;
                        if (codecs == null || !codecs.CanEncode(format))
                            throw new StudioException(Loc.L("Экспорт в {0} недоступен: в системе нет нужного кодировщика.", ExportFormatInfo.Title(format)));
                        // Some encoders accept only certain rates, so the buffer is resampled to
                        // the nearest rate the format allows.
                        double target = ExportFormatInfo.EncodableRate(format, sampleRate);
                        (float[] left, float[] right) = target == sampleRate
                            ? (audio.Left, audio.Right)
                            : Resampler.Resample(audio.Left, audio.Right, sampleRate, target);
                        // Encoders get samples clamped to [-1, 1]; the caller's buffers are
                        // copied, not changed.
                        try { codecs.Encode(Clipped(left), Clipped(right), (int)target, temporary, format); }
                        catch (StudioException) { throw; }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        { throw new StudioException(Loc.L("Не удалось записать {0}: {1}", ExportFormatInfo.Title(format), ex.Message)); }
                        break;
                }

                // The destination is replaced only after a complete write; an earlier failure
                // leaves any existing file untouched.
                File.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                // Never leave an orphaned dot-prefixed temporary file behind in the export directory.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
            }
            // Guarded needs a return value; the result is discarded.
            return true;
        });
    }

    private static float[] Clipped(float[] samples)
    {
        var clipped = new float[samples.Length];
        for (int i = 0; i < clipped.Length; i++)
            clipped[i] = Math.Clamp(samples[i], -1f, 1f);
        return clipped;
    }
}
