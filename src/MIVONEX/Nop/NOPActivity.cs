/*
 * When the performance test is switched on, this activity walks the document and all its
 * descendants. It runs a fixed set of page operations and times each step into a tree of
 * MIVONEXPerformanceMeasure nodes. Process creates the root node with the current tick as offset,
 * so times count from zero. processDocument then recurses per document, hanging document, page,
 * media, custom value, extension and save nodes under their parents. Every node uses the root's
 * TickOffset, read through PerfMeassuringResults, so that field must be set before processDocument
 * runs.
 */
using MIVONEX.Common.DTO;
using MIVONEX.RT.API.Activity;
using MIVONEX.RT.API.Document;
using MIVONEX.Nop.Config;
using System;
using System.Collections.Generic;

namespace MIVONEX.Nop
{
    public class NOPActivity : MIVONEXUnattendedAbstract<NOPConfig>
    {
        /// <summary>
        /// Root of the most recent timing tree. It is replaced on each run with the test on, and
        /// processDocument reads it for the shared tick offset.
        /// </summary>
        public MIVONEXPerformanceMeasure PerfMeassuringResults;

        public override void Process(DtoWorkItemData workItemInProgress, MIVONEXDocument documentToProcess)
        {
            // PERFORMANCE TEST

            if (ActivityConfiguration.PerformanceTest)
            {
                // The offset is the current TickCount, so the root starts near tick 0. Every later
                // tick counts the milliseconds since this point.
                PerfMeassuringResults = new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Activity, this.GetType().Name, "ALL", true, System.Environment.TickCount);
                processDocument(documentToProcess, PerfMeassuringResults);
                PerfMeassuringResults.End();
                // Key names come from the runtime type name, for example PerfNOPActivityJSON and
                // PerfNOPActivityCSV for this class. Both are added only after the whole tree,
                // including any saves, has finished.
                documentToProcess.AddCustomValue("Perf" + this.GetType().Name + "JSON", PerfMeassuringResults.ToJSON());
                documentToProcess.AddCustomValue("Perf" + this.GetType().Name + "CSV", PerfMeassuringResults.ToCSV());
            }
        }

        /// <summary>
        /// Records one document. First comes a Pages node with one subtree per page, then a
        /// ChildDocuments node when children exist, then an optional Save node. All of these sit
        /// under a Document ALL node that ends last, so its duration covers everything.
        /// </summary>
        private void processDocument(MIVONEXDocument doc, MIVONEXPerformanceMeasure parentMeassuringResults)
        {
            // Document level handler first
            MIVONEXPerformanceMeasure docMeasureResults = parentMeassuringResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Document, doc.ID.ToString(), "ALL", true, PerfMeassuringResults.TickOffset));
            MIVONEXPerformanceMeasure pagesMeasureResults = docMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Document, doc.ID.ToString(), "Pages", true, PerfMeassuringResults.TickOffset));
            // This is the start time for the first page. Each later page starts where the previous
            // page ended.
            long pageStartTime = pagesMeasureResults.GetTick();

            // Go through all pages in document
            foreach (MIVONEXPage page in doc.Pages)
            {
                // StartedAt is assigned directly after construction because Start would keep the
                // tick already taken. This backdates the page to the previous page's end, so the
                // time between pages is charged to the page.
                MIVONEXPerformanceMeasure pageMeasureResults = pagesMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Page, page.ID.ToString(), "ALL", true, PerfMeassuringResults.TickOffset));

                // This page took no time actually, just grab the media
                pageMeasureResults.StartedAt = pageStartTime;
                MIVONEXPerformanceMeasure pageGetMeasureResults = pageMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Page, page.ID.ToString(), "Get", true, PerfMeassuringResults.TickOffset));
                // The Get node runs from the backdated start to now. It therefore captures only
                // the time between the previous page's end and this point.
                pageGetMeasureResults.StartedAt = pageStartTime;
                pageGetMeasureResults.End();

                // Processing the page Media
                
                MIVONEXPerformanceMeasure pageMediaMeasureResults = pageMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Page, page.ID.ToString(), "PageMedia", true, PerfMeassuringResults.TickOffset));
                MIVONEXPerformanceMeasure pageMediaGetMeasureResults = pageMediaMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Media, page.DefaultMedia.ID.ToString(), "ALL", true, PerfMeassuringResults.TickOffset));
                MIVONEXPerformanceMeasure pageMediaGetInstMeasureResults = pageMediaGetMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Media, page.DefaultMedia.ID.ToString(), "Get", true, PerfMeassuringResults.TickOffset));
                // Double check that the media stream is actually fetched.
                var m = page.DefaultMedia.MediaStream;
                // Copying the media stream into memory reads all of its content, so the Get node
                // times the actual read and not just the access to the property.
                var ms = new System.IO.MemoryStream();
                m.CopyTo(ms);
                pageMediaGetInstMeasureResults.End();
                pageMediaGetMeasureResults.End();
                pageMediaMeasureResults.End();

                // Setting CustomValues
                MIVONEXPerformanceMeasure pageCustomValuesMeasureResults = pageMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Page, page.ID.ToString(), "CustomValues", true, PerfMeassuringResults.TickOffset));
                // Adds five page custom values, keys CV_0 to CV_4, each with its key as the value.
                // Each add is timed in its own node under a per-key ALL node.
                int numCustomValues = 5;
                for (int i = 0; i < numCustomValues; i++)
                {
                    string pageCustomValueKeyValue = "CV_" + i;
                    MIVONEXPerformanceMeasure pageCustomValueMeasureResults = pageCustomValuesMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.CustomValue, page.ID.ToString() + "/" + pageCustomValueKeyValue, "ALL", true, PerfMeassuringResults.TickOffset));
                    MIVONEXPerformanceMeasure pageCustomValueAddMeasureResults = pageCustomValueMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.CustomValue, page.ID.ToString() + "/" + pageCustomValueKeyValue, "Add", true, PerfMeassuringResults.TickOffset));
                    page.AddCustomValue(pageCustomValueKeyValue, pageCustomValueKeyValue);
                    pageCustomValueAddMeasureResults.End();
                    pageCustomValueMeasureResults.End();
                }
                pageCustomValuesMeasureResults.End();

                // Setting Extensions
                MIVONEXPerformanceMeasure pageExtensionsMeasureResults = pageMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Page, page.ID.ToString(), "Extensions", true, PerfMeassuringResults.TickOffset));
                // The id is the page id followed by a slash and the full type name of
                // TestExtension.
                MIVONEXPerformanceMeasure pageExtensionMeasureResults = pageExtensionsMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Extension, page.ID.ToString() + "/" + typeof(TestExtension), "ALL", true, PerfMeassuringResults.TickOffset));
                MIVONEXPerformanceMeasure pageExtensionAddMeasureResults = pageExtensionMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Extension, page.ID.ToString() + "/" + typeof(TestExtension), "Add", true, PerfMeassuringResults.TickOffset));
                TestExtension pageTestExtension = new TestExtension();
                pageTestExtension.TestValue = "test";
                // Stores one TestExtension with a fixed value on the page. The Add node times this
                // call alone.
                page.SetExtensionData<TestExtension>(pageTestExtension);
                pageExtensionAddMeasureResults.End();
                pageExtensionMeasureResults.End();
                pageExtensionsMeasureResults.End();



                // The next page's start tick is read right after this End, so consecutive pages
                // leave almost no gap between them.
                pageMeasureResults.End();

                // Current time is Page processing stop time and next page start time
                pageStartTime = PerfMeassuringResults.GetTick();
            }
            pagesMeasureResults.End();

            // Process all child documents
            if (doc.ChildDocuments.Count > 0)
            {
                // This node is created only when children exist, so a leaf document has no
                // ChildDocuments node. Each child's own subtree is attached under it.
                MIVONEXPerformanceMeasure childDocumentsMeasureResults = docMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Document, doc.ID.ToString(), "ChildDocuments", true, PerfMeassuringResults.TickOffset));
                foreach (MIVONEXDocument cd in doc.ChildDocuments)
                {
                    // Recursion depth follows the nesting depth of the child documents.
                    processDocument(cd, childDocumentsMeasureResults);
                }
                childDocumentsMeasureResults.End();
            }

            // Saving document
            if (ActivityConfiguration.PerformanceTest && ActivityConfiguration.SaveDocInPerformanceTest)
            {
                // This runs after the children loop, so each child's Save call is made before its
                // parent's Save call.
                MIVONEXPerformanceMeasure saveMeasureResults = docMeasureResults.AddSubMeasurement(new MIVONEXPerformanceMeasure(MIVONEXPerformanceMeasure.CodeSegmetType.Document, doc.ID.ToString(), "Save", true, PerfMeassuringResults.TickOffset));
                doc.Save();
                saveMeasureResults.End();
            }
            // Done with the document
            docMeasureResults.End();

        }
    }
}
