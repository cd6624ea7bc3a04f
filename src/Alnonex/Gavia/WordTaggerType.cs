using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Enumeration of available word tagging algorithms.
    /// </summary>
    public enum WordTaggerType
    {
        /// <summary>
        /// No word tagger algorithm specified.
        /// </summary>
        None = 0,

        /// <summary>
        /// Uses the Avegage Perceptron training algorithm.
        /// </summary>
        AP = 1,

        /// <summary>
        /// Uses the Conditiona Random Fields training algorithm.
        /// </summary>
        CRF = 2,
    }
}
