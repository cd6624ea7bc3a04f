/*
 * Reads barcodes from a document's pages and writes what it finds back onto the pages, onto index
 * fields or into document custom values. Process checks the document, then ProcessDocument walks
 * the document and, depending on the classification level, its child documents, calling
 * ProcessBarcodeDetection for each document it handles. That method turns every visible, in-range
 * page into an image, either by rendering a PDF page or by decoding an image frame, and passes it
 * to DetectBarcode. It keeps per-document caches of opened media and disposes them at the end.
 * DetectBarcode groups the configured barcode selections, builds reader parameters through
 * SetInputParameter, runs the shared _BCDetection instance and hands each result list to
 * SaveBarcodeResults, which filters by type and pattern and stores the values. The _BCDetection
 * field is the only state that survives across pages and documents; everything else lives for one
 * call.
 */
namespace PRISAVIA.BarcodeReader
{
    #region Namespace

    using Alnonex.Taldetro;
    using Alnonex.Taldetro.Barcode;
    using Alnonex.Taldetro.ImageProcessing;
    using Alnonex.Taldetro.PDF;
    using MIVONEX.Common.DTO;
    using MIVONEX.Extensions.TextLayer;
    using MIVONEX.RT.API.Activity;
    using MIVONEX.RT.API.Document;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

    #endregion Namespace

    /// <summary>
    /// Defines the <see cref="BarcodeReaderActivity" />.
    /// </summary>
    public class BarcodeReaderActivity : MIVONEXUnattendedAbstract<BarcodeReaderConfig>
    {
        /// <summary>
        /// Defines the _mediaExtensionPDF.
        /// </summary>
        private const string _mediaExtensionPDF = "PDF";

        /// <summary>
        /// Defines the _FileExtensionPDF.
        /// </summary>
        private const string _FileExtensionPDF = ".PDF";

        /// <summary>
        /// Defines the PDF_DEFAULT_DPI.
        /// </summary>
        private const int PDF_DEFAULT_DPI = 200;

        /// <summary>
        /// Defines the PDF_LOWEST_DPI.
        /// </summary>
        private const int PDF_LOWEST_DPI = 72;

        /// <summary>
        /// Defines the MAX_PDF_SIZE_MM.
        /// </summary>
        private const int MAX_PDF_SIZE_MM = 400;

        /// <summary>
        /// The Process.
        /// </summary>
        /// <param name="workItemInProgress">The workItemInProgress<see cref="DtoWorkItemData"/>.</param>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        public override void Process(DtoWorkItemData workItemInProgress, MIVONEXDocument documentToProcess)
        {
            try
            {
                // Library initialization runs on every Process call, before the document type is
                // checked, so it also happens for documents that are rejected just below.
                ALRAREX.BarcodeReader.DllFactory.Initialize();
                // A document without a type is rejected before any page is touched; the catch
                // below rethrows with a bare throw, so the caller receives this exception with its
                // stack trace intact.
                if (documentToProcess.DocumentType == null)
                {
                    throw new ArgumentNullException("Document has no document type assigned.");
                }

                // The root document's own pages are scanned only for AllLevels or RootLevel;
                // whether child documents are visited is decided separately inside
                // ProcessDocument. For example, with ChildLevel the root receives false here, so
                // only its children and their descendants are scanned.
                this.ProcessDocument(documentToProcess, this.ActivityConfiguration.DocumentClassificationLevel == DocumentClassificationLevel.AllLevels || this.ActivityConfiguration.DocumentClassificationLevel == DocumentClassificationLevel.RootLevel);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The LoadAssembly.
        /// </summary>
        /// <param name="libraryName">The libraryName<see cref="string"/>.</param>
        /// <returns>The <see cref="Assembly"/>.</returns>
        private Assembly LoadAssembly(string libraryName)
        {
            // Builds a file path from the application base directory, the domain's relative search
            // path and the given file name, then reads only the assembly identity from that file.
            // Path.Combine throws ArgumentNullException when RelativeSearchPath is null.
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath, libraryName));
            // Loading by AssemblyName rather than by file path lets the runtime resolve the
            // identity through its normal probing rules.
            return AppDomain.CurrentDomain.Load(assemblyName);
        }

        /// <summary>
        /// The ProcessDocument.
        /// </summary>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        /// <param name="IsDocumentlevelActiv">The IsDocumentlevelActiv<see cref="bool"/>.</param>
        internal void ProcessDocument(MIVONEXDocument documentToProcess, bool IsDocumentlevelActiv)
        {
            // IsDocumentlevelActiv controls only whether this document's own pages are scanned;
            // the child walk below depends only on the configured level.
            if (IsDocumentlevelActiv)
            {
                this.ProcessBarcodeDetection(documentToProcess);
            }

            // Children are visited for AllLevels and ChildLevel. Each child receives true, so it
            // is always scanned, and the recursion repeats for its own children down to every
            // depth. With RootLevel this loop is skipped and only the top document is read.
            if (this.ActivityConfiguration.DocumentClassificationLevel == DocumentClassificationLevel.AllLevels || this.ActivityConfiguration.DocumentClassificationLevel == DocumentClassificationLevel.ChildLevel)
            {
                foreach (MIVONEXDocument childDocument in documentToProcess.ChildDocuments)
                {
                    this.ProcessDocument(childDocument, true);
                }
            }
        }

        /// <summary>
        /// The ProcessBarcodeDetection.
        /// </summary>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        private void ProcessBarcodeDetection(MIVONEXDocument documentToProcess)
        {
            // Both caches are keyed by media ID and live for this one document only, so a
            // multi-page PDF or multi-frame image shared by several pages is opened once. The
            // finally block disposes only the entries held in these dictionaries.
            Dictionary<Guid, PDFDocument> mediaToPDFCache = new Dictionary<Guid, PDFDocument>();
            Dictionary<Guid, ImageDecoder> mediaToImageDecoderCache = new Dictionary<Guid, ImageDecoder>();
            try
            {
                // The logger is disposed when the using block ends, which happens before the
                // finally block disposes the cached media objects.
                using (ActivityDebugLogger debugLogger = new ActivityDebugLogger(this.ActivityInfo, this.GetHashCode()))
                {
                    DurationTimer totalTimer = new DurationTimer();
                    totalTimer.StartDuration();

                    string mediaName = this.ActivityConfiguration.MediaName;
                    // The settings are turned into zero-based indexes once per document. For
                    // example, StartPage 2 and EndPage 4 give 1 and 3, so the pages whose
                    // PageIndex is 1, 2 or 3 are read.
                    int startPageIndex = this.SetStartPageFromSettings();
                    int endPageIndex = this.SetEndPageFromSettings(documentToProcess);
                    debugLogger.Log("startPageIndex : {0} ,endPageIndex: {1} ", startPageIndex.ToString(), endPageIndex.ToString());
                    DurationTimer imageTimer = new DurationTimer();
                    foreach (MIVONEXPage page in documentToProcess.Pages)
                    {
                        // The load timer restarts for each page, so the Load trace below measures
                        // only that page's media lookup and image creation.
                        imageTimer.StartDuration();

                        // Hidden pages are skipped only when IgnoreHiddenPages is on; otherwise
                        // they are scanned like visible pages.
                        if (this.ActivityConfiguration.IgnoreHiddenPages && !page.IsVisibile)
                        {
                            debugLogger.Log("Page not visible : {0}", page.PageIndex.ToString());
                            continue;
                        }

                        // Pages outside the start/end window are skipped with no log entry.
                        if (this.IsPageinRange(startPageIndex, endPageIndex, page.PageIndex))
                        {
                            debugLogger.Log("work with Page : {0}", page.PageIndex.ToString());
                            MIVONEXPageLocation pageLocation;
                            // A configured media name must exist on every page in range. A missing
                            // one aborts the whole document with an exception, and the finally
                            // block still disposes the caches. Without a name, the page's default
                            // media is used.
                            if (!string.IsNullOrWhiteSpace(mediaName))
                            {
                                debugLogger.Log("Get Media with name: {0}", mediaName);
                                pageLocation = page.GetMediaLocationByName(mediaName);
                                if (pageLocation == null)
                                {
                                    throw new Exception(string.Format("Invalid media name '{0}' defined.", mediaName));
                                }
                            }
                            else
                            {
                                debugLogger.Log("Get default Media");
                                pageLocation = page.GetMediaLocation(page.DefaultMedia);
                            }

                            // The image-based location is needed both to fetch the pixels and,
                            // later, to give index fields a location in the same media and frame.
                            // For PDF media, getPdfPage also rewrites its resolution and size to
                            // match the rendered image.
                            MIVONEXImageBasedPageLocation imageBasedPageLocation = pageLocation as MIVONEXImageBasedPageLocation;
                            Alnonex.Taldetro.Image taldetroImage = this.GetImageFromPage(imageBasedPageLocation, page, mediaToPDFCache, mediaToImageDecoderCache, debugLogger);

                            debugLogger.TraceActiviyTime(null, imageTimer.GetDuration(), ActivityDebugLogger.TraceType.Load, string.Format("page index:{0}, name:{1}", page.PageIndex.ToString(), imageBasedPageLocation.Media.Name));
                            // All results for this page are written to the page and to the
                            // document inside DetectBarcode before the next page is loaded.
                            this.DetectBarcode(documentToProcess, taldetroImage, page, imageBasedPageLocation, debugLogger);
                        }
                    }

                    // The Total trace covers every page loop iteration, skipped pages included,
                    // and reports the document's full page count rather than the number of pages
                    // actually read.
                    debugLogger.TraceActiviyTime(null, totalTimer.GetDuration(), ActivityDebugLogger.TraceType.Total, string.Format("Document:'{0}', page count:{1}", documentToProcess.Name, documentToProcess.Pages.Count().ToString()));
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Disposal runs whether detection succeeded or threw. Single-page PDFs and
                // single-frame images are never added to these caches, so they do not appear here.
                foreach (PDFDocument pdfDoc in mediaToPDFCache.Values)
                {
                    pdfDoc.Dispose();
                }

                foreach (ImageDecoder imageDecoder in mediaToImageDecoderCache.Values)
                {
                    imageDecoder.Dispose();
                }
            }
        }

        /// <summary>
        /// The IsPageinRange.
        /// </summary>
        /// <param name="startPageIndex">The startPageIndex<see cref="int"/>.</param>
        /// <param name="endPageIndex">The endPageIndex<see cref="int"/>.</param>
        /// <param name="pageIndex">The pageIndex<see cref="int"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool IsPageinRange(int startPageIndex, int endPageIndex, int pageIndex)
        {
            bool isInRange = false;
            // The early true applies only when start is 0 and end is negative.
            // SetEndPageFromSettings returns a negative end only for a document with no pages, so
            // for real pages the inclusive test below decides.
            if (startPageIndex == 0 && endPageIndex < 0)
            {
                return true;
            }

            // Both bounds are inclusive. Example: start 1 and end 3 accept PageIndex 1, 2 and 3.
            // Start 5 and end 2 accept nothing.
            if (pageIndex >= startPageIndex && pageIndex <= endPageIndex)
            {
                isInRange = true;
            }

            return isInRange;
        }

        /// <summary>
        /// The IsEndPage.
        /// </summary>
        /// <param name="endPageIndex">The endPageIndex<see cref="int"/>.</param>
        /// <param name="pageIndex">The pageIndex<see cref="int"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool IsEndPage(int endPageIndex, int pageIndex)
        {
            // An end index of 0 accepts every page. A positive end accepts pages up to and
            // including it; for example, end 3 accepts 0 to 3 and rejects 4. A negative end
            // rejects every page.
            if (endPageIndex == 0)
            {
                return true;
            }

            bool isEndPage = false;

            if (endPageIndex > 0 && pageIndex <= endPageIndex)
            {
                isEndPage = true;
            }

            return isEndPage;
        }

        /// <summary>
        /// Defines the _BCDetection.
        /// </summary>
        private BCDetection _BCDetection;

        /// <summary>
        /// The DetectBarcode.
        /// </summary>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        /// <param name="image">The image<see cref="Alnonex.Taldetro.Image"/>.</param>
        /// <param name="page">The page<see cref="MIVONEXPage"/>.</param>
        /// <param name="imageBasedPageLocation">The imageBasedPageLocation<see cref="MIVONEXImageBasedPageLocation"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        private void DetectBarcode(MIVONEXDocument documentToProcess, Alnonex.Taldetro.Image image, MIVONEXPage page, MIVONEXImageBasedPageLocation imageBasedPageLocation, ActivityDebugLogger debugLogger)
        {
            try
            {
                // pageExtension stays null unless SaveFullResult is on. SaveBarcodeResults checks
                // it for null before adding, so the layer is optional output.
                BarcodeLayer pageExtension = null;
                DurationTimer paramTimer = new DurationTimer();
                DurationTimer stateTimer = new DurationTimer();

                DurationTimer saveResultTimer = new DurationTimer();

                // The detector is created on first use and kept in the field, so one instance
                // serves every page and document this activity handles.
                if (this._BCDetection == null)
                {
                    this._BCDetection = new BCDetection();
                }

                // This first parameter object is replaced before each detection call below. Every
                // call gets a fresh object, so settings from one group cannot carry into the next.
                BarcodeReaderInputParam barcodeReaderInputParam = new BarcodeReaderInputParam();
                List<BarcodeReaderOutputParam> barcodeResultList = null;

                if (this.ActivityConfiguration.SaveFullResult)
                {
                    debugLogger.Log("Init pageExtension for full result.");
                    // The layer is created per page with this page image's resolution; one layer
                    // collects the valid results of all selections on the page.
                    pageExtension = new BarcodeLayer(image.XResolution, image.YResolution);
                }

                Dictionary<string, List<BarcodeSelection>> barcodes1D, barcodes2D;
                // The configuration is split into a 1D set and a 2D set, each a dictionary from a
                // key to its selections. The two sets are handled independently, and either may be
                // null or empty.
                ConfigurationHelper.SplitConfiguration1D2D(this.ActivityConfiguration, out barcodes1D, out barcodes2D);

                string barcodesToDetect;
                if (barcodes1D != null && barcodes1D.Count > 0)
                {
                    foreach (KeyValuePair<string, List<BarcodeSelection>> item in barcodes1D)
                    {
                        // Within each key, selections are grouped by ManualSettings, so expert and
                        // default selections never share a detection call. All 1D types in one
                        // group go into a single StartDetection call; for example, three default
                        // selections of different 1D types lead to one call that lists all three
                        // types.
                        foreach (KeyValuePair<bool, List<BarcodeSelection>> groupedBarcodeElement in item.Value.GroupBy(s => s.ManualSettings).ToDictionary(gr => gr.Key, gr => gr.ToList()))
                        {
                            barcodesToDetect = string.Empty;
                            barcodeReaderInputParam = new BarcodeReaderInputParam();
                            // SetInputParameter fills the fresh parameter object and appends each
                            // type name to barcodesToDetect, which is used only for trace text.
                            this.SetInputParameter(image, page, debugLogger, paramTimer, ref barcodeReaderInputParam, groupedBarcodeElement.Value, ref barcodesToDetect);

                            stateTimer.StartDuration();
                            // One result list is shared by every selection in the group.
                            // SaveBarcodeResults then keeps, for each selection, only the results
                            // whose type matches that selection.
                            barcodeResultList = this._BCDetection.StartDetection(image, barcodeReaderInputParam);
                            debugLogger.TraceActiviyTime(barcodeResultList, stateTimer.GetDuration(), ActivityDebugLogger.TraceType.Detect, string.Format("detect bcType '{0}' for page index: '{1}'", barcodesToDetect, page.PageIndex.ToString()));

                            saveResultTimer.StartDuration();
                            // Each selection saves its own matches, so two selections of the same
                            // type in one group both receive the same results, possibly into
                            // different fields.
                            foreach (BarcodeSelection config in groupedBarcodeElement.Value)
                            {
                                debugLogger.Log("save results for selection {0}:", config.Id.ToString());
                                this.SaveBarcodeResults(documentToProcess, page, barcodeReaderInputParam, barcodeResultList, imageBasedPageLocation, config, pageExtension, debugLogger);
                            }

                            // The duration here is read from stateTimer, which was last started
                            // before detection, so the reported Save time spans both detection and
                            // saving.
                            debugLogger.TraceActiviyTime(null, stateTimer.GetDuration(), ActivityDebugLogger.TraceType.Save, string.Format("save results for page index: '{0}'", page.PageIndex.ToString()));
                        }
                    }
                }

                if (barcodes2D != null && barcodes2D.Count > 0)
                {
                    foreach (KeyValuePair<string, List<BarcodeSelection>> item in barcodes2D)
                    {
                        foreach (KeyValuePair<bool, List<BarcodeSelection>> groupedBarcodeElement in item.Value.GroupBy(s => s.ManualSettings).ToDictionary(gr => gr.Key, gr => gr.ToList()))
                        {
                            // 2D selections are further split by BarcodeType, so each 2D type gets
                            // its own detection call. barcodesToDetect is reset once per
                            // ManualSettings group, not per type, so it grows across this loop:
                            // with types A then B, the second call is traced as "A,B,".
                            IDictionary<string, List<BarcodeSelection>> groupedBarcodeByType = groupedBarcodeElement.Value.GroupBy(g => g.BarcodeType).ToDictionary(gr => gr.Key, gr => gr.ToList());
                            barcodesToDetect = string.Empty;
                            foreach (KeyValuePair<string, List<BarcodeSelection>> groupedBarcodeElementByType in groupedBarcodeByType)
                            {
                                barcodeReaderInputParam = new BarcodeReaderInputParam();
                                this.SetInputParameter(image, page, debugLogger, paramTimer, ref barcodeReaderInputParam, groupedBarcodeElementByType.Value, ref barcodesToDetect);

                                stateTimer.StartDuration();
                                debugLogger.Log("Start BCDetection  for selection {0}:", barcodesToDetect);

                                barcodeResultList = this._BCDetection.StartDetection(image, barcodeReaderInputParam);
                                debugLogger.TraceActiviyTime(barcodeResultList, stateTimer.GetDuration(), ActivityDebugLogger.TraceType.Detect, string.Format("detect bcTypes '{0}' for page index: '{1}'", barcodesToDetect, page.PageIndex.ToString()));

                                saveResultTimer.StartDuration();
                                foreach (BarcodeSelection config in groupedBarcodeElementByType.Value)
                                {
                                    debugLogger.Log("save results for selection {0}:", config.Id.ToString());
                                    this.SaveBarcodeResults(documentToProcess, page, barcodeReaderInputParam, barcodeResultList, imageBasedPageLocation, config, pageExtension, debugLogger);
                                }

                                debugLogger.TraceActiviyTime(null, stateTimer.GetDuration(), ActivityDebugLogger.TraceType.Save, string.Format("save results for page index: '{0}'", page.PageIndex.ToString()));
                            }
                        }
                    }
                }

                // The layer is attached to the page only if at least one valid barcode was added;
                // an empty layer is dropped.
                if (pageExtension != null)
                {
                    saveResultTimer.StartDuration();
                    if (pageExtension.Barcodes.Count > 0)
                    {
                        page.SetExtensionData(pageExtension);
                    }

                    debugLogger.TraceActiviyTime(null, stateTimer.GetDuration(), ActivityDebugLogger.TraceType.Save, string.Format("save extension results for page index: '{0}'", page.PageIndex.ToString()));
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The SetInputParameter.
        /// </summary>
        /// <param name="image">The image<see cref="Alnonex.Taldetro.Image"/>.</param>
        /// <param name="page">The page<see cref="MIVONEXPage"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        /// <param name="initParamTimer">The initParamTimer<see cref="DurationTimer"/>.</param>
        /// <param name="barcodeReaderInputParam">The barcodeReaderInputParam<see cref="BarcodeReaderInputParam"/>.</param>
        /// <param name="groupedConfigSelectionList">The groupedConfigSelectionList<see cref="List{BarcodeSelection}"/>.</param>
        /// <param name="barcodesToDetect">The barcodesToDetect<see cref="string"/>.</param>
        private void SetInputParameter(Alnonex.Taldetro.Image image, MIVONEXPage page, ActivityDebugLogger debugLogger, DurationTimer initParamTimer, ref BarcodeReaderInputParam barcodeReaderInputParam, List<BarcodeSelection> groupedConfigSelectionList, ref string barcodesToDetect)
        {
            // Every selection with a non-blank type adds its type to the request and to
            // barcodesToDetect; for example, types A and B give "A,B,". General and expert
            // settings are taken only from the selection at position 0 and then apply to every
            // type in the group. If that first selection has a blank type, the counter still
            // advances, so no settings are applied.
            int itemcounter = 0;
            foreach (BarcodeSelection item in groupedConfigSelectionList)
            {
                if (!string.IsNullOrWhiteSpace(item.BarcodeType))
                {
                    barcodesToDetect += item.BarcodeType + ",";
                    barcodeReaderInputParam.BarcodeTypeNames.Add(this.getBarcodeTypeFromExtendedSettings(item.BarcodeType));

                    if (itemcounter == 0)
                    {
                        initParamTimer.StartDuration();
                        debugLogger.Log("Set general settings for selection {0}:", item.Id.ToString());
                        this.SetGeneralSettings(ref barcodeReaderInputParam, item, image, debugLogger);

                        // set expert-settings if enabled
                        debugLogger.Log("Setexpert - settings for selection {0}:", item.Id.ToString());
                        // All selections in a group share the same ManualSettings value because of
                        // the grouping in DetectBarcode, so the first item's flag stands for the
                        // whole group.
                        if (item.ManualSettings)
                        {
                            this.SetExpertSettings(ref barcodeReaderInputParam, item, image, debugLogger);
                        }

                        debugLogger.Log("Init BCDetection  for selection {0}:", item.Id.ToString());
                        debugLogger.TraceActiviyTime(null, initParamTimer.GetDuration(), ActivityDebugLogger.TraceType.Init, string.Format("Input Param with bcType '{0}' for page index: '{1}'", item.BarcodeType.ToString(), page.PageIndex.ToString()));
                    }
                }

                itemcounter++;
            }
        }

        /// <summary>
        /// The SetExpertSettings.
        /// </summary>
        /// <param name="barcodeReaderInputParam">The barcodeReaderInputParam<see cref="BarcodeReaderInputParam"/>.</param>
        /// <param name="item">The item<see cref="BarcodeSelection"/>.</param>
        /// <param name="image">The image<see cref="Alnonex.Taldetro.Image"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        private void SetExpertSettings(ref BarcodeReaderInputParam barcodeReaderInputParam, BarcodeSelection item, Alnonex.Taldetro.Image image, ActivityDebugLogger debugLogger)
        {
            try
            {
                debugLogger.Log("Set default orientation.");
                // The starting value combines 0° reading with the default-orientation flag. It
                // survives only if none of the four orientation options below is enabled.
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation = (int)(BC_Orientations.BC_READ_0 | BC_Orientations.BC_DEFAULT_ORIENTATION);

                // set default_Orientation allways for 1D
                debugLogger.Log("IntensiveSearch is enable only for (DataMatrix).");
                // When the parameters contain a 2D type and IntensiveSearch is on, the starting
                // value becomes the intensive-search flag alone. Any enabled orientation option
                // below overwrites it again.
                if (barcodeReaderInputParam.Has2DBarcode() && this.ActivityConfiguration.IntensiveSearch)
                {
                    debugLogger.Log("Set orientation for 2D {0}", ((int)BC_Orientations.BC_INTENSIVE_SEARCH).ToString());
                    barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation = (int)BC_Orientations.BC_INTENSIVE_SEARCH;
                }

                // The first enabled orientation replaces the value, and later ones are ORed in.
                // Example: with Orientation0 and Orientation180 enabled and IntensiveSearch off,
                // the value becomes READ_0, then READ_0|READ_180, and the default-orientation flag
                // is added further down.
                bool orientationSet = false;
                if (this.ActivityConfiguration.Orientation0)
                {
                    debugLogger.Log("Set orientation {0}", 0.ToString());
                    barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation = (int)BC_Orientations.BC_READ_0;
                    orientationSet = true;
                }

                if (this.ActivityConfiguration.Orientation90)
                {
                    debugLogger.Log("Set orientation {0}", 90.ToString());
                    if (orientationSet)
                    {
                        barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_READ_90;
                    }
                    else
                    {
                        barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation = (int)BC_Orientations.BC_READ_90;
                        orientationSet = true;
                    }
                }

                if (this.ActivityConfiguration.Orientation180)
                {
                    debugLogger.Log("Set orientation {0}", 180.ToString());
                    if (orientationSet)
                    {
                        barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_READ_180;
                    }
                    else
                    {
                        barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation = (int)BC_Orientations.BC_READ_180;
                        orientationSet = true;
                    }
                }

                if (this.ActivityConfiguration.Orientation270)
                {
                    debugLogger.Log("Set orientation {0}", 270.ToString());
                    if (orientationSet)
                    {
                        barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_READ_270;
                    }
                    else
                    {
                        // Orientation270 is the last option checked, so no later step reads
                        // orientationSet.
                        barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation = (int)BC_Orientations.BC_READ_270;
                    }
                }

                // Whatever orientations were chosen, the default-orientation flag is always added,
                // together with the intensive-search flag when that option is on.
                if (this.ActivityConfiguration.IntensiveSearch)
                {
                    barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)(BC_Orientations.BC_INTENSIVE_SEARCH | BC_Orientations.BC_DEFAULT_ORIENTATION);
                }
                else
                {
                    barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_DEFAULT_ORIENTATION;
                }

                // Max Skew Angle
                if (this.ActivityConfiguration.MaxSkewAngle != MaxSkewAngle.ANGLE_8)
                {
                    debugLogger.Log("Set MaxSkewAngle ");
                    // ANGLE_8 adds nothing. ANGLE_21 ORs in DEFAULT_ORIENTATION, which the step
                    // above already set, so the value stays the same. ANGLE_34 and ANGLE_46 add
                    // the most-skewed-to-90 flag and the extremely-skewed flag. Any other value
                    // adds nothing.
                    switch (this.ActivityConfiguration.MaxSkewAngle)
                    {
                        case MaxSkewAngle.ANGLE_21:
                            barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_DEFAULT_ORIENTATION;
                            break;

                        case MaxSkewAngle.ANGLE_34:
                            barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_FORCE_MOST_SKEWED_TO_90;
                            break;

                        case MaxSkewAngle.ANGLE_46:
                            barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation |= (int)BC_Orientations.BC_EXTREMELY_SKEWED;
                            break;
                    }
                }

                debugLogger.Log("Set detection settings.");
                // These tuning values are copied from configuration without range checks, so their
                // valid ranges are whatever the reader accepts. They are applied only to groups
                // with ManualSettings, because this method is called only then.
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_LightMargin = this.ActivityConfiguration.LightMargin;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Percent = this.ActivityConfiguration.Percent;

                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ScanDistance = this.ActivityConfiguration.ScanDistance;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ScanDistBarcode = this.ActivityConfiguration.ScanDistanceBarcode;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Tolerance = this.ActivityConfiguration.Tolerance;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_MinHeight = this.ActivityConfiguration.MinimumHeight;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_MaxHeight = this.ActivityConfiguration.MaximumHeight;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_MaxNoVal = this.ActivityConfiguration.MaxGap;

                debugLogger.Log("Set Advanced search settings. {0}", this.ActivityConfiguration.AdanceSettings.ToString());
                // The advanced-mode switch is passed as 1 or 0. The three extra light margins,
                // RemovePixel and the second scan distances are copied even when the switch is 0.
                barcodeReaderInputParam.BC_AdvancedModeParam.AdvancedSearch = this.ActivityConfiguration.AdanceSettings ? 1 : 0;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_LightMargin1 = this.ActivityConfiguration.LightMargin1;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_LightMargin2 = this.ActivityConfiguration.LightMargin2;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_LightMargin3 = this.ActivityConfiguration.LightMargin3;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_RemovePixel = this.ActivityConfiguration.RemovePixel;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_ScanDistance2 = this.ActivityConfiguration.ScanDistance2;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_ScanDistBarcode2 = this.ActivityConfiguration.ScanDistanceBarcode2;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The SetGeneralSettings.
        /// </summary>
        /// <param name="barcodeReaderInputParam">The barcodeReaderInputParam<see cref="BarcodeReaderInputParam"/>.</param>
        /// <param name="item">The item<see cref="BarcodeSelection"/>.</param>
        /// <param name="image">The image<see cref="Alnonex.Taldetro.Image"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        private void SetGeneralSettings(ref BarcodeReaderInputParam barcodeReaderInputParam, BarcodeSelection item, Alnonex.Taldetro.Image image, ActivityDebugLogger debugLogger)
        {
            debugLogger.Log("GeneralSettings - barcodeType.");
            debugLogger.Log("GeneralSettings - UseDefaultParam. {0}: ", (!item.ManualSettings).ToString());
            // Selections without manual settings ask the reader to use its defaults. The caller
            // then skips SetExpertSettings, but the checksum, read area, detection mode and
            // threshold below are still applied.
            barcodeReaderInputParam.UseDefaultParam = !item.ManualSettings;

            // CheckSum is stored as a setting value and mapped to the enum each time it is used.
            // BC_NONE leaves the parameter's checksum field as it was initialized.
            if (MappingData.ToEnum<CheckSum>(this.ActivityConfiguration.CheckSum) != CheckSum.BC_NONE)
            {
                debugLogger.Log("GeneralSettings - iBC_Checksum {0}: ", this.ActivityConfiguration.CheckSum.ToString());
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Checksum = (int)MappingData.ToEnum<CheckSum>(this.ActivityConfiguration.CheckSum);
            }

            if (this.ActivityConfiguration.ReportCheckSum)
            {
                // The report flag is ORed onto whatever checksum value is present, including the
                // initial value when CheckSum is BC_NONE.
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Checksum |= (int)CheckSum.BC_REPORT_CHECKSUM;
                debugLogger.Log("GeneralSettings - ReportCheckSum {0}: ", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Checksum.ToString());
            }

            // "Full page" leaves the search region as the parameter object initialized it. Any
            // other string is mapped by GetRectAngleFromSetting; an unrecognized string yields a
            // rectangle of 0,0,0,0, which is written as it is. A null ReadArea throws here.
            if (!item.ReadArea.Equals("Full page"))
            {
                debugLogger.Log("GeneralSettings not full page ReadArea.");
                System.Drawing.Rectangle readRectangle = GetRectAngleFromSetting(item.ReadArea, image);
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_StartX = readRectangle.X;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_StartY = readRectangle.Y;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_SizeX = readRectangle.Width;
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_SizeY = readRectangle.Height;
            }

            // Only modes other than BC_MULTI are written; BC_MULTI keeps the parameter object's
            // existing ReadMultiple value.
            if (MappingData.ToEnum<DetectionMode>(this.ActivityConfiguration.DetectionMode) != DetectionMode.BC_MULTI)
            {
                barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ReadMultiple = (int)MappingData.ToEnum<DetectionMode>(this.ActivityConfiguration.DetectionMode);
                debugLogger.Log("GeneralSettings DetectionMode {0}: ", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ReadMultiple.ToString());
            }

            // With dynamic threshold off, a fixed threshold taken from ManualTreshold is used.
            // With it on, both threshold fields stay as initialized.
            if (!this.ActivityConfiguration.DynamicThreshold)
            {
                debugLogger.Log("GeneralSettings Threshold {0}, value '{1}' : ", this.ActivityConfiguration.DynamicThreshold.ToString(), this.ActivityConfiguration.ManualTreshold.ToString());
                barcodeReaderInputParam.BC_AdvancedModeParam.DynamicThreshold = 0;
                barcodeReaderInputParam.BC_AdvancedModeParam.iBC_Threshold = this.ActivityConfiguration.ManualTreshold;
            }
        }

        /// <summary>
        /// The GetRectAngleFromSetting.
        /// </summary>
        /// <param name="readArea">The readArea<see cref="string"/>.</param>
        /// <param name="image">The image<see cref="Alnonex.Taldetro.Image"/>.</param>
        /// <returns>The <see cref="System.Drawing.Rectangle"/>.</returns>
        private static System.Drawing.Rectangle GetRectAngleFromSetting(string readArea, Alnonex.Taldetro.Image image)
        {
            try
            {
                // Each area is built from integer halves of the image size. Example: a 2480×3508
                // image with "1/4 page lower right" gives X 1240, Y 1754, width 1240 and height
                // 1754. With an odd width such as 2481, both halves are 1240 wide and the
                // rightmost pixel column lies in neither.
                System.Drawing.Rectangle readRectangle = new System.Drawing.Rectangle();

                switch (readArea)
                {
                    case "1/2 page horizontal upper":
                        readRectangle.X = 0;
                        readRectangle.Y = 0;
                        readRectangle.Width = image.Width;
                        readRectangle.Height = image.Height / 2;
                        break;

                    case "1/2 page horizontal lower":
                        readRectangle.X = 0;
                        readRectangle.Y = (image.Height / 2);
                        readRectangle.Width = image.Width;
                        readRectangle.Height = image.Height / 2;
                        break;

                    case "1/2 page vertical left":
                        readRectangle.X = 0;
                        readRectangle.Y = 0;
                        readRectangle.Width = image.Width / 2;
                        readRectangle.Height = image.Height;
                        break;

                    case "1/2 page vertical right":
                        readRectangle.X = (image.Width / 2);
                        readRectangle.Y = 0;
                        readRectangle.Width = image.Width / 2;
                        readRectangle.Height = image.Height;
                        break;

                    case "1/4 page upper left":
                        readRectangle.X = 0;
                        readRectangle.Y = 0;
                        readRectangle.Width = image.Width / 2;
                        readRectangle.Height = image.Height / 2;
                        break;

                    case "1/4 page upper right":
                        readRectangle.X = (image.Width / 2);
                        readRectangle.Y = 0;
                        readRectangle.Width = image.Width / 2;
                        readRectangle.Height = image.Height / 2;
                        break;

                    case "1/4 page lower left":
                        readRectangle.X = 0;
                        readRectangle.Y = (image.Height / 2);
                        readRectangle.Width = image.Width / 2;
                        readRectangle.Height = image.Height / 2;
                        break;

                    case "1/4 page lower right":
                        readRectangle.X = (image.Width / 2);
                        readRectangle.Y = (image.Height / 2);
                        readRectangle.Width = image.Width / 2;
                        readRectangle.Height = image.Height / 2;
                        break;
                }

                return readRectangle;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The SaveBarcodeResults.
        /// </summary>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        /// <param name="page">The page<see cref="MIVONEXPage"/>.</param>
        /// <param name="barcodeReaderInputParam">The barcodeReaderInputParam<see cref="BarcodeReaderInputParam"/>.</param>
        /// <param name="BarcodeResultList">The BarcodeResultList<see cref="List{BarcodeReaderOutputParam}"/>.</param>
        /// <param name="imageBasedPageLocation">The imageBasedPageLocation<see cref="MIVONEXImageBasedPageLocation"/>.</param>
        /// <param name="configItem">The configItem<see cref="BarcodeSelection"/>.</param>
        /// <param name="pageExtension">The pageExtension<see cref="BarcodeLayer"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        private void SaveBarcodeResults(MIVONEXDocument documentToProcess, MIVONEXPage page, BarcodeReaderInputParam barcodeReaderInputParam, List<BarcodeReaderOutputParam> BarcodeResultList, MIVONEXImageBasedPageLocation imageBasedPageLocation, BarcodeSelection configItem, BarcodeLayer pageExtension, ActivityDebugLogger debugLogger)
        {
            // A null or empty list stores nothing and logs nothing.
            if (BarcodeResultList != null && BarcodeResultList.Count > 0)
            {
                // A list with exactly one entry is treated as no detection: that entry's error and
                // info messages are logged together with the requested types. For longer lists,
                // the log reports Count - 1 results.
                if (BarcodeResultList.Count == 1)
                {
                    string error = GetBarcodeErrorAndInfo(BarcodeResultList[0]);

                    string detectionType = string.Empty;
                    StringBuilder detectionTypes = new StringBuilder();
                    if (barcodeReaderInputParam.BarcodeTypeNames.Count > 0)
                    {
                        detectionTypes.Append("Type:");
                        foreach (BarcodeTypeName typeName in barcodeReaderInputParam.BarcodeTypeNames)
                        {
                            detectionTypes.Append("'" + typeName.ToString() + "' ");
                        }
                    }

                    detectionType = string.Format("No barcode detection for '{0}', Message:'{1}'", detectionTypes.ToString(), error);

                    debugLogger.Log(detectionType);
                }
                else
                {
                    debugLogger.Log("barcode results '{0}':", (BarcodeResultList.Count - 1).ToString());

                    // Only results whose type, turned back into its setting string, equals this
                    // selection's BarcodeType are kept. The remaining results belong to other
                    // selections that shared the same detection call.
                    List<BarcodeReaderOutputParam> results = BarcodeResultList.FindAll(
                                                                    delegate (BarcodeReaderOutputParam bc)
                                                                    {
                                                                        return MappingData.EnumToString(bc.BarcodeTypeName).Equals(configItem.BarcodeType);
                                                                    });

                    for (int resultId = 0; resultId < results.Count; resultId++)
                    {
                        if (results[resultId].ByteValue != null)
                        {
                            debugLogger.Log("Barcode in byteValue detected!");
                        }

                        bool isCodeValid = true;

                        // When Pattern is set, results whose BarcodeValue does not match are
                        // dropped. Regex.IsMatch finds the pattern anywhere in the value unless it
                        // is anchored: \d{4} accepts "AB1234", while ^\d{4}$ rejects it.
                        if (!string.IsNullOrWhiteSpace(configItem.Pattern) && !Regex.IsMatch(results[resultId].BarcodeValue, configItem.Pattern))
                        {
                            debugLogger.Log("The barcode '{1}' does not match to regEx '{0}'.", configItem.Pattern, results[resultId].BarcodeValue);
                            isCodeValid = false;
                        }

                        // Each valid result goes to up to three places: the optional page layer,
                        // the numbered page custom values, and either the selection's index field
                        // or a document custom value.
                        if (isCodeValid)
                        {
                            if (pageExtension != null)
                            {
                                debugLogger.Log("add Barcode to BarcodeLayer");
                                pageExtension.Barcodes.Add(this.AddResultToBarcodeLayer(results[resultId]));
                            }

                            debugLogger.Log("AddResultToDocumentPage");
                            // resultId is the result's position among the filtered results for
                            // this selection.
                            this.AddResultToDocumentPage(results[resultId], resultId, page);
                            debugLogger.Log("SetIndexField");
                            this.SetIndexField(documentToProcess, results[resultId], configItem.FieldName, imageBasedPageLocation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The GetBarcodeErrorAndInfo.
        /// </summary>
        /// <param name="barcodeResult">The barcodeResult<see cref="BarcodeReaderOutputParam"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        private static string GetBarcodeErrorAndInfo(BarcodeReaderOutputParam barcodeResult)
        {
            // Combines a result's messages into one text. Example: errors "A" and "B" with infos
            // "Barcode detected." and "X" give "Error A|B;Info:X". The plain success info is
            // always left out.
            StringBuilder errorMessages = new StringBuilder();
            if (barcodeResult.ErrorMessage.Count > 0)
            {
                errorMessages.Append("Error ");

                foreach (string error in barcodeResult.ErrorMessage)
                {
                    errorMessages.Append(error).Append("|");
                }
            }

            StringBuilder infos = new StringBuilder();
            if (barcodeResult.InfoMessage.Count > 0)
            {
                foreach (string info in barcodeResult.InfoMessage)
                {
                    if (!info.Equals("Barcode detected."))
                    {
                        infos.Append(";Info:").Append(info);
                    }
                }
            }

            string errorResult = errorMessages.ToString();
            // Removes the '|' after the last error. With no errors the string is empty and nothing
            // is cut.
            errorResult = errorResult.Length > 0 ? errorResult.Substring(0, errorResult.Length - 1) : errorResult;
            errorResult += infos.ToString();

            return errorResult;
        }

        /// <summary>
        /// The AddResultToBarcodeLayer.
        /// </summary>
        /// <param name="barcodeReaderOutputParam">The barcodeReaderOutputParam<see cref="BarcodeReaderOutputParam"/>.</param>
        /// <returns>The <see cref="MIVONEX.Extensions.TextLayer.Barcode"/>.</returns>
        private MIVONEX.Extensions.TextLayer.Barcode AddResultToBarcodeLayer(BarcodeReaderOutputParam barcodeReaderOutputParam)
        {
            try
            {
                // ByteValue is copied only when present, and the layer's default is kept
                // otherwise. StringValue is always the reader's text, even for binary codes.
                MIVONEX.Extensions.TextLayer.Barcode barcode = new MIVONEX.Extensions.TextLayer.Barcode();

                if (barcodeReaderOutputParam.ByteValue != null)
                {
                    barcode.ByteValue = barcodeReaderOutputParam.ByteValue;
                }

                barcode.StringValue = barcodeReaderOutputParam.BarcodeValue;

                // Status 0 is the only state counted as confident, the same rule that
                // SetIndexField and AddResultToDocumentPage apply.
                barcode.IsConfident = barcodeReaderOutputParam.BC_BarcodeResultType.iBC_Status == 0;
                // The result's orientation is mapped to degrees; getBarcodeOrientation decides
                // which values can be mapped.
                barcode.Angle = this.getBarcodeOrientation((BC_Orientations)barcodeReaderOutputParam.BC_BarcodeResultType.iBC_Orientation);
                barcode.BoundingRectangle = new MIVONEX.Extensions.TextLayer.Rectangle(barcodeReaderOutputParam.BC_BarcodeResultType.iBC_StartX, barcodeReaderOutputParam.BC_BarcodeResultType.iBC_StartY, barcodeReaderOutputParam.BC_BarcodeResultType.iBC_SizeX, barcodeReaderOutputParam.BC_BarcodeResultType.iBC_SizeY);
                barcode.BarcodeType = this.getBarcodeLayerBCType(barcodeReaderOutputParam.BarcodeTypeName);
                return barcode;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The getBarcodeOrientation.
        /// </summary>
        /// <param name="iBC_Orientation">The iBC_Orientation<see cref="BC_Orientations"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        private double getBarcodeOrientation(BC_Orientations iBC_Orientation)
        {
            try
            {
                double orientation = 0;
                // Only the four exact single-orientation values map to an angle. Any other value
                // gives 0, including one that carries extra flags, such as READ_90 combined with
                // DEFAULT_ORIENTATION.
                switch (iBC_Orientation)
                {
                    case BC_Orientations.BC_READ_0:
                        orientation = 0;
                        break;

                    case BC_Orientations.BC_READ_90:
                        orientation = 90;
                        break;

                    case BC_Orientations.BC_READ_180:
                        orientation = 180;
                        break;

                    case BC_Orientations.BC_READ_270:
                        orientation = 270;
                        break;
                }
                return orientation;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The getBarcodeLayerBCType.
        /// </summary>
        /// <param name="barcodeTypeName">The barcodeTypeName<see cref="BarcodeTypeName"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        private string getBarcodeLayerBCType(BarcodeTypeName barcodeTypeName)
        {
            try
            {
                string barcodeValue = null;

                // Maps the reader's type to the name stored in the barcode layer. Types without a
                // layer name, BC_NONE and any value not listed all give the same placeholder
                // string.
                switch (barcodeTypeName)
                {
                    case BarcodeTypeName.BC_INTERLEAVED25:
                        barcodeValue = "CodeInterleaved2Of5";
                        break;

                    case BarcodeTypeName.BC_CODE39:
                        barcodeValue = "Code3Of9";
                        break;

                    case BarcodeTypeName.BC_CODABAR:
                        barcodeValue = "Codabar";
                        break;

                    case BarcodeTypeName.BC_MSI:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_EAN128:
                        barcodeValue = "UCCEAN128";
                        break;

                    case BarcodeTypeName.BC_CODE93:
                        barcodeValue = "Code93";
                        break;

                    case BarcodeTypeName.BC_EAN13:
                        barcodeValue = "EAN13";
                        break;

                    case BarcodeTypeName.BC_PDF417:
                        barcodeValue = "PDF417";
                        break;

                    case BarcodeTypeName.BC_CODE128:
                        barcodeValue = "Code128";
                        break;

                    case BarcodeTypeName.BC_INDUSTRIE25:
                        barcodeValue = "CodeStandard2Of5";
                        break;

                    case BarcodeTypeName.BC_EAN8:
                        barcodeValue = "EAN8";
                        break;

                    case BarcodeTypeName.BC_DATAMATRIX:
                        barcodeValue = "Datamatrix";
                        break;

                    case BarcodeTypeName.BC_UPC_A:
                        barcodeValue = "UPCA";
                        break;

                    case BarcodeTypeName.BC_UPC_E:
                        barcodeValue = "UPCE";
                        break;

                    case BarcodeTypeName.BC_UPC_2DIG:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_CODE32:
                        barcodeValue = "IATA";
                        break;

                    case BarcodeTypeName.BC_BC412:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_KOOP_CODE:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_OCR:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_OCRB:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_PHARMA:
                        barcodeValue = "PharmaCode";
                        break;

                    case BarcodeTypeName.BC_PLESSEY:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_PATCHCODE:
                        barcodeValue = "PatchCode";
                        break;

                    case BarcodeTypeName.BC_CODE11:
                        barcodeValue = "Code11";
                        break;

                    case BarcodeTypeName.BC_QRCode:
                        barcodeValue = "QR";
                        break;

                    case BarcodeTypeName.BC_AZTEC:
                        barcodeValue = "Aztec";
                        break;

                    case BarcodeTypeName.BC_AZTEC_RUNE:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_RSS_14:
                        barcodeValue = "EAN13";
                        break;

                    case BarcodeTypeName.BC_RSS_14TRUNC:
                        barcodeValue = "GS1Databar";
                        break;

                    case BarcodeTypeName.BC_RSS_14STACKED:
                        barcodeValue = "GS1DatabarStacked";
                        break;

                    case BarcodeTypeName.BC_RSS_14STACKED_OMNIDIR:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_RSS_EXPANDED:
                        barcodeValue = "GS1DatabarExpanded";
                        break;

                    case BarcodeTypeName.BC_RSS_EXPANDED_STACKED:
                        barcodeValue = "GS1DatabarExpandedStacked";
                        break;

                    case BarcodeTypeName.BC_RSS_LTD:
                        barcodeValue = "GS1DatabarLimited";
                        break;

                    case BarcodeTypeName.BC_POSTNET:
                        barcodeValue = "PostNet";
                        break;

                    case BarcodeTypeName.BC_4_STATE_CUSTOMER:
                        barcodeValue = "RoyalMail4State";
                        break;

                    case BarcodeTypeName.BC_4_STATE:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_AU_POST:
                        barcodeValue = "AustralianPost4State";
                        break;

                    case BarcodeTypeName.BC_ANSI_39:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_MICR:
                        barcodeValue = "Unknonw";
                        break;

                    case BarcodeTypeName.BC_NONE:
                    default:
                        barcodeValue = "Unknonw";
                        break;
                }

                return barcodeValue;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The AddResultToDocumentPage.
        /// </summary>
        /// <param name="barcodeResult">The barcodeResult<see cref="BarcodeReaderOutputParam"/>.</param>
        /// <param name="resultId">The resultId<see cref="int"/>.</param>
        /// <param name="page">The page<see cref="MIVONEXPage"/>.</param>
        private void AddResultToDocumentPage(BarcodeReaderOutputParam barcodeResult, int resultId, MIVONEXPage page)
        {
            try
            {
                string bcValue = barcodeResult.BarcodeValue;
                // A binary payload replaces the reader's text; CheckBinaryValue decides how.
                bcValue = CheckBinaryValue(barcodeResult, bcValue);

                string info = GetBarcodeErrorAndInfo(barcodeResult);
                // Non-empty info gets a leading ';' so it can be appended after the State part of
                // the entry.
                info = string.IsNullOrWhiteSpace(info) ? info : ";" + info;

                // The index suffix is the number of page custom values whose key starts with
                // "Barcode". Of the three keys written here, only Barcode_n matches. The first
                // stored result therefore gets Barcode_0, BC_Value_0 and BC_Type_0, and the next
                // result on the page gets index 1, across all selections.
                int counter = page.CustomValues.Where(field => field.Key.StartsWith("Barcode")).Count();
                string state = MappingData.EnumToString((BCErrors)barcodeResult.BC_BarcodeResultType.iBC_Status);
                // Example entry: Type:'<type>';Value:'12345';State:'<status name>', followed by
                // any info text.
                page.AddCustomValue("Barcode_" + (counter).ToString(), "Type:'" + MappingData.EnumToString(barcodeResult.BarcodeTypeName) + "';Value:'" + bcValue + "';State:'" + state + "'" + info, false);
                page.AddCustomValue("BC_Value_" + (counter).ToString(), bcValue, false);
                page.AddCustomValue("BC_Type_" + (counter).ToString(), MappingData.EnumToString(barcodeResult.BarcodeTypeName), false);

                // Any non-zero status marks the whole page with BC_Suspicious set to True; later
                // good results do not remove the mark.
                if (barcodeResult.BC_BarcodeResultType.iBC_Status != 0)
                {
                    page.AddCustomValue("BC_Suspicious", "True", false);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The SetIndexField.
        /// </summary>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        /// <param name="barcodeResult">The barcodeResult<see cref="BarcodeReaderOutputParam"/>.</param>
        /// <param name="fieldName">The fieldName<see cref="string"/>.</param>
        /// <param name="imageBasedPageLocation">The imageBasedPageLocation<see cref="MIVONEXImageBasedPageLocation"/>.</param>
        private void SetIndexField(MIVONEXDocument documentToProcess, BarcodeReaderOutputParam barcodeResult, string fieldName, MIVONEXImageBasedPageLocation imageBasedPageLocation)
        {
            // Without a field name, the result is kept only in the page custom values.
            if (!string.IsNullOrWhiteSpace(fieldName))
            {
                // The first index field with exactly this name receives the value. Only when no
                // such field exists does the value go into a document custom value with that name.
                MIVONEXField indexField = documentToProcess.IndexFields.Where(field => field.FieldName == fieldName).FirstOrDefault();

                string value = barcodeResult.BarcodeValue;
                value = CheckBinaryValue(barcodeResult, value);

                if (indexField != null)
                {
                    try
                    {
                        // Validity and confidence follow the reader status. With status 0 and
                        // Percent 80, the field is valid with confidence 0.8; any other status
                        // gives invalid and 0.
                        indexField.FieldValue.SetText(value);
                        indexField.IsValid = barcodeResult.BC_BarcodeResultType.iBC_Status == 0;
                        indexField.Confidence = barcodeResult.BC_BarcodeResultType.iBC_Status == 0 ? this.ActivityConfiguration.Percent / 100d : 0;

                        // The location points to the page's media and frame, with the barcode
                        // rectangle in pixel coordinates of the image the reader saw. For PDF
                        // media, that image is the rendering whose size getPdfPage wrote into the
                        // location.
                        MIVONEXImageBasedLocation imageBasedLocation = new MIVONEXImageBasedLocation(imageBasedPageLocation.MediaId, imageBasedPageLocation.MediaFrameIndex, MIVONEXRectangle.Create(barcodeResult.BC_BarcodeResultType.iBC_StartX, barcodeResult.BC_BarcodeResultType.iBC_StartY, barcodeResult.BC_BarcodeResultType.iBC_SizeX, barcodeResult.BC_BarcodeResultType.iBC_SizeY));

                        indexField.Location = imageBasedLocation;
                    }
                    catch (Exception ex)
                    {
                        // A failure while setting the field is written to the event log as
                        // Information and is not rethrown, so the document continues and the
                        // captured-value step below still runs.
                        ConfigurationHelper.WriteEventLog(ex.Message, System.Diagnostics.EventLogEntryType.Information);
                    }
                    // Copies field values into captured values for the whole document after each
                    // field update, then returns without adding a custom value.
                    documentToProcess.AssignFieldValueAsCapturedValue();
                    return;
                }
                else
                {
                    MIVONEXCustomValue customValue = documentToProcess.CustomValues.Where(x => x.Key.Equals(fieldName)).FirstOrDefault();
                    // This runs once for each stored result of the selection, so several matches
                    // write this key several times.
                    documentToProcess.AddCustomValue(fieldName, value, false);
                }
            }
        }

        /// <summary>
        /// The CheckBinaryValue.
        /// </summary>
        /// <param name="barcodeResult">The barcodeResult<see cref="BarcodeReaderOutputParam"/>.</param>
        /// <param name="bcValue">The bcValue<see cref="string"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        private static string CheckBinaryValue(BarcodeReaderOutputParam barcodeResult, string bcValue)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            // Only a non-empty ByteValue replaces the text; null or empty bytes keep bcValue
            // unchanged.
            if (barcodeResult.ByteValue != null && barcodeResult.ByteValue.Length > 0)
            {
                bcValue = encoding.GetString(barcodeResult.ByteValue);

                // Decoding turns invalid UTF-8 into character 65533 (U+FFFD, the replacement
                // character). If that character appears, an empty string is returned. Example:
                // bytes 0x41 0x42 give "AB", and a lone 0xFF gives "".
                if (System.Text.Encoding.UTF8.GetString(barcodeResult.ByteValue).ToString().Contains(Convert.ToChar(65533)))
                {
                    bcValue = string.Empty;
                }
            }

            return bcValue;
        }

        /// <summary>
        /// The getBarcodeTypeFromSettings.
        /// </summary>
        /// <param name="barcodeReaderInputParam">The barcodeReaderInputParam<see cref="BarcodeReaderInputParam"/>.</param>
        /// <returns>The <see cref="BarcodeTypeName"/>.</returns>
        private BarcodeTypeName getBarcodeTypeFromSettings(BarcodeReaderInputParam barcodeReaderInputParam)
        {
            // The result depends only on BarcodeTypeToDetect in the configuration: that enum is
            // turned into its string and parsed as a BarcodeTypeName, so the two enums must share
            // names.
            return MappingData.ToEnum<BarcodeTypeName>(MappingData.EnumToString(this.ActivityConfiguration.BarcodeTypeToDetect));
        }

        /// <summary>
        /// The getBarcodeTypeFromExtendedSettings.
        /// </summary>
        /// <param name="barcodeReaderInputParam">The barcodeReaderInputParam<see cref="string"/>.</param>
        /// <returns>The <see cref="BarcodeTypeName"/>.</returns>
        private BarcodeTypeName getBarcodeTypeFromExtendedSettings(string barcodeReaderInputParam)
        {
            // Parses a selection's BarcodeType string into the reader's type enum;
            // SetInputParameter calls it for every type it adds.
            return MappingData.ToEnum<BarcodeTypeName>(barcodeReaderInputParam);
        }

        /// <summary>
        /// The GetImageFromPage.
        /// </summary>
        /// <param name="imageBasedPageLocation">The imageBasedPageLocation<see cref="MIVONEXImageBasedPageLocation"/>.</param>
        /// <param name="page">The page<see cref="MIVONEXPage"/>.</param>
        /// <param name="mediaToPDFCache">The mediaToPDFCache<see cref="Dictionary{Guid, PDFDocument}"/>.</param>
        /// <param name="mediaToImageDecoderCache">The mediaToImageDecoderCache<see cref="Dictionary{Guid, ImageDecoder}"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        /// <returns>The <see cref="Alnonex.Taldetro.Image"/>.</returns>
        private Alnonex.Taldetro.Image GetImageFromPage(MIVONEXImageBasedPageLocation imageBasedPageLocation, MIVONEXPage page, Dictionary<Guid, PDFDocument> mediaToPDFCache, Dictionary<Guid, ImageDecoder> mediaToImageDecoderCache, ActivityDebugLogger debugLogger)
        {
            try
            {
                Alnonex.Taldetro.Image taldetroImage = null;
                MIVONEXMedia media = imageBasedPageLocation.Media;
                // Media counts as PDF when its upper-cased extension is "PDF" or ".PDF", so dotted
                // and undotted forms match in any case. All other media go to the image decoder.
                if (media.Extension.ToUpper() == _mediaExtensionPDF || media.Extension.ToUpper() == _FileExtensionPDF)
                {
                    debugLogger.Log("Get Image from PDF :{0}", imageBasedPageLocation.Media.Name);
                    taldetroImage = this.getPdfPage(imageBasedPageLocation, mediaToPDFCache, debugLogger);
                }
                else
                {
                    debugLogger.Log("Get plain Image :{0}", imageBasedPageLocation.Media.Name);
                    taldetroImage = this.getImagePage(imageBasedPageLocation, mediaToImageDecoderCache, debugLogger);
                }

                return taldetroImage;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The getImagePage.
        /// </summary>
        /// <param name="imageBasedPageLocation">The imageBasedPageLocation<see cref="MIVONEXImageBasedPageLocation"/>.</param>
        /// <param name="mediaToImageDecoderCache">The mediaToImageDecoderCache<see cref="Dictionary{Guid, ImageDecoder}"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        /// <returns>The <see cref="Alnonex.Taldetro.Image"/>.</returns>
        private Alnonex.Taldetro.Image getImagePage(MIVONEXImageBasedPageLocation imageBasedPageLocation, Dictionary<Guid, ImageDecoder> mediaToImageDecoderCache, ActivityDebugLogger debugLogger)
        {
            try
            {
                MIVONEXMedia media = imageBasedPageLocation.Media;
                // The stream is rewound before a new decoder reads it; a cached decoder is reused
                // as it is.
                media.MediaStream.Position = 0;
                ImageDecoder imageDecoder = null;
                // Only decoders with more than one frame are cached, because only those can be
                // asked again for another page of the same media. A single-frame media gets a new
                // decoder each time.
                if (!mediaToImageDecoderCache.TryGetValue(media.ID, out imageDecoder))
                {
                    imageDecoder = new ImageDecoder(media.MediaStream);
                    if (imageDecoder.FrameCount > 1)
                    {
                        debugLogger.Log("Media added to mediaToImageDecoderCache  :{0}", media.Name);
                        mediaToImageDecoderCache.Add(media.ID, imageDecoder);
                    }
                }

                debugLogger.Log("create image from media '{0}' for MediaFrameIndex  :{1}", media.Name, imageBasedPageLocation.MediaFrameIndex.ToString());
                int frameIndex = imageBasedPageLocation.MediaFrameIndex;
                return imageDecoder.GetImageFromFrame(frameIndex);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The getPdfPage.
        /// </summary>
        /// <param name="imageBasedPageLocation">The imageBasedPageLocation<see cref="MIVONEXImageBasedPageLocation"/>.</param>
        /// <param name="mediaToPDFCache">The mediaToPDFCache<see cref="Dictionary{Guid, PDFDocument}"/>.</param>
        /// <param name="debugLogger">The debugLogger<see cref="ActivityDebugLogger"/>.</param>
        /// <returns>The <see cref="Alnonex.Taldetro.Image"/>.</returns>
        private Alnonex.Taldetro.Image getPdfPage(MIVONEXImageBasedPageLocation imageBasedPageLocation, Dictionary<Guid, PDFDocument> mediaToPDFCache, ActivityDebugLogger debugLogger)
        {
            try
            {
                Alnonex.Taldetro.Image retVal = null;
                MIVONEXMedia media = imageBasedPageLocation.Media;
                // The stream is rewound before a new PDF document reads it; a cached document is
                // reused as it is.
                media.MediaStream.Position = 0;
                PDFDocument pdfDocument = null;
                // Only PDFs with more than one page are cached. A single-page PDF is opened again
                // whenever another page refers to it.
                if (!mediaToPDFCache.TryGetValue(media.ID, out pdfDocument))
                {
                    pdfDocument = new PDFDocument(media.MediaStream);
                    if (pdfDocument.PageCount > 1)
                    {
                        debugLogger.Log("Media added to mediaToPDFCache  :{0}", media.Name);
                        mediaToPDFCache.Add(media.ID, pdfDocument);
                    }
                }

                int frameIndex = imageBasedPageLocation.MediaFrameIndex;
                // Pages smaller than 500 in both dimensions, in the PDF library's page units, are
                // rendered at 200 dpi as Bgra32. If either dimension reaches 500, the page is
                // rendered at 72 dpi and passed to GetImageFromOverSizedPdfImage, which limits its
                // declared size.
                if (pdfDocument.Pages[frameIndex].Width < 500 && pdfDocument.Pages[frameIndex].Height < 500)
                {
                    debugLogger.Log("Create image from PDF '{0}' with frameIndex  :{1}", media.Name, frameIndex.ToString());
                    PDFImage pdfImage = pdfDocument.Pages[frameIndex].CreatePageImage(PDF_DEFAULT_DPI, PDF_DEFAULT_DPI);
                    retVal = new Alnonex.Taldetro.Image(pdfImage.Pixels, pdfImage.Width, pdfImage.Height, pdfImage.DpiX, pdfImage.DpiY, pdfImage.Stride, Alnonex.Taldetro.ImagePixelFormats.Bgra32);
                    // The location is overwritten with the rendered resolution and pixel size, so
                    // coordinates later stored for index fields refer to this rendering.
                    imageBasedPageLocation.XRes = PDF_DEFAULT_DPI;
                    imageBasedPageLocation.YRes = PDF_DEFAULT_DPI;
                    imageBasedPageLocation.Height = pdfImage.Height;
                    imageBasedPageLocation.Width = pdfImage.Width;
                }
                else
                {
                    debugLogger.Log("Page from PDf '{0}' has Width & Height > 500: {1}", media.Name, frameIndex.ToString());
                    PDFImage pdfImage = pdfDocument.Pages[frameIndex].CreatePageImage(PDF_LOWEST_DPI, PDF_LOWEST_DPI);
                    retVal = this.GetImageFromOverSizedPdfImage(pdfImage);
                    imageBasedPageLocation.XRes = retVal.XResolution;
                    imageBasedPageLocation.YRes = retVal.YResolution;
                    imageBasedPageLocation.Height = retVal.Height;
                    imageBasedPageLocation.Width = retVal.Width;
                }

                if (retVal != null)
                {
                    // Every PDF rendering that is not black and white is converted to bitonal
                    // before detection. Decoded image frames are not converted.
                    if (retVal.PixelFormat.PixelFormatType != Alnonex.Taldetro.PixelFormatEnum.BlackWhite)
                    {
                        retVal = ColorConversion.ConvertToBitonal(retVal);
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The GetImageFromOverSizedPdfImage.
        /// </summary>
        /// <param name="pdfImage">The pdfImage<see cref="PDFImage"/>.</param>
        /// <returns>The <see cref="Alnonex.Taldetro.Image"/>.</returns>
        private Alnonex.Taldetro.Image GetImageFromOverSizedPdfImage(PDFImage pdfImage)
        {
            Alnonex.Taldetro.Image retVal;

            // Foreseen to cover inches into mm
            const double INCH2MM = 25.4;

            // Computes the physical size in whole millimetres from pixels and dpi, truncating any
            // fraction. Example: a 72 dpi rendering of 1190×1684 pixels measures 419×594 mm.
            int oversizedWidth = (int)(pdfImage.Width * INCH2MM / pdfImage.DpiX);
            int oversizedHeight = (int)(pdfImage.Height * INCH2MM / pdfImage.DpiY);

            if (oversizedWidth > MAX_PDF_SIZE_MM || oversizedHeight > MAX_PDF_SIZE_MM)
            {
                // When either side exceeds 400 mm, the pixels are kept but the declared dpi is
                // raised by the larger ratio. For 419×594 mm the factor is max(1.0475, 1.485) =
                // 1.485, giving about 106.9 dpi, so the long side is declared as 400 mm. No pixels
                // are resampled.
                double scaleFactor = Math.Max(oversizedWidth / Convert.ToDouble(MAX_PDF_SIZE_MM), oversizedHeight / Convert.ToDouble(MAX_PDF_SIZE_MM));
                double rescaleFactorX = pdfImage.DpiX * scaleFactor;
                double rescaleFactorY = pdfImage.DpiY * scaleFactor;
                retVal = new Alnonex.Taldetro.Image(pdfImage.Pixels, pdfImage.Width, pdfImage.Height, rescaleFactorX, rescaleFactorY, pdfImage.Stride, this.GetTaldetroPixelFormat(pdfImage.PixelFormat));
            }
            else
            {
                // Renderings within 400 mm on both sides are declared as 200 dpi, whatever dpi
                // they were rendered at. Example: 595×842 pixels at 72 dpi (209×297 mm) become an
                // image declared as 200 dpi.
                retVal = new Alnonex.Taldetro.Image(pdfImage.Pixels, pdfImage.Width, pdfImage.Height, PDF_DEFAULT_DPI, PDF_DEFAULT_DPI, pdfImage.Stride, this.GetTaldetroPixelFormat(pdfImage.PixelFormat));
            }

            return retVal;
        }

        /// <summary>
        /// The GetTaldetroPixelFormat.
        /// </summary>
        /// <param name="pDFImagePixelFormatEnum">The pDFImagePixelFormatEnum<see cref="PDFImagePixelFormatEnum"/>.</param>
        /// <returns>The <see cref="Alnonex.Taldetro.ImagePixelFormat"/>.</returns>
        private Alnonex.Taldetro.ImagePixelFormat GetTaldetroPixelFormat(PDFImagePixelFormatEnum pDFImagePixelFormatEnum)
        {
            // Formats not listed in the switch are reported as Unknown and then rejected with
            // InvalidOperationException, which stops the current document.
            Alnonex.Taldetro.ImagePixelFormat pixFormat = Alnonex.Taldetro.ImagePixelFormats.Unknown;

            switch (pDFImagePixelFormatEnum)
            {
                case PDFImagePixelFormatEnum.Bgr24:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Bgr24;
                    break;

                case PDFImagePixelFormatEnum.Bgr32:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Bgr32;
                    break;

                case PDFImagePixelFormatEnum.Bgra32:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Bgra32;
                    break;

                case PDFImagePixelFormatEnum.BlackWhite:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.BlackWhite;
                    break;

                case PDFImagePixelFormatEnum.Gray16:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Gray16;
                    break;

                case PDFImagePixelFormatEnum.Gray8:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Gray8;
                    break;

                case PDFImagePixelFormatEnum.Rgb24:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Rgb24;
                    break;

                default:
                    pixFormat = Alnonex.Taldetro.ImagePixelFormats.Unknown;
                    break;
            }

            if (pixFormat == Alnonex.Taldetro.ImagePixelFormats.Unknown)
            {
                throw new InvalidOperationException("Unknown image pixel format.");
            }

            return pixFormat;
        }

        /// <summary>
        /// The SetEndPageFromSettings.
        /// </summary>
        /// <param name="documentToProcess">The documentToProcess<see cref="MIVONEXDocument"/>.</param>
        /// <returns>The <see cref="int"/>.</returns>
        private int SetEndPageFromSettings(MIVONEXDocument documentToProcess)
        {
            int endPageIndex = -1;
            // EndPage is one-based, and 0 or less means through the last page. Example: EndPage 4
            // gives index 3; EndPage 0 gives 4 on a 5-page document and -1 on an empty one. An
            // EndPage larger than the page count is kept, which accepts every page from the start
            // index on.
            int endPage = Convert.ToInt32(this.ActivityConfiguration.EndPage);
            if (endPage > 0)
            {
                endPageIndex = endPage - 1;
                if (endPageIndex <= -1)
                {
                    endPageIndex = documentToProcess.Pages.Count - 1;
                }
            }
            else
            {
                endPageIndex = documentToProcess.Pages.Count - 1;
            }

            return endPageIndex;
        }

        /// <summary>
        /// The SetStartPageFromSettings.
        /// </summary>
        /// <returns>The <see cref="int"/>.</returns>
        private int SetStartPageFromSettings()
        {
            int startPageIndex = -1;

            // StartPage is one-based, and 0 or less means the first page. Example: StartPage 3
            // gives index 2, and StartPage 0 gives 0.
            int startPage = Convert.ToInt32(this.ActivityConfiguration.StartPage);
            if (startPage > 0)
            {
                startPageIndex = startPage - 1;
                if (startPageIndex <= -1)
                {
                    startPageIndex = 0;
                }
            }
            else
            {
                startPageIndex = 0;
            }

            return startPageIndex;
        }
    }
}
