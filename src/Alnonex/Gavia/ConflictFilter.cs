using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Defines a filter for conflict items
    /// </summary>
    public class ConflictFilter
    {
        /// <summary>
        /// ConflictGroup.HasConflicts compares with &gt;=, so an item whose level equals the
        /// threshold counts as a conflict.
        /// </summary>
        private double _conflictThreshold;
        private List<string> _conflictGoups;
        private bool _filterGroups;
        private bool _filterUnlabeled;

        public ConflictFilter()
        {
            _conflictGoups = new List<string>();
        }

        /// <summary>
        /// Creates a deep copy of this object.
        /// </summary>
        /// <returns>A deep copy of this object</returns>
        public ConflictFilter Clone()
        {
            ConflictFilter clone = new ConflictFilter() { ConflictThreshold = this.ConflictThreshold, FilterGroups = this.FilterGroups };
            // The clone gets its own list holding the same names, so adding or removing groups on
            // one filter leaves the other unchanged.
            clone.ConflictGroups.AddRange(this.ConflictGroups);
            clone.FilterUnlabeled = this.FilterUnlabeled;
            return clone;
        }

        /// <summary>
        /// Defines a minimum conflict level. Any conflict above this level will be regarded
        /// as a conflict
        /// </summary>
        public double ConflictThreshold
        {
            get { return _conflictThreshold; }
            set { _conflictThreshold = value; }
        }

        /// <summary>
        /// Defines whether conflicts should be filtered depending on their conflict group
        /// </summary>
        public bool FilterGroups
        {
            get { return _filterGroups; }
            set { _filterGroups = value; }
        }

        /// <summary>
        /// Defines the conflict groups for which conflicts should be found
        /// </summary>
        public List<string> ConflictGroups
        {
            // There is no setter. The list is created in the constructor and never replaced, so it
            // is never null and callers edit it in place.
            get { return _conflictGoups; }
        }

        /// <summary>
        /// Defines whether label conflicts that only contain unlabeled entities should be excluded.
        /// </summary>
        public bool FilterUnlabeled
        {
            get { return _filterUnlabeled; }
            set { _filterUnlabeled = value; }
        }

        /// <summary>
        /// Checks whether this filter contains a specific group name
        /// </summary>
        /// <param name="groupName">Name of the group to check</param>
        /// <returns>true if the group name is contained within this filter, otherwise false</returns>
        public bool ContainsGroup(string groupName)
        {
            // If FilterGroups is disabled, then every group is accepted
            if (!_filterGroups) { return true; }

            // If FilterGroups is enabled, we have to check whether this group is ment to be accepted
            if(_conflictGoups.Contains(groupName)){
                return true;
            }
            // With FilterGroups enabled and an empty ConflictGroups list, every group is rejected.
            return false; 
        }
    }

}
