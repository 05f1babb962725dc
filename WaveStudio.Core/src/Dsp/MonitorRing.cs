using System.Runtime.CompilerServices;

namespace WaveStudio.Core.Dsp;

/// <summary>Лок-защищённый кольцевой буфер стерео монитора. В коллбэке звука Read берёт лок только «по возможности»: если поток записи удерживает его, выход заполняется тишиной и коллбэк не ждёт.</summary>
public sealed class MonitorRing
{
    /// <summary>
    /// head is the next sample to read; stored counts valid samples from head onward, with
    /// wraparound.
    /// </summary>
    private readonly float[] left, right;
    private readonly object gate = new();
    private int head;     // следующий индекс чтения
    private int stored;   // валидных отсчётов от head
    public int Capacity { get; }
    public int Count { get { lock (gate) return stored; } }

    public MonitorRing(int capacity)
    {
        // Capacity is at least 1, so the modulo never divides by zero.
        Capacity = Math.Max(1, capacity);
        left = new float[Capacity]; right = new float[Capacity];
    }

    public void Write(ReadOnlySpan<float> l, ReadOnlySpan<float> r)
    {
        int n = Math.Min(l.Length, r.Length);
        if (n <= 0) return;
        lock (gate) {
            // An oversized write keeps only its newest Capacity samples.
            int w = Math.Min(n, Capacity), skip = n - w;   // начало, не помещающееся в буфер, отбрасывается
            int overflow = stored + w - Capacity;           // перезапись старейшего
            // When full, the oldest samples are dropped by moving head forward.
            if (overflow > 0) { head = (head + overflow) % Capacity; stored -= overflow; }
            int write = (head + stored) % Capacity;
            for (int i = 0; i < w; i++) {
                left[write] = l[skip + i]; right[write] = r[skip + i];
                write = write + 1 == Capacity ? 0 : write + 1;
            }
            stored += w;
        }
    }

    /// <summary>Вызывать из real-time коллбэка: никогда не ждёт, при нехватке данных/конфликте лока заполняет тишиной.</summary>
    public int Read(Span<float> l, Span<float> r)
    {
        int count = l.Length;
        if (count <= 0) return 0;
        // An empty right span means mono output, and the right ring data is skipped but still
        // consumed.
        bool hasRight = !r.IsEmpty;
        int got = 0;
        // The lock is only tried; when it is busy, the whole output becomes silence and 0 is
        // returned.
        if (Monitor.TryEnter(gate)) {
            try {
                got = Math.Min(count, stored);
                for (int i = 0; i < got; i++) {
                    l[i] = left[head];
                    if (hasRight) r[i] = right[head];
                    head = head + 1 == Capacity ? 0 : head + 1;
                }
                stored -= got;
            } finally { Monitor.Exit(gate); }
        }
        if (got < count) {
            l.Slice(got).Clear();
            if (hasRight) r.Slice(got, count - got).Clear();
        }
        return got;
    }

    public int Read(Span<float> l) => Read(l, Span<float>.Empty);
}
