/*
 * Represents an inclusive numeric interval with a membership test, a width and a
 * culture-independent text form; bounds are stored as given, without ordering checks.
 */
using System.Globalization;

namespace WaveStudio.Core
{
    /// <summary>
    /// A closed floating-point interval [Lower, Upper].
    /// </summary>
    public readonly record struct ClosedRange
    {
        /// <summary>Lower bound (inclusive).</summary>
        public double Lower { get; init; }
        /// <summary>Upper bound (inclusive).</summary>
        public double Upper { get; init; }

        public ClosedRange(double Lower, double Upper) {
            this.Lower = Lower;
            this.Upper = Upper;
        }

        /// <summary>
        /// Both ends count as inside, and a NaN value or bound makes the test false.
        /// </summary>
        public bool Contains(double value) => value >= Lower && value <= Upper;

        public double Length => Upper - Lower;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in any locale, so (0.5, 2) prints
        /// as 0.5...2.
        /// </summary>
        public override string ToString() =>
            Lower.ToString(CultureInfo.InvariantCulture) + "..." + Upper.ToString(CultureInfo.InvariantCulture);

        public void Deconstruct(out double Lower, out double Upper) {
            Lower = this.Lower;
            Upper = this.Upper;
        }
    }
}
