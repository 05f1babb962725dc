namespace WaveStudio.Core.IO;

/// <summary>The encodings of raw sample data.</summary>
public enum SampleFormat
{
    /// <summary>
    /// LE and BE give byte order; ULaw and ALaw are G.711 companded encodings.
    /// </summary>
    U8, S8,
    S16LE, S16BE,
    S24LE, S24BE,
    S32LE, S32BE,
    F32LE, F32BE,
    F64LE, F64BE,
    ULaw, ALaw
}

/// <summary>The ADPCM variants the reader knows.</summary>
internal enum AdpcmKind { ImaWav, MsWav, AppleIma4 }
