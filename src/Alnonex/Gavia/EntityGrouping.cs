/*
 * Builds composite entities for a grouped entity type. It collects candidate entities of the
 * mapped source types and arranges them into groups that hold at most one candidate per subfield.
 * PerformEntityGrouping runs the steps in order: FillSingleSourceItem gathers candidates with
 * their page, text line and boxes; CleanOveralappingItems drops shorter candidates that share text
 * items with longer ones; a layout mode chosen from the grouping options then cuts the sorted
 * candidates into groups. The modes differ in how they cut: by text line, by a recursive search
 * for the cut that most raises a score that favours complete, non-repeating records, or by row
 * bands and then columns for forms. Each group that meets the minimum field and anchor counts
 * becomes a new entity in the category named after the entity type.
 */
namespace Alnonex.Gavia
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Linq;

    /// <summary>
    /// Capabilities for performing entity grouping
    /// </summary>
    static class EntityGrouping
    {
        /// <summary>
        /// Perform grouping of entities
        /// </summary>
        /// <param name="entityType">Entity type owning the entities</param>
        /// <param name="document">parent document</param>
        public static void PerformEntityGrouping(
            EntityType entityType,
            Document document)
        {
            //Return if no grouping is to be performed
            if(!entityType.IsGroupedEntity)
            {
                // Entity types that are not marked as grouped get no composite entities, and the
                // document is left unchanged.
                return;
            }

            //Find document type of the current entity
            EntityCategory entityCategory = document.Categories.FirstOrDefault(ec => ec.CategoryName == entityType.Name);
            // New entities are stored in the category whose name equals the entity type name;
            // without that category there is nowhere to put them, so nothing is computed.
            if (entityCategory == null)
            {
                return;
            }
            // The owning document type resolves which entity types and role filters feed each
            // input source in FillSingleSourceItem.
            DocumentType documentType = entityType.OwnerDocumentType;
            
            //Grouping algorithm
            List<EntityGroupItem> groupItems = new List<EntityGroupItem>();

            //Get all the subfields
            for (int index = 0; index < entityType.EntityGroupInputSources.Count; ++index)
            {
                EntityGroupInputSource sourceItem = entityType.EntityGroupInputSources[index];
                // The loop index becomes the item's SubfieldIndex; the entropy scoring uses it as
                // an array index sized by the number of input sources, so it must stay below that
                // count.
                FillSingleSourceItem(documentType, sourceItem, index, document, groupItems);
            }

            //Clean overlapping items
            groupItems = CleanOveralappingItems(groupItems);
            
            //Perform actual grouping
            List<EntityGroup> candidateGroups = PerformEntityGrouping(entityType, groupItems);
            // Groups arrive in the order the chosen layout mode produced them, and valid ones are
            // added to the category in that order.
            foreach (EntityGroup candidateGroup in candidateGroups)
            {
                // ValidateEntityGroup only ever sets the flag to true, so a group starts invalid
                // and stays invalid unless it meets both minimums.
                ValidateEntityGroup(candidateGroup, entityType);
                if (candidateGroup.IsValidGroup)
                {
                    // Only groups that passed validation reach entity creation.
                    Entity newEntity = CreateEntityFromGroup(entityType, candidateGroup);
                    entityCategory.AddEntity(newEntity);
                }
            }
        }

        /// <summary>
        /// Builds one entity from a group: the entity type creates the subfields, then each
        /// subfield takes its text and locations from the grouped item with the same subfield name.
        /// Subfields with no matching item keep whatever InitializeEntitySubfields gave them and do
        /// not count toward confidence.
        /// </summary>
        private static Entity CreateEntityFromGroup(
            EntityType entityType,
            EntityGroup groupedItem)
        {
            Entity newEntity = new Entity();
            StringBuilder stringBuilder = new StringBuilder();
            // Must run before the loop, which iterates newEntity.SubFields.
            entityType.InitializeEntitySubfields(newEntity);

            // Confidence is the plain mean of the source entities' own Confidence over matched
            // subfields, not the role confidence stored on the group item; matches with 0.8 and
            // 0.6 give 0.7.
            double totalConfidence = 0;
            double totalConfidenceItems = 0;
            foreach (EntitySubField newItemSubfield in newEntity.SubFields)
            {
                //Find source for the subfield
                //
                string subfieldName = newItemSubfield.Name;
                // At most one item can match, because CreateEntityGroupItem keeps a single item
                // per subfield name.
                EntityGroupItem testItem = groupedItem.GroupedItems.FirstOrDefault(item => item.Subfield == subfieldName);
                if (testItem != null)
                {
                    Entity sourceEntity = testItem.SourceEntity;

                    //Copy subfield content
                    //
                    newItemSubfield.Text = sourceEntity.Text;
                    totalConfidence += sourceEntity.Confidence;
                    totalConfidenceItems++;

                    // Empty subfield texts are skipped, so the joined text gets no doubled or
                    // leading spaces; non-empty texts are joined with single spaces.
                    if (!string.IsNullOrEmpty(newItemSubfield.Text))
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append(" ");
                        }
                        stringBuilder.Append(newItemSubfield.Text);
                    }

                    //Copy subfield location
                    //
                    foreach (var loc in sourceEntity.Locations)
                    {
                        // Clone is called once for the subfield and once for the entity; the
                        // source entity's own location objects are not added to either.
                        newItemSubfield.AddLocation(loc.Clone());
                        newEntity.AddLocation(loc.Clone());
                    }
                }
            }
            // The text follows the order of newEntity.SubFields, not the order of the items on the
            // page.
            newEntity.Text = stringBuilder.ToString();

            // Guards the division: if no subfield matched, the confidence keeps its initial value.
            if (totalConfidenceItems > 0)
            {
                newEntity.Confidence = totalConfidence / totalConfidenceItems;
            }

            return newEntity;
        }

        /// <summary>
        /// Perform grouping of entities
        /// </summary>
        /// <param name="entityType">Entity type for which grouping is performed</param>
        /// <param name="groupItems">Items to be grouped</param>
        /// <returns>Result grouped items</returns>
        private static List<EntityGroup> PerformEntityGrouping(EntityType entityType, List<EntityGroupItem> groupItems)
        {
            // Picks the layout strategy from the grouping options; every branch returns candidate
            // groups that the caller then validates.
            switch (entityType.GroupingOptions.LayoutRestrictions)
            {
                case GroupLayoutRestrictions.Automatic:
                    return PerformEntityGroupingAutomaticMode(entityType, groupItems);

                case GroupLayoutRestrictions.FormsMode:
                    return PerformEntityGroupingFormsMode(entityType, groupItems);

                case GroupLayoutRestrictions.SameTextline:
                    return PerformEntityGroupingByTextline(entityType, groupItems);

                case GroupLayoutRestrictions.ParagraphMode:
                    return PerformEntityGroupingByParagraph(entityType, groupItems);

                case GroupLayoutRestrictions.NoRestriction:
                    return PerformEntityGroupingUnrestricted(entityType, groupItems);
            }
            // Any value not handled above falls back to automatic mode.
            return PerformEntityGroupingAutomaticMode(entityType, groupItems);
        }

        /// <summary>
        /// Perform grouping of entities without checking for layout restrictions
        /// </summary>
        /// <param name="entityType">Entity type for which grouping is performed</param>
        /// <param name="groupItems">Items to be grouped</param>
        /// <returns>Result grouped items</returns>
        private static List<EntityGroup> PerformEntityGroupingUnrestricted(EntityType entityType, List<EntityGroupItem> groupItems)
        {
            List<EntityGroup> allEntityGroups = new List<EntityGroup>();

            //Sort candidate items
            //
            if (groupItems.Count == 0)
            {
                return allEntityGroups;
            }
            // Sorts by page, then top to bottom when the initial boxes do not overlap vertically,
            // otherwise by initial left edge, so vertically overlapping items are ordered as if on
            // one line. The split search works on contiguous index ranges, so this order decides
            // which items can share a group.
            groupItems.Sort((l, r) =>
            {
                int result = l.PageIndex.CompareTo(r.PageIndex);
                if (result != 0)
                {
                    return result;
                }
                if (l.InitialBottom < r.InitialTop)
                {
                    return -1;
                }
                if (r.InitialBottom < l.InitialTop)
                {
                    return 1;
                }
                return l.InitialLeft.CompareTo(r.InitialLeft);
            });

            //Perform grouping by paragraph, treating it as a single-page document
            //
            List<EntityGroup> currGroups = GroupSinglePageByParagraph(groupItems, entityType);
            // Pages are not separated in this mode, so one group may combine items from different
            // pages.
            if (currGroups != null && currGroups.Count > 0)
            {
                allEntityGroups.AddRange(currGroups);
            }

            return allEntityGroups;
        }

        /// <summary>
        /// Perform grouping of entities by parahraph
        /// </summary>
        /// <param name="entityType">Entity type for which grouping is performed</param>
        /// <param name="groupItems">Items to be grouped</param>
        /// <returns>Result grouped items</returns>
        private static List<EntityGroup> PerformEntityGroupingByParagraph(EntityType entityType, List<EntityGroupItem> groupItems)
        {
            List<EntityGroup> allEntityGroups = new List<EntityGroup>();

            //Sort candidate items
            //
            if (groupItems.Count == 0)
            {
                return allEntityGroups;
            }
            // Same ordering as unrestricted mode; sorting by page first also makes each page's
            // items contiguous, which the run detection below relies on.
            groupItems.Sort((l, r) =>
            {
                int result = l.PageIndex.CompareTo(r.PageIndex);
                if (result != 0)
                {
                    return result;
                }
                if (l.InitialBottom < r.InitialTop)
                {
                    return -1;
                }
                if (r.InitialBottom < l.InitialTop)
                {
                    return 1;
                }
                return l.InitialLeft.CompareTo(r.InitialLeft);
            });

            //Identify and process each page independently
            //
            int pageItemsStart = 0;
            // Walks the sorted list and flushes a run whenever the page index changes; pages
            // [0,0,1,1,1] give runs [0,2) and [2,5), and the last run is handled after the loop.
            int currPage = groupItems[0].PageIndex;
            
            for (int currItemIndex = 1; currItemIndex < groupItems.Count; ++currItemIndex)
            {
                EntityGroupItem currItem = groupItems[currItemIndex];
                if (currItem.PageIndex != currPage)
                {
                    //Extract items from the same page
                    //
                    List<EntityGroupItem> currPageEntityItems = new List<EntityGroupItem>(currItemIndex - pageItemsStart);
                    // Each page gets its own list, so GroupSinglePageByParagraph sees only that
                    // page's items.
                    for (int index = pageItemsStart; index < currItemIndex; ++index)
                    {
                        currPageEntityItems.Add(groupItems[index]);
                    }

                    //Process items
                    //
                    List<EntityGroup> currGroups = GroupSinglePageByParagraph(currPageEntityItems, entityType);
                    if (currGroups != null && currGroups.Count > 0)
                    {
                        allEntityGroups.AddRange(currGroups);
                    }

                    pageItemsStart = currItemIndex;
                    currPage = currItem.PageIndex;
                }
            }

            // Handle the last page in the document
            //
            List<EntityGroupItem> lastPageEntityItems = new List<EntityGroupItem>(groupItems.Count - pageItemsStart);
            // Runs are only flushed when the next page starts, so the final page, or the only
            // page, is processed here; the empty check at the top means this run is never empty.
            for (int index = pageItemsStart; index < groupItems.Count; ++index)
            {
                lastPageEntityItems.Add(groupItems[index]);
            }
            List<EntityGroup> lastGroups = GroupSinglePageByParagraph(lastPageEntityItems, entityType);
            if (lastGroups != null && lastGroups.Count > 0)
            {
                allEntityGroups.AddRange(lastGroups);
            }

            return allEntityGroups;
        }

        /// <summary>
        /// Group items contained on a single page by paragraph
        /// </summary>
        /// <param name="pageItems">All entity group items found on the page</param>
        /// <param name="entityType">Entity type owning the started items</param>
        /// <returns>List of entity groups</returns>
        private static List<EntityGroup> GroupSinglePageByParagraph(
            List<EntityGroupItem> pageItems,
            EntityType entityType)
        {
            List<EntityGroup> result = new List<EntityGroup>();

            // The number of input sources bounds every SubfieldIndex and sizes the counters in the
            // entropy scoring.
            int maxSubfields = entityType.EntityGroupInputSources.Count;

            // Try grouping all entity group items according to paragraph identification
            if (!NeedGroupSplitting(pageItems))
            {
                // With no repeated subfield name, all items go into one group.
                EntityGroup newItem = CreateEntityGroupItem(pageItems, 0, pageItems.Count);
                result.Add(newItem);
                return result;
            }

            //Split groups by optimal line
            var splitGroup1Items = new List<EntityGroupItem>();
            var splitGroup2Items = new List<EntityGroupItem>();
            var splitGroupNewItems = new List<EntityGroupItem>();
            // Paragraph mode forbids no split points.
            var disallowedSplitPoints = new HashSet<int>();
            // Fills three lists: items before the chosen middle range, items after it, and the
            // middle range itself. When no cut helps, the first list receives every item.
            SplitEntityGroupItems(pageItems, splitGroup1Items, splitGroup2Items, splitGroupNewItems, maxSubfields, disallowedSplitPoints);

            // The first list holds every item only when no cut was found, because a found cut
            // starts at least three items before the end; then one group is made, and
            // CreateEntityGroupItem keeps only the first item of each repeated subfield.
            if (splitGroup1Items.Count == pageItems.Count)
            {
                EntityGroup unsplittedItem = CreateEntityGroupItem(splitGroup1Items, 0, splitGroup1Items.Count);
                result.Add(unsplittedItem);
            }
            else
            {
                // The middle range becomes a group at once and the outer parts are searched again.
                // Each recursive call gets strictly fewer items because the middle range is never
                // empty, so the recursion ends. The result lists the middle group first, then the
                // left results, then the right results.
                EntityGroup newItem = CreateEntityGroupItem(splitGroupNewItems, 0, splitGroupNewItems.Count);
                result.Add(newItem);

                if (splitGroup1Items.Count > 0)
                {
                    List<EntityGroup> splitGroup1Results = GroupSinglePageByParagraph(splitGroup1Items, entityType);
                    result.AddRange(splitGroup1Results);
                }

                if (splitGroup2Items.Count > 0)
                {
                    List<EntityGroup> splitGroup2Results = GroupSinglePageByParagraph(splitGroup2Items, entityType);
                    result.AddRange(splitGroup2Results);
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the middle range [splitIndex1, splitIndex2) whose separation most raises the score
        /// compared with keeping all items together. Only subfield indices matter, so the items are
        /// reduced to an int array. Indices in disallowedSplitPoints may not start or end the
        /// middle range.
        /// </summary>
        private static void SplitEntityGroupItems(
            List<EntityGroupItem> pageItems,
            List<EntityGroupItem> leftSplitGroup,
            List<EntityGroupItem> rightSplitGroup,
            List<EntityGroupItem> newEntityGroup,
            int maxSubfields,
            HashSet<int> disallowedSplitPoints) //Entropy
        {
            int[] subfieldItems = new int[pageItems.Count];
            for (int index = 0; index < pageItems.Count; ++index)
            {
                subfieldItems[index] = pageItems[index].SubfieldIndex;
            }

            // Starting at zero means only a strictly positive gain is accepted; if no cut beats
            // the unsplit range, both indices stay at -1.
            double entropy = 0;

            int splitIndex1 = -1;
            int splitIndex2 = -1;

            // The cache lives for one call and is keyed by the sequence of subfield indices in a
            // window, since CalculateMaxEntropy depends only on those values and maxSubfields.
            Dictionary<string, double> entropyCache = new Dictionary<string, double>();
            double subsetEntropy = CalculateSubsetEntropy(subfieldItems, 0, subfieldItems.Length, maxSubfields);

            // index1 stops three before the end, so at least three items remain from index1
            // onward; with 5 items index1 is 0, 1 or 2.
            for (int index1 = 0; index1 < subfieldItems.Length - 2; ++index1)
            {
                if (disallowedSplitPoints.Contains(index1))
                {
                    continue;
                }

                for (int index2 = index1 + 1; index2 < subfieldItems.Length; ++index2)
                {
                    if (disallowedSplitPoints.Contains(index2))
                    {
                        continue;
                    }

                    // The window score already includes the best nested cuts of the outer parts;
                    // subtracting the unsplit score gives the gain of this cut. Ties keep the
                    // earliest pair because only a strictly larger gain replaces it.
                    double val = CalculateWindowEntropy(subfieldItems, 0, index1, index2, subfieldItems.Length, maxSubfields, 0, entropyCache) - subsetEntropy;
                    if (val > entropy)
                    {
                        entropy = val;
                        splitIndex1 = index1;
                        splitIndex2 = index2;
                    }
                }
            }

            // No positive gain, so the caller receives every item in the left list and empty
            // middle and right lists.
            if (splitIndex1 == -1)
            {
                leftSplitGroup.AddRange(pageItems);
                return;
            }

            for (int index = 0; index < splitIndex1; ++index)
            {
                leftSplitGroup.Add(pageItems[index]);
            }
            for (int index = splitIndex2; index < pageItems.Count; ++index)
            {
                rightSplitGroup.Add(pageItems[index]);
            }
            for (int index = splitIndex1; index < splitIndex2; ++index)
            {
                newEntityGroup.Add(pageItems[index]);
            }
        }

        /// <summary>
        /// Returns the best score for the window [outerSplitIndex1, outerSplitIndex2): the unsplit
        /// score or the best weighted score over a cut into left, middle and right, with the outer
        /// parts scored recursively through CalculateWindowEntropy. The left part of a cut has
        /// fewer than maxGroupSize items and the middle part fewer than twice that, which limits
        /// the search at each level.
        /// </summary>
        private static double CalculateMaxEntropy(
            int[] subfieldItems,
            int outerSplitIndex1,
            int outerSplitIndex2,
            int maxGroupSize,
            int indentLevel,
            Dictionary<string, double> entropyCache)
        {
            double entropy = double.MinValue;

            //Search in cache
            //
            string windowString = GetWindowString(subfieldItems, outerSplitIndex1, outerSplitIndex2);
            // Results are memoised by window content, so the mutual recursion with
            // CalculateWindowEntropy does not score the same window twice.
            if (entropyCache.ContainsKey(windowString))
            {
                return entropyCache[windowString];
            }

            entropy = CalculateSubsetEntropy(subfieldItems, outerSplitIndex1, outerSplitIndex2, maxGroupSize);

            // subset1Index stops three before the window end and no more than maxGroupSize - 1
            // items after its start; window [0,10) with maxGroupSize 3 gives subset1Index 0, 1 or
            // 2.
            int largestSubset1Index = Math.Min(outerSplitIndex2 - 2, outerSplitIndex1 + maxGroupSize);
            for (int subset1Index = outerSplitIndex1; subset1Index < largestSubset1Index; ++subset1Index)
            {
                // The middle part ends inside the window and spans fewer than 2 * maxGroupSize
                // items; with subset1Index 2, maxGroupSize 3 and window [0,10), subset2Index runs
                // from 3 to 7.
                int largestSubset2Index = Math.Min(outerSplitIndex2, subset1Index + 2 * maxGroupSize);
                for (int subset2Index = subset1Index + 1; subset2Index < largestSubset2Index; ++subset2Index)
                {
                    double val = CalculateWindowEntropy(subfieldItems, outerSplitIndex1, subset1Index, subset2Index, outerSplitIndex2, maxGroupSize, indentLevel + 1, entropyCache);
                    if (val > entropy)
                    {
                        entropy = val;
                    }
                }
            }

            // Stored only after the full search, so a cached value is always the final maximum for
            // that window content.
            entropyCache[windowString] = entropy;

            return entropy;
        }

        /// <summary>
        /// Builds the cache key by writing each subfield index followed by a comma; 1,12 gives
        /// "1,12," and 11,2 gives "11,2,", so different sequences get different keys.
        /// </summary>
        private static string GetWindowString(int[] subfieldItems, int startIndex, int endIndex)
        {
            StringBuilder stringBuilder = new StringBuilder(2 * (endIndex - startIndex));
            for (int index = startIndex; index < endIndex; ++index)
            {
                stringBuilder.Append(subfieldItems[index]);
                stringBuilder.Append(',');
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Scores a cut of [startIndex, endIndex) into left [startIndex, splitIndex1), middle
        /// [splitIndex1, splitIndex2) and right [splitIndex2, endIndex) as the length-weighted
        /// average of the three part scores.
        /// </summary>
        private static double CalculateWindowEntropy(
            int[] subfieldItems,
            int startIndex,
            int splitIndex1,
            int splitIndex2,
            int endIndex,
            int maxGroupSize,
            int indentLevel,
            Dictionary<string, double> entropyCache)
        {
            double leftEntropy = 0;
            double rightEntropy = 0;

            // An empty left part contributes nothing, and its weight is zero anyway. Parts longer
            // than two items may be cut further, so they use the recursive best score, while parts
            // of one or two items use the plain score.
            if (splitIndex1 > startIndex)
            {
                if (splitIndex1 - startIndex > 2)
                {
                    leftEntropy = CalculateMaxEntropy(subfieldItems, startIndex, splitIndex1, maxGroupSize, indentLevel + 1, entropyCache);
                }
                else
                {
                    leftEntropy = CalculateSubsetEntropy(subfieldItems, startIndex, splitIndex1, maxGroupSize);
                }
            }

            // The middle part is the candidate group and is never cut further.
            double middleEntropy = CalculateSubsetEntropy(subfieldItems, splitIndex1, splitIndex2, maxGroupSize);

            if (splitIndex2 < endIndex)
            {
                if (endIndex - splitIndex2 > 2)
                {
                    rightEntropy = CalculateMaxEntropy(subfieldItems, splitIndex2, endIndex, maxGroupSize, indentLevel + 1, entropyCache);
                }
                else
                {
                    rightEntropy = CalculateSubsetEntropy(subfieldItems, splitIndex2, endIndex, maxGroupSize);
                }
            }

            // Weights are part lengths over the window length; start 0, cuts at 2 and 5, and end 8
            // give weights 2/8, 3/8 and 3/8.
            double length = (double)(endIndex - startIndex);

            return ((splitIndex1 - startIndex) / length) * leftEntropy
                   + ((splitIndex2 - splitIndex1) / length) * middleEntropy
                   + ((endIndex - splitIndex2) / length) * rightEntropy;
        }
        /// <summary>
        /// Scores how well a range of subfield indices forms complete records. itemCounter counts
        /// each subfield, and possibilities[k] counts how many subfields occur at least k+1 times.
        /// The score is the product of possibilities[k] / maxGroupSize, divided by every nonzero
        /// count, so a range with each subfield exactly once scores 1 and gaps or repeats lower it.
        /// Every value must lie in [0, maxGroupSize), or the counter lookup throws.
        /// </summary>
        private static double CalculateSubsetEntropy(int[] items, int startIndex, int endIndex, int maxGroupSize)
        {
            int[] itemCounter = new int[maxGroupSize];
            List<int> possibilities = new List<int>();
            for (int index = startIndex; index < endIndex; ++index)
            {
                int itemValue = items[index];
                // useCount is how often this subfield was seen before, so this item is its
                // (useCount+1)-th occurrence and raises possibilities at that level.
                int useCount = itemCounter[itemValue];
                ++itemCounter[itemValue];
                while (possibilities.Count <= useCount)
                {
                    possibilities.Add(0);
                }
                ++possibilities[useCount];
            }

            // With maxGroupSize 3, indices 0,1,2 give counts 1,1,1 and possibilities [3], scoring
            // 3/3 = 1; indices 0,0,1 give counts 2,1,0 and possibilities [2,1], scoring
            // (2/3)(1/3)/2 = 1/9. An empty range scores 1.
            double entropyResult = 1;
            for (int index = 0; index < possibilities.Count; ++index)
            {
                entropyResult *= (double)possibilities[index] / (double)maxGroupSize;
            }

            for (int index = 0; index < itemCounter.Length; ++index)
            {
                if (itemCounter[index] > 0)
                {
                    entropyResult /= (double)itemCounter[index];
                }
            }

            return entropyResult;
        }

        /// <summary>
        /// Returns true as soon as a subfield name occurs twice; an empty list or a list of unique
        /// names needs no split.
        /// </summary>
        private static bool NeedGroupSplitting(List<EntityGroupItem> pageItems)
        {
            HashSet<string> subfieldSet = new HashSet<string>();
            foreach (EntityGroupItem item in pageItems)
            {
                if (subfieldSet.Contains(item.Subfield))
                {
                    return true;
                }
                subfieldSet.Add(item.Subfield);
            }
            return false;
        }

        /// <summary>
        /// Chooses forms mode if any item looks form-like, otherwise paragraph mode; an empty list
        /// goes to paragraph mode, which returns no groups.
        /// </summary>
        private static List<EntityGroup> PerformEntityGroupingAutomaticMode(EntityType entityType, List<EntityGroupItem> groupItems)
        {
            //Check if the content is form-based
            bool treatAsForm = false;
            foreach (EntityGroupItem item in groupItems)
            {
                // Only the first location and its first text item are inspected; items without a
                // location do not affect the choice.
                EntityLocation entityBounds = item.SourceEntity.Locations.FirstOrDefault();
                if (entityBounds != null)
                {
                    // A location without text items counts as form content and ends the scan.
                    if (entityBounds.TextItems.Count == 0)
                    {
                        treatAsForm = true;
                        break;
                    }
                    Paragraph paragraph = entityBounds.TextItems.First().OwnerSentence.OwnerParagraph;
                    Page page = paragraph.OwnerPage;
                    // Form blocks, and paragraphs narrower than a quarter of the page width, count
                    // as form content; on a page 2000 wide, a paragraph 400 wide qualifies because
                    // 400 < 500.
                    if (paragraph.ParagraphType == ParagraphType.FormBlock || paragraph.Width < (page.PageWidth / 4))
                    {
                        treatAsForm = true;
                    }
                }
            }

            //Call appropriate grouping routine
            if (treatAsForm)
            {
                return PerformEntityGroupingFormsMode(entityType, groupItems);
            }
            return PerformEntityGroupingByParagraph(entityType, groupItems);
        }

        /// <summary>
        /// Same page-wise structure as paragraph mode, but each page is grouped by
        /// AutoGroupSinglePage.
        /// </summary>
        private static List<EntityGroup> PerformEntityGroupingFormsMode(EntityType entityType, List<EntityGroupItem> groupItems)
        {
            List<EntityGroup> allEntityGroups = new List<EntityGroup>();

            //Sort candidate items
            //
            if (groupItems.Count == 0)
            {
                return allEntityGroups;
            }
            // Ties between vertically overlapping items are broken by BoundingLeft, the left edge
            // of the union of the item's words, not by the first text item's left edge.
            groupItems.Sort((l, r) =>
            {
                int result = l.PageIndex.CompareTo(r.PageIndex);
                if (result != 0)
                {
                    return result;
                }
                if (l.InitialBottom < r.InitialTop)
                {
                    return -1;
                }
                if (r.InitialBottom < l.InitialTop)
                {
                    return 1;
                }
                return l.BoundingLeft.CompareTo(r.BoundingLeft);
            });
            
            //Identify and process each page independently
            //
            int pageItemsStart = 0;
            int currPage = groupItems[0].PageIndex;
            for (int currItemIndex = 1; currItemIndex < groupItems.Count; ++currItemIndex)
            {
                EntityGroupItem currItem = groupItems[currItemIndex];
                if (currItem.PageIndex != currPage)
                {
                    //Extract items from the same page
                    //
                    List<EntityGroupItem> currPageEntityItems = new List<EntityGroupItem>(currItemIndex - pageItemsStart);
                    // This list goes to AutoGroupSinglePage, which removes items from it until it
                    // is empty; groupItems itself is not shortened.
                    for (int index = pageItemsStart; index < currItemIndex; ++index)
                    {
                        currPageEntityItems.Add(groupItems[index]);
                    }

                    //Process items
                    //
                    List<EntityGroup> currGroups = AutoGroupSinglePage(currPageEntityItems, entityType);
                    if (currGroups != null && currGroups.Count > 0)
                    {
                        allEntityGroups.AddRange(currGroups);
                    }
                    
                    pageItemsStart = currItemIndex;
                    currPage = currItem.PageIndex;
                }
            }

            //Handle the last page in the document
            //
            List<EntityGroupItem> lastPageEntityItems = new List<EntityGroupItem>(groupItems.Count - pageItemsStart);
            // Final run; it is non-empty because of the early return above, which
            // AutoGroupSinglePage needs since it reads the first split candidate without checking.
            for (int index = pageItemsStart; index < groupItems.Count; ++index)
            {
                lastPageEntityItems.Add(groupItems[index]);
            }
            List<EntityGroup> lastGroups = AutoGroupSinglePage(lastPageEntityItems, entityType);
            if (lastGroups != null && lastGroups.Count > 0)
            {
                allEntityGroups.AddRange(lastGroups);
            }

            return allEntityGroups;
        }

        /// <summary>
        /// Group items contained on a single page
        /// </summary>
        /// <param name="pageItems">All entity group items found on the page</param>
        /// <param name="entityType">Entity type owning the started items</param>
        /// <returns>List of entity groups</returns>
        private static List<EntityGroup> AutoGroupSinglePage(List<EntityGroupItem> pageItems, EntityType entityType)
        {
            List<EntityGroup> result = new List<EntityGroup>();
            int maxSubfields = entityType.EntityGroupInputSources.Count;
            // Repeatedly takes the best row band from the front of pageItems and removes it, until
            // the list is empty. The list must be non-empty on entry and is modified in place.
            // Each pass removes at least one item, so the loop ends.
            do
            {
                //Find the horizontal splitting index
                //
                GroupSplitResult splitResult = FindVerticalSplitIndex(pageItems);
                // SplitEndIndex is also the number of items removed from the front of the list
                // below.
                int splitCount = splitResult.SplitEndIndex;

                //Process new rows of data
                //
                if (splitResult.SplitStartIndex > 0)
                {
                    List<EntityGroupItem> newRowItems = new List<EntityGroupItem>(splitResult.SplitStartIndex);
                    for (int index = 0; index < splitResult.SplitStartIndex; ++index)
                    {
                        newRowItems.Add(pageItems[index]);
                    }
                    EntityGroup newItem = CreateEntityGroupItem(newRowItems, 0, newRowItems.Count);
                    result.Add(newItem);
                }

                List<EntityGroupItem> extractedItems = new List<EntityGroupItem>(splitCount);
                for (int index = splitResult.SplitStartIndex; index < splitCount; ++index)
                {
                    extractedItems.Add(pageItems[index]);
                }
                pageItems.RemoveRange(0, splitCount);

                //Perform horizontal splitting if required
                //
                if (splitResult.DuplicateFieldCount > 0)
                {
                    // A band with a repeated subfield holds several records side by side, so it is
                    // cut into columns; otherwise the band becomes one group.
                    PerformHorizontalSplitting(extractedItems, result, maxSubfields);
                }
                else
                {
                    EntityGroup newItem = CreateEntityGroupItem(extractedItems, 0, extractedItems.Count);
                    result.Add(newItem);
                }

            } while (pageItems.Count > 0);

            return result;
        }

        /// <summary>
        /// Cuts one row band into groups from left to right. Each pass finds a middle range in the
        /// remaining items, makes the items before it one group and the range itself another, then
        /// drops both from the front and continues with the rest.
        /// </summary>
        private static void PerformHorizontalSplitting(
            List<EntityGroupItem> groupItems,
            List<EntityGroup> entityGroups,
            int maxSubfields)
        {
            // Sorting by left edge makes index ranges match horizontal spans, which the forbidden
            // split points in FindHorizontalSplitIndex depend on.
            groupItems.Sort((l, r) => l.BoundingLeft.CompareTo(r.BoundingLeft));

            do
            {
                GroupSplitResult splitResult = FindHorizontalSplitIndex(groupItems, maxSubfields);
                int splitCount = splitResult.SplitEndIndex;

                //Process new rows of data
                if (splitResult.SplitStartIndex > 0)
                {
                    // Items left of the middle range become a group of their own without further
                    // cutting.
                    List<EntityGroupItem> newRowItems = new List<EntityGroupItem>(splitResult.SplitStartIndex);
                    for (int index = 0; index < splitResult.SplitStartIndex; ++index)
                    {
                        newRowItems.Add(groupItems[index]);
                    }
                    EntityGroup newItem = CreateEntityGroupItem(newRowItems, 0, newRowItems.Count);
                    entityGroups.Add(newItem);
                }
                
                List<EntityGroupItem> extractedItems = new List<EntityGroupItem>(splitCount);
                for (int index = splitResult.SplitStartIndex; index < splitResult.SplitEndIndex; ++index)
                {
                    extractedItems.Add(groupItems[index]);
                }
                // Removing SplitEndIndex items drops both groups just made; the items after the
                // middle range are searched again in the next pass.
                groupItems.RemoveRange(0, splitCount);

                EntityGroup newEntityItem = CreateEntityGroupItem(extractedItems, 0, extractedItems.Count);
                entityGroups.Add(newEntityItem);

            } while (groupItems.Count > 0);
        }

        /// <summary>
        /// Runs the same split search as paragraph mode on items sorted by left edge, but forbids
        /// cuts that would separate horizontally overlapping items, and returns the middle range as
        /// [SplitStartIndex, SplitEndIndex).
        /// </summary>
        private static GroupSplitResult FindHorizontalSplitIndex(
            List<EntityGroupItem> groupItems,
            int maxSubfields)
        {
            var splitGroup1Items = new List<EntityGroupItem>();
            var splitGroup2Items = new List<EntityGroupItem>();
            var splitGroupNewItems = new List<EntityGroupItem>();

            HashSet<int> disallowedSplitPoints = new HashSet<int>();
            // leftMostRight is the largest right edge seen so far; if it passes the next item's
            // left edge, the next index may not start or end a range. For boxes 0-100, 50-150 and
            // 200-300, index 1 is forbidden since 100 > 50, while index 2 stays allowed since 150
            // < 200.
            int leftMostRight = 0;
            for (int index = 0; index < groupItems.Count; ++index)
            {
                leftMostRight = Math.Max(leftMostRight, groupItems[index].BoundingRight);
                if (index < groupItems.Count - 1 && leftMostRight > groupItems[index + 1].BoundingLeft)
                {
                    disallowedSplitPoints.Add(index + 1);
                }
            }
            SplitEntityGroupItems(groupItems, splitGroup1Items, splitGroup2Items, splitGroupNewItems, maxSubfields, disallowedSplitPoints);

            GroupSplitResult result = new GroupSplitResult();
            // With no cut, the left list holds every item and the middle list is empty, so both
            // indices equal the item count.
            result.SplitStartIndex = splitGroup1Items.Count;
            result.SplitEndIndex = result.SplitStartIndex + splitGroupNewItems.Count;

            return result;
        }

        /// <summary>
        /// Chooses how many leading items form the next row band. Candidates end only where the
        /// next item does not vertically overlap the current one, or at the last item, and each
        /// scores twice the distinct subfield count minus the repeats seen so far. For rows A,B
        /// then A,B, the two-item prefix scores 4 and the four-item prefix 2, so two items are
        /// taken; for a lone A row followed by a B row, the scores are 2 and 4, so both rows are
        /// taken.
        /// </summary>
        private static GroupSplitResult FindVerticalSplitIndex(List<EntityGroupItem> pageItems)
        {
            List<GroupSplitResult> splitResults = new List<GroupSplitResult>(pageItems.Count);
            HashSet<string> subfields = new HashSet<string>();
            int splitDuplicateCount = 0;

            for (int index = 0; index < pageItems.Count; ++index)
            {
                GroupSplitResult groupSplitResult = new GroupSplitResult();
                string subfield = pageItems[index].Subfield;
                if (subfields.Contains(subfield))
                {
                    ++splitDuplicateCount;
                }
                subfields.Add(subfield);

                groupSplitResult.DuplicateFieldCount = splitDuplicateCount;
                groupSplitResult.MaxFieldCount = subfields.Count;
                groupSplitResult.SplitStartIndex = 0;
                groupSplitResult.SplitEndIndex = index + 1;
                groupSplitResult.SplitScore = 2 * groupSplitResult.MaxFieldCount - groupSplitResult.DuplicateFieldCount;
                // Only neighbours in sort order are compared, so a band boundary is wherever
                // consecutive items stop overlapping vertically.
                if (index == pageItems.Count - 1 || !HaveVerticalOverlap(pageItems[index + 1], pageItems[index]))
                {
                    splitResults.Add(groupSplitResult);
                }
            }

            // The last index is always a candidate, so this element exists whenever pageItems is
            // non-empty; among equal scores the shortest prefix wins, because only a strictly
            // higher score replaces it.
            GroupSplitResult optimalResult = splitResults[0];
            int optimalScore = optimalResult.SplitScore;
            for (int index = 1; index < splitResults.Count; ++index)
            {
                GroupSplitResult splitResult = splitResults[index];
                if (splitResult.SplitScore > optimalScore)
                {
                    optimalResult = splitResult;
                    optimalScore = splitResult.SplitScore;
                }
            }

            return optimalResult;
        }

        /// <summary>
        /// Uses bounding boxes; because the comparisons are strict, boxes that only touch at an
        /// edge count as overlapping.
        /// </summary>
        private static bool HaveVerticalOverlap(EntityGroupItem item1, EntityGroupItem item2)
        {
            if (item1.BoundingTop > item2.BoundingBottom ||
                item2.BoundingTop > item1.BoundingBottom)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same edge rule as HaveVerticalOverlap, on the horizontal axis.
        /// </summary>
        private static bool HaveHorizontalOverlap(EntityGroupItem item1, EntityGroupItem item2)
        {
            if (item1.BoundingLeft > item2.BoundingRight ||
                item2.BoundingLeft > item1.BoundingRight)
            {
                return false;
            }

            return true;
        }

        private static List<EntityGroup> PerformEntityGroupingByTextline(EntityType entityType, List<EntityGroupItem> groupItems)
        {
            //Check if no grouping can be performed
            //
            List<EntityGroup> allEntityGroups = new List<EntityGroup>();
            if (groupItems.Count == 0)
            {
                return allEntityGroups;
            }

            //Sort candidate items
            //
            groupItems.Sort((l, r) =>
            {
                int result = l.PageIndex.CompareTo(r.PageIndex);
                if (result != 0)
                {
                    return result;
                }
                result = l.TextlineIndex.CompareTo(r.TextlineIndex);
                if (result != 0)
                {
                    return result;
                }
                return l.InitialLeft.CompareTo(r.InitialLeft);
            });
            
            //Extract entity groups by textlines
            //
            int currItemsStart = 0;
            int currPage = groupItems[0].PageIndex;
            int currTextline = groupItems[0].TextlineIndex;
            // Each run of equal page and text line becomes one group; lines [3,3,4] on one page
            // give groups [0,2) and [2,3).
            for (int currItemIndex = 1; currItemIndex < groupItems.Count; ++currItemIndex)
            {
                EntityGroupItem currItem = groupItems[currItemIndex];
                if (currItem.PageIndex != currPage ||
                    currItem.TextlineIndex != currTextline)
                {
                    //Create new entity group
                    EntityGroup newItem = CreateEntityGroupItem(groupItems, currItemsStart, currItemIndex - currItemsStart);
                    allEntityGroups.Add(newItem);

                    currItemsStart = currItemIndex;
                    currPage = currItem.PageIndex;
                    currTextline = currItem.TextlineIndex;
                }
            }
            //Create last new entity group
            EntityGroup lastItem = CreateEntityGroupItem(groupItems, currItemsStart, groupItems.Count - currItemsStart);
            // Final run; it always exists because the list is non-empty here.
            allEntityGroups.Add(lastItem);

            return allEntityGroups;
        }

        /// <summary>
        /// Copies items [startIndex, startIndex + count) into a new group, keeping only the first
        /// item for each subfield name, so the caller's sort order decides which duplicate is kept.
        /// </summary>
        private static EntityGroup CreateEntityGroupItem(List<EntityGroupItem> groupItems, int startIndex, int count)
        {
            HashSet<string> addedSubfields = new HashSet<string>();
            EntityGroup newGroupedItem = new EntityGroup();
            newGroupedItem.GroupedItems = new List<EntityGroupItem>(count);
            for (int index = startIndex; index < startIndex + count; ++index)
            {
                if (addedSubfields.Contains(groupItems[index].Subfield))
                {
                    continue;
                }
                addedSubfields.Add(groupItems[index].Subfield);
                newGroupedItem.GroupedItems.Add(groupItems[index]);
            }
            return newGroupedItem;
        }

        /// <summary>
        /// Marks the group valid when it has at least the minimum number of items and of anchor
        /// items; with minimums 2 and 1, three non-anchor items fail. The flag is never reset to
        /// false.
        /// </summary>
        private static void ValidateEntityGroup(EntityGroup groupedItem, EntityType entityType)
        {
            int requiredFieldsPerGroup = entityType.GroupingOptions.MinimumFieldsPerGroup;
            int requiredAnchorFieldsPerGroup = entityType.GroupingOptions.MinimumAnchorFieldsPerGroup;
            int actualFieldsPerGroup = groupedItem.GroupedItems.Count;
            int actualAnchorFieldsPerGroup = 0;

            for (int index = 0; index < groupedItem.GroupedItems.Count; ++index)
            {
                if (groupedItem.GroupedItems[index].IsAnchorField)
                {
                    actualAnchorFieldsPerGroup++;
                }
            }

            if (actualFieldsPerGroup >= requiredFieldsPerGroup &&
                actualAnchorFieldsPerGroup >= requiredAnchorFieldsPerGroup)
            {
                groupedItem.IsValidGroup = true;
            }
        }

        /// <summary>
        /// A candidate for one subfield, taken from one source entity. The Initial box is that of
        /// the first text item, or of the whole first location; the Bounding box is its union with
        /// every word in that location. All coordinates stay 0 when the entity has no location.
        /// </summary>
        private class EntityGroupItem
        {
            public Entity SourceEntity { get; set; }
            public string Subfield { get; set; }
            /// <summary>
            /// Index of the input source that produced this item; the entropy scoring uses it
            /// directly as an array index.
            /// </summary>
            public int SubfieldIndex { get; set; }
            public int PageIndex { get; set; }
            public int TextlineIndex { get; set; }
            public bool HasRoleMatch { get; set; }
            /// <summary>
            /// Role confidence from HasValidRole, separate from the source entity's own Confidence.
            /// </summary>
            public double Confidence { get; set; }
            public bool IsAnchorField { get; set; }
            /// <summary>
            /// Total text length of the words in the first location; CleanOveralappingItems sorts
            /// by it to favour longer items.
            /// </summary>
            public int CoveredTextLength { get; set; }
            public int InitialLeft { get; set; }
            public int InitialTop { get; set; }
            public int InitialRight { get; set; }
            public int InitialBottom { get; set; }
            public int BoundingLeft { get; set; }
            public int BoundingTop { get; set; }
            public int BoundingRight { get; set; }
            public int BoundingBottom { get; set; }
        }

        /// <summary>
        /// A candidate group; IsValidGroup stays false until ValidateEntityGroup accepts it.
        /// </summary>
        private class EntityGroup
        {
            public List<EntityGroupItem> GroupedItems { get; set; }
            public bool IsValidGroup { get; set; }
        }

        /// <summary>
        /// Describes a cut of an ordered item list: items before SplitStartIndex form their own
        /// group, and items in [SplitStartIndex, SplitEndIndex) form the next one. MaxFieldCount,
        /// DuplicateFieldCount and SplitScore are set only by FindVerticalSplitIndex.
        /// </summary>
        private class GroupSplitResult
        {
            public int SplitStartIndex;
            public int SplitEndIndex;
            public int MaxFieldCount;
            public int DuplicateFieldCount;
            public int SplitScore;
        }

        /// <summary>
        /// Adds one candidate for each entity that passes the role check, across all entity types
        /// mapped by the source's field result mappings; types with no category of the same name
        /// contribute nothing.
        /// </summary>
        private static void FillSingleSourceItem(
            DocumentType ownerDocumentType,
            EntityGroupInputSource sourceItem,
            int sourceItemIndex,
            Document document,
            List<EntityGroupItem> groupItems)
        {
            foreach (EntityType entityType in ownerDocumentType.GetMappedEntityTypes(sourceItem.FieldResultMappings))
            {
                var resMappingsList = ownerDocumentType.GetRoleFilters(entityType, sourceItem.FieldResultMappings);
                EntityCategory entityCategory = document.Categories.FirstOrDefault(c => c.CategoryName == entityType.Name);

                if (entityCategory != null)
                {
                    foreach (Entity entity in entityCategory.Entities)
                    {
                        double entityConfidence;
                        if (ownerDocumentType.HasValidRole(entity, resMappingsList, out entityConfidence))
                        {
                            EntityGroupItem newItem = new EntityGroupItem();
                            newItem.SourceEntity = entity;
                            newItem.Confidence = entityConfidence;
                            InitializeGroupItem(entity, newItem);
                            newItem.Subfield = sourceItem.Name;
                            newItem.SubfieldIndex = sourceItemIndex;
                            newItem.IsAnchorField = sourceItem.IsAnchorField;
                            // HasRoleMatch records only whether role filters were returned, since
                            // the role check itself has already passed.
                            if (resMappingsList == null)
                            {
                                newItem.HasRoleMatch = false;
                            }
                            else
                            {
                                newItem.HasRoleMatch = true;
                            }
                            groupItems.Add(newItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills page, boxes, covered length and text line from the entity's first location; any
        /// other locations are not read.
        /// </summary>
        private static void InitializeGroupItem(Entity entity, EntityGroupItem newItem)
        {
            EntityLocation firstLocation = entity.Locations.FirstOrDefault();
            if (firstLocation == null)
            {
                // Without a location every field keeps its default, so the item sits on page 0
                // with a zero box.
                return;
            }
            newItem.PageIndex = firstLocation.DisplayPageIndex;
            TextItem firstTextItem = firstLocation.TextItems.FirstOrDefault();
            if (firstTextItem == null)
            {
                //Use the entire location if textitems are not defined
                newItem.InitialLeft = firstLocation.Left;
                newItem.BoundingLeft = firstLocation.Left;
                newItem.InitialTop = firstLocation.Top;
                newItem.BoundingTop = firstLocation.Top;
                // Right and bottom come from the location's origin plus its width and height.
                newItem.InitialRight = firstLocation.Left + firstLocation.Width;
                newItem.BoundingRight = firstLocation.Left + firstLocation.Width;
                newItem.InitialBottom = firstLocation.Top + firstLocation.Height;
                newItem.BoundingBottom = firstLocation.Top + firstLocation.Height;
                return;
            }
            newItem.InitialLeft = firstTextItem.Left;
            newItem.BoundingLeft = firstTextItem.Left;
            newItem.InitialTop = firstTextItem.Top;
            newItem.BoundingTop = firstTextItem.Top;
            newItem.InitialRight = firstTextItem.Right;
            newItem.BoundingRight = firstTextItem.Right;
            newItem.InitialBottom = firstTextItem.Bottom;
            newItem.BoundingBottom = firstTextItem.Bottom;

            //Add to the bounding area any word wrapped by this item
            foreach (TextItem textItem in firstLocation.TextItems)
            {
                // Only Word text items widen the bounding box and add to the covered length; the
                // first text item's own box is already included either way.
                Word actualWord = textItem as Word;
                if (actualWord != null)
                {
                    newItem.BoundingLeft = Math.Min(newItem.BoundingLeft, actualWord.Left);
                    newItem.BoundingTop = Math.Min(newItem.BoundingTop, actualWord.Top);
                    newItem.BoundingRight = Math.Max(newItem.BoundingRight, actualWord.Right);
                    newItem.BoundingBottom = Math.Max(newItem.BoundingBottom, actualWord.Bottom);

                    newItem.CoveredTextLength += actualWord.TotalTextLength;
                }
            }

            // The text line index is set only when the first text item has a snippet with a text
            // line; otherwise it stays 0.
            if (firstTextItem.OwnerTextSnippet != null &&
                firstTextItem.OwnerTextSnippet.OwnerTextLine != null)
            {
                newItem.TextlineIndex = firstTextItem.OwnerTextSnippet.OwnerTextLine.Index;
            }
        }

        /// <summary>
        /// Removes candidates that share a text item with a longer candidate, so the same words do
        /// not feed two subfields. Sorts the list in place by CoveredTextLength, longest first, and
        /// returns the same list.
        /// </summary>
        private static List<EntityGroupItem> CleanOveralappingItems(List<EntityGroupItem> groupItems)
        {
            //Check if there is anything that can be done
            if (groupItems.Count < 2)
            {
                // Fewer than two items cannot overlap, so the list is returned unsorted.
                return groupItems;
            }

            //Sort groups by text length
            groupItems.Sort((l, r) => r.CoveredTextLength.CompareTo(l.CoveredTextLength));

            //Perform item filter
            for (int index1 = groupItems.Count - 1; index1 > 0; --index1)
            {
                // index1 moves from the shortest item toward the longest and is compared only with
                // earlier, longer or equal items. Going backwards means RemoveAt(index1) never
                // shifts an index still to be visited, and item 0 is never removed; lengths 12 and
                // 5 sharing a word leave only the item of length 12.
                EntityGroupItem item1 = groupItems[index1];
                EntityLocation location1 = item1.SourceEntity.Locations.FirstOrDefault();
                // Items whose first location is in zone mode are never removed and are never used
                // to remove others.
                if (location1 == null || location1.IsInZoneMode)
                {
                    continue;
                }
                for (int index2 = 0; index2 < index1; ++index2)
                {
                    EntityGroupItem item2 = groupItems[index2];
                    // The page and bounding-box checks run before the slower text item comparison.
                    if (item2.PageIndex != item1.PageIndex ||
                        !HaveVerticalOverlap(item2, item1) ||
                        !HaveHorizontalOverlap(item2, item1))
                    {
                        continue;
                    }

                    EntityLocation location2 = item2.SourceEntity.Locations.FirstOrDefault();
                    if (location2 == null || location2.IsInZoneMode)
                    {
                        continue;
                    }

                    //Find if there are contained textitems
                    //
                    bool hasCommonItems = false;
                    foreach (TextItem textItem2 in location2.TextItems)
                    {
                        foreach (TextItem textItem1 in location1.TextItems)
                        {
                            // Text items are compared with ==, so a match means the same text item
                            // as that operator defines it.
                            if (textItem2 == textItem1)
                            {
                                hasCommonItems = true;
                                break;
                            }
                        }
                    }
                    if (hasCommonItems)
                    {
                        //Remove the item that pollutes the mapping result fields
                        groupItems.RemoveAt(index1);
                        break;
                    }
                }
            }

            return groupItems;
        }
    }
}
