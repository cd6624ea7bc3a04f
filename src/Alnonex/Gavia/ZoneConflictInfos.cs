/*
 * Groups zone conflict details by trained document index and creates each index's list on its
 * first Add.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    internal class ZoneConflictInfos
    {
        private Dictionary<int, List<ZoneConflictDetail>> _conflictsByDocIndex;

        public ZoneConflictInfos()
        {
            _conflictsByDocIndex = new Dictionary<int, List<ZoneConflictDetail>>();
        }

        public void Add(int trainedDocIndex, ZoneConflictDetail conflictDetail)
        {
            List<ZoneConflictDetail> detailList;
            // Details for the same index are appended in call order.
            if (_conflictsByDocIndex.TryGetValue(trainedDocIndex, out detailList))
            {
                detailList.Add(conflictDetail);
            }
            else
            {
                _conflictsByDocIndex.Add(trainedDocIndex, new List<ZoneConflictDetail>() { conflictDetail });
            }
        }

        public List<ZoneConflictDetail> GetDetails(int trainedDocIndex)
        {
            List<ZoneConflictDetail> detailList;
            if (_conflictsByDocIndex.TryGetValue(trainedDocIndex, out detailList))
            {
                return detailList;
            }
            else
            {
                // Returns null rather than an empty list for an index with no conflicts; the list
                // returned is the stored one, so changes to it change this collection.
                return null;
            }
        }
    }
}
