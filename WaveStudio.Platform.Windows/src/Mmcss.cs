using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WaveStudio.Platform.Windows;

/// <summary>
/// Регистрация потока звука в планировщике мультимедиа (MMCSS), чтобы его не вытесняли
/// фоновые задачи.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Mmcss
{
    [DllImport("avrt.dll", CharSet = CharSet.Unicode, EntryPoint = "AvSetMmThreadCharacteristicsW")]
    private static extern IntPtr AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AvRevertMmThreadCharacteristics(IntPtr handle);

    /// <summary>
    /// Puts the calling thread in the "Pro Audio" task. Returns the handle for <see cref="Leave"/>,
    /// or zero when the service is unavailable; the thread then runs at its own priority.
    /// </summary>
    public static IntPtr Enter()
    {
        try
        {
            uint index = 0;
            return AvSetMmThreadCharacteristics("Pro Audio", ref index);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>Returns the thread to normal scheduling; zero from a failed Enter is ignored.</summary>
    public static void Leave(IntPtr task)
    {
        if (task != IntPtr.Zero)
            AvRevertMmThreadCharacteristics(task);
    }
}
