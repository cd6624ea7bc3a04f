/*
 * Priority levels for overlapping matches; Default is zero, so unset values get it.
 */
namespace Alnonex.Gavia
{
    public enum MatchOverlapPriority
    {
        Default = 0,
        Low = 1,
        High = 2
    }
}
