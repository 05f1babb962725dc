/*
 * Immutable record pairing a punch plan with a frame cap; optional playback, monitor level and
 * latency are set through initializers.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using WaveStudio.Core.Recording;

namespace WaveStudio.Core.Audio;

public sealed record RecordingSetup(PunchPlan Plan, int MaximumFrames)
{
    public AudioData? Playback { get; init; }
    public float? MonitorLevel { get; init; }
    /// <summary>
    /// Stays zero when not initialized.
    /// </summary>
    public double ManualLatencyMilliseconds { get; init; }
}
