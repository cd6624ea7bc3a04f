/*
 * Contract for a scored match over words that can nest in a parent/child tree and carries overlap
 * flags.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    public interface ITextMatch
    {
        IList<Word> Words { get;set; }

        double Confidence { get;set; }

        bool Ignored { get; set; }

        ITextMatch Parent { get; set; }

        IList<ITextMatch> Children { get;set; } 

        bool AllowMatchOverlap { get; set; }

        MatchOverlapPriority MatchOverlapPriority { get; set; }
    }
}
