/*
 * Immutable record bundling the input and output device names, a frame limit, an optional monitor
 * level and a monitor route for one capture.
 */
namespace WaveStudio.Core.Audio;

public sealed record CaptureRequest(
    string InputDevice,
    string OutputDevice,
    int LimitFrames,
    float? MonitorLevel,
    MonitorRoute Route);
