using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// The collection of datasets about zone conflicts for each derivative document.
    /// </summary>
    internal class OmrZoneConflictInfos
    {
        /// <summary>
        /// Keyed by training document index. Each list holds that document's conflicts in the order
        /// they were added.
        /// </summary>
        private Dictionary<int, List<OmrZoneConflictDetail>> _conflictsByDocIndex;

        /// <summary>
        /// Creates a new zone conflicts collection object.
        /// </summary>
        public OmrZoneConflictInfos()
        {
            _conflictsByDocIndex = new Dictionary<int, List<OmrZoneConflictDetail>>();
        }

        /// <summary>
        /// Appends a new zone conflict detail object.
        /// </summary>
        /// <param name="trainedDocIndex">The training document's index in the 
        ///     training docs collection.</param>
        /// <param name="conflictDetail">The detail about the conflict.</param>
        public void Add(int trainedDocIndex, OmrZoneConflictDetail conflictDetail)
        {
            List<OmrZoneConflictDetail> details;
            // The first conflict for an index creates its list and later ones append to it.
            // Identical details are kept as separate entries, not merged.
            if (_conflictsByDocIndex.TryGetValue(trainedDocIndex, out details))
            {
                details.Add(conflictDetail);
            }
            else
            {
                _conflictsByDocIndex.Add(
                    trainedDocIndex,
                    new List<OmrZoneConflictDetail>() { conflictDetail });
            }
        }

        /// <summary>
        /// Returns the zone conflict details collected so far about a particular
        /// training document index.
        /// </summary>
        /// <param name="trainedDocIndex">The training document's index.</param>
        public List<OmrZoneConflictDetail> GetDetails(int trainedDocIndex)
        {
            List<OmrZoneConflictDetail> details;
            if (_conflictsByDocIndex.TryGetValue(trainedDocIndex, out details))
            {                
                // This is the stored list itself, not a copy, so changes the caller makes show up
                // in later calls and in later Add results.
                return details;
            }

            // Returns null rather than an empty list when nothing was recorded for the index, so
            // callers must check for null before iterating.
            return null;
        }
    }

    #region OmrZoneConflictDetail

    /// <summary>
    /// Detail about a single omr zone conflict on a page. One omr zone 
    /// conflict detail object will consist of a particular OMR zone subfield.
    /// </summary>
    internal class OmrZoneConflictDetail
    {
        /// <summary>
        /// The ID of the first word in the OMR zone subfield on the page.
        /// </summary>
        public int WordID { get; set; }
        /// <summary>
        /// The subfield's left bound in page coordinate space.
        /// </summary>
        public int Left { get; set; }
        /// <summary>
        /// The subfield's top bound in page coordinate space.
        /// </summary>
        public int Top { get; set; }
        /// <summary>
        /// The subfield's width in page coordinate space.
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// The subfield's height in page coordinate space.
        /// </summary>
        public int Height { get; set; }
        /// <summary>
        /// The conflict's confidence value.
        /// </summary>
        public double Confidence { get; set; }
        /// <summary>
        /// A human readable description explaining the conflict.
        /// </summary>
        public string Description { get; set; }
    }

    #endregion
}
