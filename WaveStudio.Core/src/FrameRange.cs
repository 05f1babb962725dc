/*
 * Represents a half-open index span with size, emptiness and membership tests; bounds are not
 * reordered or validated.
 */
namespace WaveStudio.Core
{
    /// <summary>
    /// A half-open integer range [Lower, Upper).
    /// </summary>
    public readonly record struct FrameRange
    {
        /// <summary>Lower bound (inclusive).</summary>
        public int Lower { get; init; }
        /// <summary>Upper bound (exclusive).</summary>
        public int Upper { get; init; }

        public FrameRange(int Lower, int Upper) {
            this.Lower = Lower;
            this.Upper = Upper;
        }

        /// <summary>
        /// Negative when Upper is below Lower, e.g. (5, 3) gives -2, which IsEmpty still reports as
        /// empty.
        /// </summary>
        public int Count => Upper - Lower;

        public bool IsEmpty => Upper <= Lower;

        /// <summary>
        /// Upper is excluded, so (2, 5) holds 2, 3 and 4.
        /// </summary>
        public bool Contains(int index) => index >= Lower && index < Upper;

        public override string ToString() => $"{Lower}..<{Upper}";

        public void Deconstruct(out int Lower, out int Upper) {
            Lower = this.Lower;
            Upper = this.Upper;
        }
    }
}
