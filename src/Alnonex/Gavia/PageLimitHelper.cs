/*
 * Decides which pages of a document a locator or role schema may use, marks the others as skipped,
 * learns the limits from training data, and records trained words or zones on excluded pages as
 * conflicts. A limit is a count of leading pages plus a count of trailing pages; other pages are
 * excluded unless the limitation is UseAllPages or either count is negative. The automatic path
 * collects one hit per trained word, derives the counts and stores them on the schema or locator;
 * InitializePageLimits and ReportConflicts read the stored counts, so they reflect new limits only
 * when called afterwards. Conflicts go into a "PageLimitation" group of the document's conflict
 * info, which is saved or deleted to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Gavia
{
    internal static class PageLimitHelper
    {
        #region PageHit

        /// <summary>
        /// A trained word's page index together with its document's page count, which lets the
        /// limit calculation tell a last page from any other.
        /// </summary>
        public class PageHit
        {
            public int PageIndex { get; set; }

            public int DocumentPagesCount { get; set; }
        }

        #endregion

        /// <summary>
        /// A null locator imposes no limit, so every page is usable.
        /// </summary>
        public static bool CanUsePage(ContentLocator locator, Page page, Document document)
        {
            if (locator == null)
                return true;

            return canUsePage(page, document, locator.PageLimitation, locator.StartPagesCount, locator.EndPagesCount);
        }

        private static bool canUsePage(Page page, Document document, PageLimitation pageLimitation, int startPageCount, int endPageCount)
        {
            return canUsePage(page.PageIndex, document.Pages.Count, pageLimitation, startPageCount, endPageCount);
        }

        /// <summary>
        /// Usable when there is no limitation, when either count is negative, or when the page lies
        /// among the first startPageCount or the last endPageCount pages. For 10 pages with counts
        /// 2 and 1, pages 0, 1 and 9 are usable and 2 to 8 are not.
        /// </summary>
        private static bool canUsePage(int pageIndex, int pagesInDocument, PageLimitation pageLimitation, int startPageCount, int endPageCount)
        {
            if (pageLimitation == PageLimitation.UseAllPages)
                return true;

            if (startPageCount < 0 || endPageCount < 0)
                return true;

            if (pageIndex < startPageCount)
                return true;

            if (pageIndex >= pagesInDocument - endPageCount)
                return true;

            return false;
        }


        public static void InitializePageLimits(RoleSchema roleSchema, IList<Document> documents)
        {
            foreach (Document doc in documents)
                InitializePageLimits(roleSchema, doc);
        }


        /// <summary>
        /// Clears SkipPage on every page first so flags from earlier limits never linger, then
        /// flags excluded pages unless the schema uses all pages.
        /// </summary>
        public static void InitializePageLimits(RoleSchema roleSchema, Document document)
        {
            // first, reset all pages
            foreach (Page page in document.Pages)
                page.SkipPage = false;

            // continue with inizialization
            if (roleSchema.PageLimitation != PageLimitation.UseAllPages)
                initializePageLimits(document, roleSchema.StartPagesCount, roleSchema.EndPagesCount);
        }


        public static void InitializePageLimits(ContentLocator locator, IList<Document> documents)
        {
            foreach (Document doc in documents)
                InitializePageLimits(locator, doc);
        }


        /// <summary>
        /// Same as the role schema overload, except that a null locator leaves every page reset and
        /// none skipped.
        /// </summary>
        public static void InitializePageLimits(ContentLocator locator, Document document)
        {
            // first, reset all pages
            foreach (Page page in document.Pages)
                page.SkipPage = false;

            // continue with inizialization
            if (locator == null)
                return;

            if (locator.PageLimitation != PageLimitation.UseAllPages)
                initializePageLimits(document, locator.StartPagesCount, locator.EndPagesCount);
        }


        /// <summary>
        /// Skips exactly the pages canUsePage rejects. A negative count becomes int.MaxValue, which
        /// leaves the skipped range empty, matching canUsePage's rule for negative counts;
        /// Pages.Count minus int.MaxValue cannot overflow because the count is never negative. With
        /// 10 pages and counts 2 and 1, pages 2 to 8 are skipped.
        /// </summary>
        private static void initializePageLimits(Document document, int startPageCount, int endPageCount)
        {
            // if this flag ignored when tagging zones, use max value for locator to be right handled with conflict position info 
            startPageCount = startPageCount < 0 ? int.MaxValue : startPageCount;
            endPageCount = endPageCount < 0 ? int.MaxValue : endPageCount;

            foreach (Page page in document.Pages)
                if (page.PageIndex >= startPageCount && page.PageIndex < document.Pages.Count - endPageCount)
                    page.SkipPage = true;
        }


        /// <summary>
        /// Only Automatic limits are recomputed; other modes keep their stored counts.
        /// </summary>
        public static void SetAutomaticPageLimits(RoleSchema roleSchema, IList<Document> trainingDocuments, Func<Word, bool> isFirstWordTrained)
        {
            if (roleSchema.PageLimitation == PageLimitation.Automatic)
            {
                int startPageCount;
                int endPageCount;

                getAutomaticPageLimits(collectPagesHits(trainingDocuments, isFirstWordTrained), out startPageCount, out endPageCount);

                roleSchema.StartPagesCount = startPageCount;
                roleSchema.EndPagesCount = endPageCount;
            }
        }

        /// <summary>
        /// Treats a word as trained when its TrainedEntityType is non-empty.
        /// </summary>
        public static void SetAutomaticPageLimits(ContentLocator locator, IList<Document> trainingDocuments)
        {
            SetAutomaticPageLimits(locator, trainingDocuments, isFirstWordTrained);
        }

        public static void SetAutomaticPageLimits(ContentLocator locator, IList<Document> trainingDocuments, Func<Word, bool> isFirstWordTrained)
        {
            if (locator.PageLimitation == PageLimitation.Automatic)
            {
                int startPageCount;
                int endPageCount;

                getAutomaticPageLimits(collectPagesHits(trainingDocuments, isFirstWordTrained), out startPageCount, out endPageCount);

                locator.StartPagesCount = startPageCount;
                locator.EndPagesCount = endPageCount;
            }
        }

        /// <summary>
        /// Same calculation, on hits the caller has already collected.
        /// </summary>
        public static void SetAutomaticPageLimits(ContentLocator locator, List<PageHit> pagesHits)
        {
            if (locator.PageLimitation == PageLimitation.Automatic)
            {
                int startPageCount;
                int endPageCount;

                getAutomaticPageLimits(pagesHits, out startPageCount, out endPageCount);

                locator.StartPagesCount = startPageCount;
                locator.EndPagesCount = endPageCount;
            }
        }


        /// <summary>
        /// Adds one hit per matching word, so a page with three trained words gives three hits and
        /// a page with none gives nothing.
        /// </summary>
        private static List<PageHit> collectPagesHits(IList<Document> trainingDocuments, Func<Word, bool> isFirstWordTrained)
        {
            List<PageHit> pagesHits = new List<PageHit>();

            foreach (Document doc in trainingDocuments)
                foreach (Page page in doc.Pages)
                    foreach (Paragraph par in page.Paragraphs)
                        foreach (Sentence sen in par.Sentences)
                            foreach (Word wrd in sen.Words)
                                if (isFirstWordTrained(wrd))
                                    pagesHits.Add(new PageHit { PageIndex = page.PageIndex, DocumentPagesCount = doc.Pages.Count });

            return pagesHits;
        }


        /// <summary>
        /// The defaults -1 and 0 mean no limit, since canUsePage accepts every page when a count is
        /// negative; they are returned when there are no hits or every document has one page.
        /// </summary>
        private static void getAutomaticPageLimits(List<PageHit> pagesHits, out int startPageCount, out int endPageCount)
        {
            startPageCount = -1;
            endPageCount = 0;

            if (pagesHits == null || pagesHits.Count == 0)
                return;

            int maxDocPagesCount = pagesHits.Max(x => x.DocumentPagesCount);

            if (maxDocPagesCount == 1)
                return; // single pages classified don't need immunity modes...

            // Both arrays are indexed by page index, so each hit's PageIndex must be below the
            // largest document page count.
            int[] pageHits = new int[maxDocPagesCount];

            int[] pageHitsFromStart = new int[maxDocPagesCount];

            int nOfPagesWithHits = 0;
            int nOfPagesWithHitsFromEnd = 0;

            foreach (PageHit pageHit in pagesHits)
            {
                pageHits[pageHit.PageIndex]++;

                // A hit on the last page of a multi-page document is an end hit; every other hit,
                // including page 0 of any document, counts towards the leading range.
                if (pageHit.PageIndex > 0 && pageHit.DocumentPagesCount == pageHit.PageIndex + 1)
                    nOfPagesWithHitsFromEnd++;
                else
                    pageHitsFromStart[pageHit.PageIndex]++;

                // Counts hits, not distinct pages.
                nOfPagesWithHits++;
            }

            // One hit is enough for a page to count.
            int minDocsHits = 1;

            int startLastHitPageIndex = 0;
            int endLastHitPageIndex = 0;

            // Finds the highest page with any hit and the highest with a non-end hit; both stay 0
            // when nothing matches, so the leading count is at least 1 and page 0 is always
            // usable.
            for (int pageIndex = 0; pageIndex < maxDocPagesCount; pageIndex++)
            {
                if (pageHits[pageIndex] >= minDocsHits)
                    startLastHitPageIndex = pageIndex;

                if (pageHitsFromStart[pageIndex] >= minDocsHits)
                    endLastHitPageIndex = pageIndex;
            }

            if (nOfPagesWithHits == 0)
                return;

            // option for default "singleAtEnd" on intervals/immunity modes
            if (nOfPagesWithHitsFromEnd > 0 && endLastHitPageIndex < startLastHitPageIndex)
            {
                // When some end hits lie beyond every other hit, the result keeps the leading
                // pages up to the last non-end hit plus one trailing page. For five-page documents
                // with hits on pages 0 and 4, the counts are 1 and 1, so pages 0 and 4 are usable.
                startPageCount = endLastHitPageIndex + 1;
                endPageCount = 1;
                return;
            }

            // Otherwise the leading range reaches the highest hit and there is no trailing range:
            // hits on pages 0 and 2 give counts 3 and 0.
            startPageCount = startLastHitPageIndex + 1;
            endPageCount = 0;
        }


        /// <summary>
        /// There are tags ID rules (blue color)?
        /// </summary>
        /// <param name="word">Word to test.</param>
        /// <returns>'true' if there are blue tags.</returns>
        private static bool isFirstWordTrained(Word word)
        {
            return !string.IsNullOrEmpty(word.TrainedEntityType);
        }


        /// <summary>
        /// Applies the schema's current limits to each document, judging trained words with the
        /// given predicate.
        /// </summary>
        public static void ReportConflicts(RoleSchema roleSchema, IList<Document> documents, Func<Word, bool> isFirstWordTrained)
        {
            PageLimitation pageLimitation = roleSchema.PageLimitation;
            int startPageCount = roleSchema.StartPagesCount;
            int endPageCount = roleSchema.EndPagesCount;

            foreach (Document doc in documents)
                reportConflicts(doc, pageLimitation, startPageCount, endPageCount, trainedZones: null, isFirstWordTrained: isFirstWordTrained);
        }

        public static void ReportConflicts(ContentLocator locator, IList<Document> documents)
        {
            ReportConflicts(locator, documents, isFirstWordTrained);
        }

        /// <summary>
        /// A null locator reports nothing and leaves conflict files untouched.
        /// </summary>
        public static void ReportConflicts(ContentLocator locator, IList<Document> documents, Func<Word, bool> isFirstWordTrained)
        {
            if (locator == null)
                return;

            PageLimitation pageLimitation = locator.PageLimitation;
            int startPageCount = locator.StartPagesCount;
            int endPageCount = locator.EndPagesCount;

            foreach (Document doc in documents)
                reportConflicts(doc, pageLimitation, startPageCount, endPageCount, trainedZones: null, isFirstWordTrained: isFirstWordTrained);
        }

        /// <summary>
        /// Checks the zones' display pages instead of words; trainedZones must be non-null, since a
        /// null list sends the call to word mode with no predicate.
        /// </summary>
        public static void ReportConflictsZoneMode(ContentLocator locator, Document document, IList<EntityLocation> trainedZones)
        {
            if (locator == null)
                return;

            PageLimitation pageLimitation = locator.PageLimitation;
            int startPageCount = locator.StartPagesCount;
            int endPageCount = locator.EndPagesCount;

            reportConflicts(document, pageLimitation, startPageCount, endPageCount, trainedZones, isFirstWordTrained: null);
        }

        private static void reportConflicts(
            Document document, 
            PageLimitation pageLimitation, 
            int startPageCount, 
            int endPageCount,
            IList<EntityLocation> trainedZones,
            Func<Word, bool> isFirstWordTrained)
        {
            ConflictInfo conflictInfo = null;
            ConflictGroup conflictGroup = null;

            bool mustSave = false;
            bool mustSaveFlagIsSet = false;

            // In an existing file only the ignored items of this group survive, and the file is
            // marked for rewriting so old conflicts disappear even if no new ones are found.
            conflictInfo = document.LoadConflictInfo();
            if (conflictInfo != null)
            {
                conflictGroup = conflictInfo.GetGroupByName("PageLimitation");
                if (conflictGroup == null)
                {
                    conflictGroup = new ConflictGroup("PageLimitation");
                    conflictInfo.AddGroup(conflictGroup);
                }
                else
                {
                    conflictGroup.CleanNonIgnoredItems();
                    mustSave = true;
                }
                // Records that a file existed, the only case in which an empty result deletes it.
                mustSaveFlagIsSet = true;
            }
            else
            {
                // Without a file everything stays in memory and is written only when a conflict is
                // found.
                conflictInfo = new ConflictInfo();
                conflictGroup = new ConflictGroup("PageLimitation");
                conflictInfo.AddGroup(conflictGroup);
            }

            // Zone mode (T152, T156)
            if (trainedZones != null)
                findConflictsOnDocumentZoneMode(document, trainedZones, conflictGroup, pageLimitation, startPageCount, endPageCount, ref mustSave);
            // Word mode (all other)
            else
                findConflictsOnDocumentWordMode(document, conflictGroup, pageLimitation, startPageCount, endPageCount, isFirstWordTrained, ref mustSave);

            // delete conflict info file if modifications were needed and there are no conflicts
            if (mustSaveFlagIsSet && conflictInfo.IsEmpty())
            {
                // Checks the whole conflict info, so items in other groups keep the file.
                document.DeleteConflictInfo();
                return;
            }

            // if modifications were found, save conflict info file
            if (mustSave)
                document.SaveConflictInfo(conflictInfo);
        }

        /// <summary>
        /// Adds one conflict per trained word on each excluded page, at confidence 0.5; for page
        /// index 4 with counts 2 and 1 the message reads "Page 5 is not within defined page
        /// boundaries [2,1]".
        /// </summary>
        private static void findConflictsOnDocumentWordMode(Document document, ConflictGroup conflictGroup, PageLimitation pageLimitation, 
                                                        int startPageCount, int endPageCount, Func<Word, bool> isFirstWordTrained, ref bool mustSave)
        {
            // if not limitatation, there are no conflicts: exit
            if (pageLimitation == PageLimitation.UseAllPages)
                return;

            foreach (Page page in document.Pages)
                if (!canUsePage(page, document, pageLimitation, startPageCount, endPageCount))
                    foreach (Paragraph par in page.Paragraphs)
                        foreach (Sentence sen in par.Sentences)
                            foreach (Word wrd in sen.Words)
                                if (isFirstWordTrained(wrd))
                                {
                                    ConflictItem ci = new ConflictItem(
                                        wrd.ID,
                                        0.5,
                                        string.Format("Page {0} is not within defined page boundaries [{1},{2}]", page.PageIndex + 1, startPageCount, endPageCount),
                                        false);

                                    conflictGroup.AddConflictItem(ci);
                                    mustSave = true;
                                }
        }

        /// <summary>
        /// Works like word mode but per zone, using the zone's display page index and its rectangle
        /// instead of a word ID.
        /// </summary>
        private static void findConflictsOnDocumentZoneMode(Document document, IList<EntityLocation> zones, ConflictGroup conflictGroup, PageLimitation pageLimitation,
                                                        int startPageCount, int endPageCount, ref bool mustSave)
        {
            // if not limitatation, there are no conflicts: exit
            if (pageLimitation == PageLimitation.UseAllPages)
                return;

            foreach (EntityLocation zone in zones)
                if (!canUsePage(zone.DisplayPageIndex, document.Pages.Count, pageLimitation, startPageCount, endPageCount))
                {
                    ConflictItem ci = new ConflictItem(
                        zone.Left,
                        zone.Top,
                        zone.Width,
                        zone.Height,
                        0.5,
                        string.Format("Page {0} is not within defined page boundaries [{1},{2}]", zone.DisplayPageIndex + 1, startPageCount, endPageCount),
                        false);

                    conflictGroup.AddConflictItem(ci);
                    mustSave = true;
                }
        }
    }
}
