// SCAFFOLD: replaced by the real click track (issue "Core: the missing halves").
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core;

public static class Metronome
{
    public static AudioData AddClicks(AudioData audio, double start, BeatGrid grid) => throw new NotImplementedException("SCAFFOLD");
    public static void AddClicks(float[] left, float[] right, double origin, BeatGrid grid) => throw new NotImplementedException("SCAFFOLD");
}
