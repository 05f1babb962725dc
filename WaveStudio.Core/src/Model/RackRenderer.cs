/*
 * Renders a track's effect rack and caches the results. Render keeps only enabled slots with
 * positive Wet, and it returns the track's own audio when the rack is bypassed or nothing is
 * active. Otherwise it looks up a result keyed by track revision plus the active slot sequence.
 * Misses are rendered by Apply outside the lock and stored only if no other thread stored that key
 * meanwhile. The oldest insertions are evicted until the total fits within Budget.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Effects;

namespace WaveStudio.Core.Model;

public static class RackRenderer
{
    /// <summary>
    /// 128 MiB cap on cached bytes; a single result larger than this is returned but never cached.
    /// </summary>
    private const long Budget = 128L * 1024 * 1024;
    private static readonly System.Threading.Lock gate = new();
    private static readonly Dictionary<Key, AudioData> cache = [];
    private static readonly LinkedList<Key> order = [];
    private static long cachedBytes;
    public static AudioData Render(Track track)
    {
        var active = track.Rack.IsDefault ? [] : track.Rack.Where(s => s.Enabled && s.Wet > 0).ToImmutableArray();
        if (track.RackBypassed || active.IsEmpty) return track.Audio;
        var key = new Key(track.Revision, active);
        lock (gate)
        {
            if (cache.TryGetValue(key, out var hit)) return hit;
        }
        var rendered = Apply(active, track.Audio);
        if (rendered.Bytes <= Budget)
        {
            lock (gate) if (!cache.ContainsKey(key))
            {
                // Eviction follows insertion order only; hits never move a key, so the oldest
                // stored result goes first.
                while (cachedBytes + rendered.Bytes > Budget && order.First is { } first)
                {
                    if (cache.Remove(first.Value, out var old)) cachedBytes -= old.Bytes;
                    order.RemoveFirst();
                }
                cache[key]=rendered;order.AddLast(key);cachedBytes+=rendered.Bytes;
            }
        }
        return rendered;
    }
    public static AudioData Apply(IEnumerable<EffectSlot> rack, AudioData input, Func<bool>? isCancelled = null)
    {
        var result = input;
        foreach (var slot in rack)
        {
            if (!slot.Enabled || slot.Wet <= 0) continue;
            // Checked before each applied slot, so cancellation takes effect between effects, not
            // during one.
            if (isCancelled?.Invoke()==true) throw new OperationCanceledException();
            var processed=AudioEffects.Apply(slot.Preset,result,slot.Parameters);
            if (processed.Count!=result.Count) throw new StudioException(Loc.L("Эффект изменил длину клипа."));
            // A partial wet value blends linearly into fresh arrays; for example, wet 0.25 gives
            // 0.75 × dry + 0.25 × processed per sample.
            float wet=(float)Math.Min(1,Math.Max(0,slot.Wet));
            if (wet==1){result=processed;continue;}
            var left=new float[result.Count];var right=new float[result.Count];
            for(int i=0;i<left.Length;i++){left[i]=result.Left[i]*(1-wet)+processed.Left[i]*wet;right[i]=result.Right[i]*(1-wet)+processed.Right[i]*wet;}
            result=new AudioData(left,right);
        }
        return result;
    }
    private sealed class Key(Guid revision,ImmutableArray<EffectSlot>slots):IEquatable<Key>
    {
        private readonly Guid revision=revision;
        private readonly ImmutableArray<EffectSlot> slots=slots;
        /// <summary>
        /// Slots compare in order using their own equality; GetHashCode hashes the same revision
        /// and ordered slots, so equal keys hash alike.
        /// </summary>
        public bool Equals(Key? other)=>other!=null&&revision==other.revision&&slots.SequenceEqual(other.slots);
        public override bool Equals(object? obj)=>Equals(obj as Key);
        public override int GetHashCode(){var hash=new HashCode();hash.Add(revision);foreach(var slot in slots)hash.Add(slot);return hash.ToHashCode();}
    }
}
