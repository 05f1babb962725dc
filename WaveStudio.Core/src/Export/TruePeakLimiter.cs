using System;

namespace WaveStudio.Core.Export;

/// <summary>Look-ahead true-peak limiter shared by the playback engine and deterministic renderer.</summary>
public static class TruePeakLimiter
{
    // Look-ahead block minimum of the required gain, a one-pole release and a moving average over
    // one look-ahead window, driven by the 4x oversampled envelope.
    public static AudioData Apply(AudioData audio, double ceiling, double lookahead = 0.0015, double release = 0.08)
    {
        var count = audio.Count;
        if (count <= 0) return audio;

        // Each reconstructed peak also covers the following frame.
        var envelope = new float[count];
        // Envelope is shared by both channels, so one gain curve is applied to left and right
        // alike and stereo balance is kept.
        foreach (var channel in new[] { audio.Left, audio.Right })
            Loudness.ForEachOversampledChunk(channel, (start, chunk, phases) =>
            {
                for (var local = 0; local < chunk; local++)
                {
                    var frame = start + local;
                    var peak = Math.Abs(channel[frame]);
                    foreach (var phase in phases) peak = Math.Max(peak, Math.Abs(phase[local]));
                    if (peak > envelope[frame]) envelope[frame] = peak;
                    if (frame + 1 < count && peak > envelope[frame + 1]) envelope[frame + 1] = peak;
                }
            });

        var maximum = (float)Math.Pow(10, (ceiling - 0.1) / 20);
        var target = new float[count];
        var needs = false;
        for (var index = 0; index < count; index++)
        {
            // A 0.1 dB margin keeps the limiter output below the ceiling.
            if (envelope[index] > maximum) { target[index] = maximum / envelope[index]; needs = true; }
            else target[index] = 1;
        }

        // Returns the input instance untouched when no frame exceeds the margin.
        if (!needs) return audio;

        // Window length in frames, 72 at the default 1.5 ms, taken at 48 kHz and never below 2.
        var attack = Math.Max(2, (int)(lookahead * AudioData.SampleRate));
        // Reuses the envelope array for backward block minima, since the envelope is no longer
        // read.
        var future = envelope;
        for (var index = count - 1; index >= 0; index--)
            future[index] = index + 1 == count || (index + 1) % attack == 0
                ? target[index] : Math.Min(target[index], future[index + 1]);
        var current = 1f;
        for (var index = 0; index < count; index++)
        {
            // Forward minimum within each window block, combined with the backward minimum of the
            // window ahead, gives the minimum over the last attack frames.
            current = index % attack == 0 ? target[index] : Math.Min(current, target[index]);
            target[index] = index >= attack - 1
                ? Math.Min(current, future[index - attack + 1]) : current;
        }
        // One-pole release; the sample rate is taken as 48 kHz.
        var coefficient = (float)(1 - Math.Exp(-1 / (release * AudioData.SampleRate)));
        var releasedGain = target[0];
        for (var index = 0; index < count; index++)
        {
            // Gain drops instantly to any lower target and recovers toward higher targets at the
            // release rate.
            releasedGain = target[index] < releasedGain
                ? target[index] : releasedGain + (target[index] - releasedGain) * coefficient;
            target[index] = releasedGain;
        }
        var gains = target;
        // Moving average over one look-ahead window smooths the released gains.
        var smoothed = 0.0;
        // Prefills the sum with the first attack gains, repeating the last frame when the clip is
        // shorter.
        for (var index = 0; index < attack; index++) smoothed += gains[Math.Min(index, count - 1)];
        for (var frame = 0; frame < count; frame++)
        {
            var old = gains[frame];
            gains[frame] = (float)(smoothed / attack);
            // Sliding sum subtracts the gain being replaced and adds the one attack frames ahead,
            // clamped at the last frame.
            smoothed += (double)gains[Math.Min(frame + attack, count - 1)] - old;
        }

        var left = new float[count];
        var right = new float[count];
        for (var index = 0; index < count; index++)
        {
            left[index] = audio.Left[index] * gains[index];
            right[index] = audio.Right[index] * gains[index];
        }
        return new AudioData(left, right);
    }
}
