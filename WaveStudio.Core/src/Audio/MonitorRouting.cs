/*
 * Chooses the separate monitoring engine when either device is named explicitly, otherwise the
 * recording engine.
 */
namespace WaveStudio.Core.Audio;

public static class MonitorRouting
{
    public static MonitorRoute Choose(string inputDevice, string outputDevice)
        => inputDevice.Length > 0 || outputDevice.Length > 0
            ? MonitorRoute.SeparateEngine
            : MonitorRoute.RecordEngine;
}
