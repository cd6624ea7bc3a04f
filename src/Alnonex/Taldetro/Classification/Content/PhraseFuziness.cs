/*
 * Serializable fuzziness choices; Default is 0, so an unset field reads as Default.
 */
using System;

namespace Alnonex.Taldetro.Classification.Content
{
    [Serializable]
    public enum PhraseFuzziness
    {
        Default,
        MaxDist80,
        MaxDist85,
        MaxDist90,
        MaxDist95,
        MaxDist100
    }
}
