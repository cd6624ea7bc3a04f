using System;

namespace PRISAVIA.DocumentStructuring
{
    /// <summary>
    /// Separator Type for document separation
    /// </summary>
    public enum  SeparatorAction
    {
        /// <summary>
        /// Match and non-match variants, each comparing against a regex or the previous page.
        /// </summary>
        EqualWithRegEx = 0,
        NotEqualWithRegEx = 1,
        EqualWithPrevPage = 2,
        NotEqualWithPrevPage = 3,
    }
}
