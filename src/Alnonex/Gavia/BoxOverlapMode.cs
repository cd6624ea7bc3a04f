namespace Alnonex.Gavia
{
    /// <summary>
    /// Control how overlapping contentlocatormatches should be handled
    /// </summary>
    public enum BoxOverlapMode
    {
        /// <summary>
        /// Leave all overlapping boxes in place.
        /// </summary>
        LeaveAll,
        /// <summary>
        /// Adjust all overlapping boxes so that
        /// the smallest box overlap is removed
        /// </summary>
        LeaveSmallest,
        /// <summary>
        /// Adjust all overlapping boxes so that
        /// the biggest box overlap is removed
        /// </summary>
        LeaveBiggest
    }//enum BoxOverlapMode
}
