/*
 * Serializable text rule locations; AnyLocation is 0, the value an unset field holds.
 */
using System;

namespace Alnonex.Taldetro.Classification.Content
{
    [Serializable]
    public enum TextRuleLocation
    {
        AnyLocation,
        FirstPage,
        InsideCaption,
        LastPage
    }
}
