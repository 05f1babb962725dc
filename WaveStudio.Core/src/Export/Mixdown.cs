using WaveStudio.Core.Model;

namespace WaveStudio.Core.Export;

/// <summary>Сведение сессии в отдельную дорожку: микс всех дорожек без мастер-усиления,
/// за весь таймлайн или за непустой диапазон.</summary>
public static class Mixdown
{
    public static Track Track(Session session, ClosedRange? range, string name, int color = 0)
    {
        // An empty or reversed range mixes the whole timeline.
        var span = range is { } r && r.Upper > r.Lower ? r : (ClosedRange?)null;
        var mix = session with { MasterDB = 0 };         // мастер-усиление в сведение не входит
        // The track starts at the range's lower bound, never below 0.
        return new Track(name, mix.Mixed(span), Math.Max(0, span?.Lower ?? 0), color);
    }
}
