/*
 * Maps timeline seconds to horizontal pixel offsets and back, scaling linearly so the full
 * duration spans the given width.
 */
using Avalonia;

namespace WaveStudio.App.Timeline;
public readonly record struct TimeScale(double Duration, double Width)
{
    /// <summary>
    /// Duration is floored at 0.001 seconds, so a zero duration with width 500 gives 500,000 pixels
    /// per second.
    /// </summary>
    public double PixelsPerSecond => Width / System.Math.Max(0.001, Duration);
    public double SecondsPerPixel => System.Math.Max(0.001, Duration) / System.Math.Max(0.000000001, Width);
    public double X(double time) => time * PixelsPerSecond;
    public double Time(double x) => x / PixelsPerSecond;
}
