// SCAFFOLD: replaced by the real DSP (issue "Core: the missing halves").
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Effects;

public static class AudioUnits
{
    public enum ReverbSize { Room, Hall, Cathedral }
    public static Biquad HighPass(float frequency) => throw new NotImplementedException("SCAFFOLD");
    public static Biquad LowPass(float frequency) => throw new NotImplementedException("SCAFFOLD");
    public static Biquad LowShelf(float frequency, float gainDB) => throw new NotImplementedException("SCAFFOLD");
    public static Biquad Parametric(float frequency, float gainDB, double bandwidth) => throw new NotImplementedException("SCAFFOLD");
    public static AudioData Compress(AudioData audio, double threshold, double headroom, double attack, double release, double makeup) => throw new NotImplementedException("SCAFFOLD");
    public static AudioData Limit(AudioData audio, double attack, double release, float ceiling) => throw new NotImplementedException("SCAFFOLD");
    public static AudioData Distort(AudioData audio, double preGain, double mix) => throw new NotImplementedException("SCAFFOLD");
    public static AudioData Reverb(AudioData audio, ReverbSize size, double mix) => throw new NotImplementedException("SCAFFOLD");
    public static AudioData Echo(AudioData audio, double delay, double feedback, double mix, double lowPass) => throw new NotImplementedException("SCAFFOLD");
}
