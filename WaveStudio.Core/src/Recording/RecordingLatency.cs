using System;

namespace WaveStudio.Core.Recording
{
    /// <summary>
    /// Латентность записи: задержка входа и выхода драйвера плюс поправка
    /// вручную, и её перевод в кадры.
    /// </summary>
    public static class RecordingLatency
    {
        /// <summary>Поправка вручную, миллисекунды.</summary>
        public static readonly ClosedRange ManualRange = new(-200, 200);

        /// <summary>Задержка в секундах, переведённая в кадры; не конечное значение — 0.</summary>
        public static int Frames(double seconds, double sampleRate = AudioData.SampleRate)
            => double.IsFinite(seconds) ? Num.RoundToInt(seconds * sampleRate) : 0;

        /// <summary>
        /// Вся задержка записи, секунды: задержки входа и выхода (каждая
        /// зажата в 0…1 с) плюс миллисекунды вручную, зажатые в
        /// <see cref="ManualRange"/>.
        /// </summary>
        public static double Total(double inputLatency, double outputLatency,
            double manualMilliseconds)
        {
            // Non-finite driver latencies count as 0, and finite ones are clamped to 0…1 s.
            static double Valid(double value)
                => double.IsFinite(value) ? System.Math.Min(1, System.Math.Max(0, value)) : 0;
            double manual = double.IsFinite(manualMilliseconds)
                ? System.Math.Min(ManualRange.Upper, System.Math.Max(ManualRange.Lower, manualMilliseconds))
                : 0;
            // Manual milliseconds become seconds; e.g. 0.005 + 0.003 + 12 ms gives 0.020 s.
            return Valid(inputLatency) + Valid(outputLatency) + manual / 1000d;
        }
    }
}
