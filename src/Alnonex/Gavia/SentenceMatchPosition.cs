/*
 * Records a matched span in a sentence as start position and length.
 */
using Taldetro.TextMatching;

namespace Alnonex.Gavia
{
    internal class SentenceMatchPosition
    {
        public int     StartPos  { get; set; }
        public int     Length    { get; set; }
    }
}
