namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents the priority of a text match against other matches that it can be overlapped with.
    /// </summary>
    public enum MatchOverlapPriority
    {
        /// <summary>
        /// The default match overlap priority.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// A low match overlap priority. 
        /// </summary>
        Low = 2,

        /// <summary>
        /// A high match match overlap priority.
        /// </summary>
        High = 3
    }

    /// <summary>
    /// Extension methods for the <see cref="MatchOverlapPriority"/> enum.
    /// </summary>
    public static class MatchOverlapPriorityExtensions
    {
        /// <summary>
        /// Evaluates if the current priority is higher than a given one.
        /// </summary>
        /// <param name="priority">The current priority to check.</param>
        /// <param name="otherPriority">A priority to compare against.</param>
        /// <returns>
        /// <c>true</c> if the priority <paramref name="priority"/> is higher than <paramref name="otherPriority"/>.
        /// </returns>
        public static bool IsHigherThan(this MatchOverlapPriority priority, MatchOverlapPriority otherPriority)
        {
            // The numeric values do not follow rank (Low is 2, Normal is 0), so ranks are compared
            // case by case rather than with >. High outranks Normal and Low but not another High.
            if (priority == MatchOverlapPriority.High && otherPriority != MatchOverlapPriority.High)
            {
                return true;
            }
            else if (priority == MatchOverlapPriority.Normal && otherPriority == MatchOverlapPriority.Low)
            {
                // Normal outranks only Low.
                return true;
            }

            // Equal priorities, Low against anything, and undefined values all give false.
            return false;
        }
    }
}
