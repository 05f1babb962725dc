/*
 * A named marker at Start with an optional End that defaults to null; each instance gets a new
 * Guid unless Id is set.
 */
namespace WaveStudio.Core.Model;

public sealed record SessionMarker
{
    public SessionMarker(string name, double start, double? end = null)
    {
        Name = name;
        Start = start;
        End = end;
    }

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; }
    public double Start { get; init; }
    public double? End { get; init; }
}
