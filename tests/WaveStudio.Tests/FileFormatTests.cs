/*
 * Round-trips a whole session through ProjectIO and audio through AudioIO, then checks that
 * damaged project and FLAC files raise StudioException. The FLAC decoder is checked against two
 * reference-encoded files by recomputing the MD5 kept in their STREAMINFO block. The FLAC and AIFF
 * writers are checked by reading their own output back within a rounding step. Each test writes
 * into a fresh temporary folder and finds the reference files beside this source file, so no test
 * depends on the working directory or on another test's files.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using WaveStudio.Core;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using Xunit;

namespace WaveStudio.Tests;

public class FileFormatTests
{
    /// <summary>
    /// Every call makes a new temporary subdirectory, so two tests asking for the same file name
    /// never share a file.
    /// </summary>
    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("wavestudio").FullName, name);

    /// <summary>
    /// Data/stereo16.flac and stereo24.flac: 1500 stereo frames at 48 kHz made by the reference
    /// encoder (<c>flac -8 -b 256 --no-padding</c>): LPC, constant, verbatim and wasted-bits
    /// subframes, left/side and right/side frames and a short last block.
    /// </summary>
    static string Data(string name, [CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "Data", name);

    /// <summary>
    /// Half-scale sine at 48 kHz. The phase argument lets left and right differ, so a swapped or
    /// duplicated channel shows up.
    /// </summary>
    static float[] Tone(int frames, double hz, double phase) =>
        Enumerable.Range(0, frames).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / 48000 + phase))).ToArray();

    [Fact]
    public void SavedProjectLoadsBackEqual()
    {
        // Cyrillic names check that non-ASCII text survives the project format.
        var voice = new Lane("Голос") { Color = 2, GainDB = -4.5, Pan = 0.25 };
        var music = new Lane("Music") { Color = 5, Muted = true };
        // Two clips on one lane force the version-4 layout; 300 envelope points make more than
        // 255 objects, and the samples push offsets past 16 bits.
        var volume = Enumerable.Range(0, 300).Select(i => new AutomationPoint(i * 0.0003, -(i % 60))).ToImmutableArray();
        var first = new Track("Голос 1", new AudioData(Tone(4800, 440, 0), Tone(4800, 660, 1)), 0.5, 2)
        {
            LaneId = voice.Id, GainDB = -1.5, VolumeEnvelope = volume,
            PanEnvelope = [new(0, -1), new(0.05, 0.5)], FadeIn = 0.02, FadeOutCurve = FadeCurve.Cosine,
        };
        var second = new Track("Take 2", new AudioData(Tone(2400, 220, 2), Tone(2400, 330, 0)), 2, 2) { LaneId = voice.Id };
        var third = new Track("Music", new AudioData(Tone(3000, 100, 0), Tone(3000, 100, 0)), 0, 5) { LaneId = music.Id, Pan = -0.75 };
        var session = new Session
        {
            Tracks = [first, second, third],
            Lanes = [voice, music],
            MasterDB = -3,
            Markers = [new("Начало", 0.5), new("Region", 1, 2.25)],
            Tempo = 97.5,
            BeatsPerBar = 3,
            AutoCrossfade = false,
        };
        var path = Temp("project.wavestudio");

        ProjectIO.Save(session, path);
        var loaded = ProjectIO.Load(path);

        // Lanes and markers compare element by element through their own equality, so every saved
        // field must come back.
        Assert.Equal(session.Lanes.ToArray(), loaded.Lanes.ToArray());
        Assert.Equal(session.Markers.ToArray(), loaded.Markers.ToArray());
        Assert.Equal((-3.0, 97.5, 3, false), (loaded.MasterDB, loaded.Tempo, loaded.BeatsPerBar, loaded.AutoCrossfade));
        // Zip stops at the shorter list, so the count is checked first; otherwise a lost clip
        // would go unnoticed.
        Assert.Equal(3, loaded.Tracks.Length);
        foreach (var (saved, back) in session.Tracks.Zip(loaded.Tracks))
        {
            Assert.Equal((saved.Id, saved.Name, saved.LaneId, saved.Start, saved.GainDB, saved.Pan, saved.Color),
                (back.Id, back.Name, back.LaneId, back.Start, back.GainDB, back.Pan, back.Color));
            // Samples are compared exactly, so the project must keep the floats unchanged.
            Assert.Equal(saved.Audio.Left, back.Audio.Left);
            Assert.Equal(saved.Audio.Right, back.Audio.Right);
            Assert.Equal(saved.VolumeEnvelope.ToArray(), back.VolumeEnvelope.ToArray());
            Assert.Equal(saved.PanEnvelope.ToArray(), back.PanEnvelope.ToArray());
            Assert.Equal((saved.FadeIn, saved.FadeOut, saved.FadeOutCurve), (back.FadeIn, back.FadeOut, back.FadeOutCurve));
        }
    }

    [Fact]
    public void DamagedProjectIsRefused()
    {
        var path = Temp("project.wavestudio");
        ProjectIO.Save(new Session { Tracks = [new Track("A", new AudioData(Tone(480, 440, 0), Tone(480, 440, 0)))] }, path);
        var bytes = File.ReadAllBytes(path);

        // Cut short, the trailer no longer points at an offset table.
        File.WriteAllBytes(path, bytes[..(bytes.Length / 2)]);
        // Only StudioException passes; any other exception from the reader fails the test.
        Assert.Throws<StudioException>(() => ProjectIO.Load(path));
        // Not a property list at all.
        File.WriteAllText(path, "project");
        Assert.Throws<StudioException>(() => ProjectIO.Load(path));
    }

    [Theory]
    [InlineData("stereo16.flac", 16)]
    [InlineData("stereo24.flac", 24)]
    public void FlacFromReferenceEncoderDecodesToItsMd5(string name, int bits)
    {
        var path = Data(name);

        var decoded = AudioIO.ReadNative(path);

        Assert.Equal(48000, decoded.SampleRate);
        Assert.Equal(1500, decoded.Frames);
        // STREAMINFO keeps the MD5 of the interleaved little-endian integer samples, so matching
        // it proves every sample exact.
        var pcm = new List<byte>();
        // Samples are laid out frame by frame and, within a frame, channel by channel, which is
        // the interleaved order the MD5 is taken over.
        for (var i = 0; i < decoded.Frames; i++)
            foreach (var channel in decoded.Channels)
            {
                // Scales back to the integer the encoder saw. With 16 bits, 0.5 × 2^15 = 16384.
                // The loop then writes bits/8 bytes, low byte first, and the arithmetic shift
                // keeps the two's-complement bytes of a negative value.
                var value = (int)(channel[i] * (1 << (bits - 1)));
                for (var b = 0; b < bits / 8; b++) pcm.Add((byte)(value >> (8 * b)));
            }
        // The MD5 sits at bytes 26 to 41: 4 bytes for the fLaC marker, 4 for the block header and
        // 18 for the STREAMINFO fields that come before it.
        Assert.Equal(File.ReadAllBytes(path)[26..42], MD5.HashData(pcm.ToArray()));
    }

    [Fact]
    public void FlacExportOpensBackToTheSamples()
    {
        var path = Temp("export.flac");
        var audio = new AudioData(Tone(10000, 440, 0), Tone(10000, 440, 0.1));

        AudioIO.Write(audio, path, ExportFormat.Flac);
        var back = AudioIO.Read(path);

        Assert.Equal(audio.Count, back.Count);
        // One step of a 24-bit scale is 2^-23, so each sample may differ by at most that.
        Assert.All(audio.Left.Zip(back.Left).Concat(audio.Right.Zip(back.Right)),
            p => Assert.InRange(Math.Abs(p.First - p.Second), 0, 1.0 / (1 << 23)));
    }

    [Fact]
    public void DamagedFlacIsRefusedAndACutLastFrameDropped()
    {
        var bytes = File.ReadAllBytes(Data("stereo16.flac"));
        var path = Temp("damaged.flac");

        // A flipped byte inside the first frame fails its CRC or its subframe decoding.
        var damaged = (byte[])bytes.Clone();
        damaged[300] ^= 0x5A;
        File.WriteAllBytes(path, damaged);
        Assert.Throws<StudioException>(() => AudioIO.ReadNative(path));

        // Cut inside the last frame (1280…1499), the frames before it still open.
        File.WriteAllBytes(path, bytes[..^40]);
        // With 256-frame blocks, the five whole blocks before the last give 5 × 256 = 1280 frames.
        // The short last block holds the other 220 and is dropped.
        Assert.Equal(1280, AudioIO.ReadNative(path).Frames);
    }

    [Fact]
    public void AiffExportOpensBackToTheSamples()
    {
        var path = Temp("export.aiff");
        var audio = new AudioData(Tone(1000, 440, 0), Tone(1000, 1000, 1));

        // Written at 44100 Hz rather than 48000, so Info and ReadNative must both report the rate
        // given here.
        AudioIO.Write(audio, 44100, path, ExportFormat.Aiff24);
        var info = AudioIO.Info(path);
        var back = AudioIO.ReadNative(path);

        Assert.Equal((44100.0, 1000L, 2, 24), (info.SampleRate, info.Frames, info.Channels, info.BitsPerSample));
        Assert.Equal(44100, back.SampleRate);
        // The bound is half a 24-bit step, 2^-24, so each sample must come back as its nearest
        // step.
        Assert.All(audio.Left.Zip(back.Channels[0]).Concat(audio.Right.Zip(back.Channels[1])),
            p => Assert.InRange(Math.Abs(p.First - p.Second), 0, 1.0 / (1 << 24)));
    }
}
