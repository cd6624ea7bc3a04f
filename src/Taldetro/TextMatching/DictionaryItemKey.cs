using System;

namespace Taldetro.TextMatching
{
    /// <summary>
    /// Per-entry lookup data. BitCount is cached so searches can filter on it without recounting.
    /// </summary>
    internal class DictionaryItemKey
    {
        /// <summary>
        /// The normalized dictionary entry text
        /// </summary>
        public string NormalizedText { get; set; }

        /// <summary>
        /// The encoded word
        /// </summary>
        public UInt64 EncodedString { get; set; }

        /// <summary>
        /// Count of bits in the encoded word
        /// </summary>
        public Int16 BitCount { get; set; }
    }
}
