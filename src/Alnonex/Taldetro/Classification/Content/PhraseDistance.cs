/*
 * Serializable enum of phrase proximity scopes, numbered 0 to 3 in declared order.
 */
using System;

namespace Alnonex.Taldetro.Classification.Content
{
    [Serializable]
    public enum PhraseDistance
    {                
        SameTextLine,        
        NextTextLine,
        SameParagraph,
        SamePage
    }
}
