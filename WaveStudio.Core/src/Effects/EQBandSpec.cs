/*
 * Immutable settings for one equalizer band, with dotted per-field keys.
 */
namespace WaveStudio.Core.Effects;

public sealed record EQBandSpec(
	string Id,
	string Title,
	Dsp.EQBandKind Kind,
	double Frequency,
	double Q,
	bool Enabled)
{
	/// <summary>
	/// Id "low" with field "Q" gives "low.Q".
	/// </summary>
	public string Key(string field) => $"{Id}.{field}";
}
