/*
 * Tests how a classification project turns classifier scores into a final document type. This
 * covers absolute, relative and per-type thresholds, the parent/child hierarchy, negative phrases,
 * redirection and the default result. It also tests document sets with cancellation, page sequence
 * rules, document separation and custom extension hooks. ScoreClassifier reads its scores straight
 * from the page text, so each theory row states the raw result in a single string.
 * LoggingExtension is loaded through AddScriptingDll and writes every hook call into a list kept
 * in the AppDomain. StartPageSeparator is handed to the project to split a page stack. The tests
 * compare the logged lines and the split flags with the expected order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Content;
using Enterprise.Tests.Content;
using Xunit;
using static Alnonex.Taldetro.Classification.ClassificationStatus;

namespace Enterprise.Tests.Classification
{
    /// <summary>Reads its result from the page text: "2:0.8 !1:0.9" is type 2 at 0.8 and type 1 at 0.9 with a negative phrase.</summary>
    internal class ScoreClassifier : TextRuleClassifier, IClassifier
    {
        /// <summary>
        /// Every token of the page text adds one indexed result. For example, "2:0.8 !1:0.9" gives
        /// type 2 at 0.8 with HasConfidence, and type 1 at 0.9 with HasConfidence and
        /// HasNegativePhrase.
        /// </summary>
        ClassificationResult IClassifier.ClassifyPage(Document doc, int pageIndex)
        {
            var result = new ClassificationResult(1);
            foreach (string score in doc.Pages[pageIndex].GetPageText().Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = score.TrimStart('!').Split(':');
                // The '!' is trimmed before splitting but still checked on the untrimmed token.
                // InvariantCulture makes "0.8" parse the same way under any thread culture.
                result.SetIndexedResult(int.Parse(parts[0]), double.Parse(parts[1], CultureInfo.InvariantCulture), HasConfidence | (score[0] == '!' ? HasNegativePhrase : None));
            }
            return result;
        }
    }

    /// <summary>The custom extension: AddScriptingDll loads this test assembly and creates its first exported class per event
    /// interface. It logs into the AppDomain (the loaded copy has statics of its own) and, given a document type name as
    /// init parameter, replaces the document's result after classification.</summary>
    public class LoggingExtension : IDocumentClassificationEvents, IPageClassificationEvents, IDocumentStructuringEvents
    {
        private string _typeName;
        /// <summary>
        /// The list is looked up by name in the AppDomain data. A test must call
        /// SetData("cls-hooks", list) before any hook fires, because the cast and Add need that
        /// list to be there.
        /// </summary>
        private static void Log(string line) { ((List<string>)AppDomain.CurrentDomain.GetData("cls-hooks")).Add(line); }
        public void Initialize(string parameters) { _typeName = parameters; }
        public void BeforeClassification(Document doc, ClassificationEventArg arg) { Log("before"); }
        public void AfterClassification(Document doc, ClassificationEventArg arg)
        {
            Log("after " + arg.CurrentClassificationResult);
            // With no init parameter the result is left as classified. With a type name such as
            // "Order", the final result is replaced with that type at 0.99.
            if (!string.IsNullOrEmpty(_typeName))
                arg.SetClassificationResult(_typeName, 0.99, true);
        }
        /// <summary>
        /// The log prefixes show which interface made the call. The tests expect "beforePage" and
        /// "afterPage" during ClassifyDocument, and "page before" and "page after" from the
        /// explicit IPageClassificationEvents methods during ClassifyPages.
        /// </summary>
        public void BeforePageClassification(Document doc, int pageIndex, ClassificationEventArg arg) { Log("beforePage " + pageIndex); }
        public void AfterPageClassification(Document doc, int pageIndex, ClassificationEventArg arg) { Log("afterPage " + pageIndex + " " + arg.CurrentClassificationResult); }
        void IPageClassificationEvents.BeforePageClassification(Document doc, int pageIndex, ClassificationEventArg arg) { Log("page before " + pageIndex); }
        void IPageClassificationEvents.AfterPageClassification(Document doc, int pageIndex, ClassificationEventArg arg) { Log("page after " + pageIndex + " " + arg.CurrentClassificationResult); }
        /// <summary>
        /// The page type is appended after the index. The test compares only the first seven
        /// characters, such as "split 0".
        /// </summary>
        public void AfterPageSplit(Document doc, int pageIndex, PageSplitEventArg arg) { Log("split " + pageIndex + " " + arg.CurrentPageType); }
        /// <summary>
        /// These overloads take a ClassificationStructuringEventArg and are the hooks the
        /// structuring test counts as "separation after".
        /// </summary>
        public void BeforePageClassification(Document doc, int pageIndex, ClassificationStructuringEventArg arg) { Log("separation before " + pageIndex); }
        public void AfterPageClassification(Document doc, int pageIndex, ClassificationStructuringEventArg arg) { Log("separation after " + pageIndex); }
    }

    /// <summary>A separator handed in by the caller: a page starts a document when the project calls it a start or single page of a type.</summary>
    internal class StartPageSeparator : ISeparator
    {
        public string SeparatorType => "StartPageSeparator";
        public string SeparatorDisplayName => SeparatorType;
        public int LicenseID => 0;
        /// <summary>
        /// The separator does not train, needs no licence, and stores nothing. Its only behaviour
        /// is in StructureDocument.
        /// </summary>
        public bool SupportsTraining() => false;
        public bool RequiresLicenseActivation() => false;
        public bool ActivateSeparatorLicense(string username, string company, string expirationDate, string checksum1, string checksum2) => false;
        public bool VerifyLicenseActivation() => true;
        public void Clear() { }
        public void TrainStructuring(TaggedTrainingSet trainingSet, IPageClassifier pageClassifier, int maxDocumentTypeID, SeparationProgressCallback progressCallback) { }
        public void SetDocumentTypePageCount(int documentTypeID, PageCountMode pageCountMode, int minPageCount, int maxPageCount) { }
        public void Save(Stream xmlPropertyStream, Stream binaryDataStream) { }
        public void Load(Stream xmlPropertyStream, Stream binaryDataStream) { }

        public void StructureDocument(Document doc, IPageClassifier pageClassifier, IOCROnDemand ocrCallback, SeparationProgressCallback progressCallback)
        {
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                // FirstOrDefault gives null for a page with no results at all, which then counts
                // as no split.
                ClassificationResultItem best = pageClassifier.ClassifyPage(doc, i, ocrCallback).GetSortedResults().FirstOrDefault();
                // A page starts a new part only when its best result has a confidence above zero
                // and the project maps that type to a start page or a single page. Otherwise
                // SplitBeforePage is set to false, so earlier flags are overwritten.
                doc.Pages[i].SplitBeforePage = best != null && best.Confidence > 0
                    && pageClassifier.GetPageTypeFromPageTypeID(best.DocumentTypeId) is PageType.StartPageType or PageType.SinglePageType;
            }
        }
    }

    public class ClassifyTests
    {
        [Theory]
        // below the absolute threshold, or two unrelated types within the relative threshold: the default result
        [InlineData("1:0.2 4:0.3", false, "Other", IsFinalResult | DefaultClassificationResult, true)]
        [InlineData("4:0.8 5:0.75", false, "Other", IsFinalResult | DefaultClassificationResult, true)]
        // two children within the relative threshold: their parent stands in for them
        [InlineData("2:0.8 3:0.75", false, "Mail", IsFinalResult | IsReplacingCompetingChildren | Virtual, true)]
        // a child close to its parent replaces it
        [InlineData("1:0.9 2:0.85", false, "Invoice", HasConfidence | IsFinalResult | IsReplacingParent, true)]
        // Memo is redirected to Order
        [InlineData("5:0.8", false, "Order", IsFinalResult | RedirectionTarget, true)]
        // a negative phrase drops Mail and its children; Order is below its own document type threshold
        [InlineData("!1:0.9 2:0.95 4:0.6", false, "Order", HasConfidence | IsFinalResult, false)]
        // subtree evaluation goes on below Mail with the subtree's lower threshold
        [InlineData("1:0.9 3:0.4", true, "Reminder", HasConfidence | IsFinalResult | SubtreeThresholdsApplied, true)]
        public void EvaluationAppliesThresholdsHierarchyNegativesRedirectionAndDefault(string scores, bool subtree, string type, ClassificationStatus final, bool confident)
        {
            // The inline data relies on type ids being given out in the order the types are added:
            // Mail 1, Invoice 2, Reminder 3, Order 4, Memo 5. Other is added last and made the
            // default.
            var project = new Project();
            DocumentType mail = project.AddDocumentType("Mail", null);
            project.AddDocumentType("Invoice", mail);
            project.AddDocumentType("Reminder", mail);
            DocumentType order = project.AddDocumentType("Order", null);
            project.AddDocumentType("Memo", null).RedirectionDocumentTypeID = order.DocTypeID;
            project.DefaultClassificationResult = project.AddDocumentType("Other", null).DocTypeID;
            mail.EnableReplacingCompetingChildren = true;
            mail.DoSubtreeEvaluation = subtree;
            // The subtree threshold of 0.3 lies below the module's absolute threshold of 0.5. It
            // matters only in the subtree row, where Reminder at 0.4 still passes.
            mail.SubtreeContentAbsoluteTreshold = 0.3;
            // Order needs 0.7 for a confident result. In the negative-phrase row, Order at 0.6
            // passes the module threshold of 0.5 and becomes the final result, but with confident
            // false.
            order.TextDocumentTypeThreshold = 0.7;
            project.AddClassificationModule("empty", ClassificationModuleType.ParallelClassificationModule); // no classifier: passed over
            IClassificationModule module = project.AddClassificationModule("scores", ClassificationModuleType.SimpleClassificationModule);
            module.AbsoluteThreshold = 0.5;
            // A relative threshold of 0.1 means two results within 0.1 of each other compete. For
            // example, 0.8 and 0.75 differ by 0.05, which yields the default type for unrelated
            // types or the parent for two children.
            module.RelativeThreshold = 0.1;
            module.AddClassifier(new ScoreClassifier());
            // The score string is placed in the page text, which is where ScoreClassifier reads
            // it.
            Document doc = Letters.Doc(scores);

            project.ClassifyDocument(doc);

            Assert.Equal(type, doc.ClassifiedDocumentType);
            Assert.Equal(confident, doc.IsConfidentClassification);
            // Exactly one indexed result may carry IsFinalResult, and it must match the document's
            // classified type id.
            ClassificationResultItem item = Assert.Single(doc.ClassificationResult.GetIndexedResults(), i => i.ClassificationStatus.HasFlag(IsFinalResult));
            Assert.Equal(final, item.ClassificationStatus);
            Assert.Equal(doc.ClassifiedDocumentTypeId, item.DocumentTypeId);
        }

        private static Project TrainedLetters(out int[] ids)
        {
            var project = new Project();
            var classifier = new TextRuleClassifier();
            ids = Letters.Project(project, classifier);
            Letters.AddRules(classifier, ids);
            return project;
        }

        [Fact]
        public void DocumentSetRaisesDocumentClassifiedUntilCancelledAndClassifyPagesAppliesSequenceRules()
        {
            int[] ids;
            Project project = TrainedLetters(out ids);
            var set = new DocumentSet();
            for (int type = 0; type < 3; type++)
                set.AddDocument(Letters.Doc(Letters.Text(type, 50 + type), ids[type]));
            var events = new List<ClassificationResult>();
            // The handler sees results in set order and cancels at the second event. The third
            // document is never classified and keeps type id 0.
            project.DocumentClassified += (s, e) => { events.Add(e.Result); e.Cancel = events.Count == 2; };

            project.ClassifyDocumentSet(set);

            List<Document> docs = set.GetAllDocuments();
            Assert.Equal(new[] { ids[0], ids[1], 0 }, docs.Select(d => d.ClassifiedDocumentTypeId));
            Assert.Equal(docs.Take(2).Select(d => d.ClassificationResult), events);

            // an unclassifiable page after a reminder page belongs to the reminder
            var rule = new PageSequenceRule { CurrentPageValue = 0, ReplacementValue = ids[1] };
            rule.SetPreviousPageValues(new[] { ids[1] });
            project.PageSequenceValidation.AddPageSequenceRule(rule);
            // The "\f" character separates pages. The third page, "zzz qqq", matches no rule and
            // gets 0, and the rule above then replaces it with Reminder because the page before it
            // is a Reminder.
            Document stack = Letters.Doc(Letters.Text(0, 60) + "\f" + Letters.Text(1, 61) + "\fzzz qqq\f" + Letters.Text(2, 62));
            project.ClassifyPages(stack);
            Assert.Equal(new[] { "Invoice", "Reminder", "Reminder", "Order" }, stack.Pages.Select(p => p.ClassifiedDocumentType));
            // The replacement is marked with PageIsPageSequenceReplacement on the page's final
            // result, so it can be told apart from a classified page.
            Assert.True(stack.Pages[2].DocumentClassificationResult.GetFinalResult().ClassificationStatus.HasFlag(PageIsPageSequenceReplacement));
        }

        private static string TwoPages(int type, int seed)
        {
            // The second page carries no letter text, so no rule gives it a type. The structuring
            // test relies on this for its continuation pages.
            return Letters.Text(type, seed) + "\fPage 2 of 2 terms and conditions";
        }

        [Fact]
        public void HandedInSeparatorSplitsAtStartPagesFiresStructuringHooksAndPartsAreClassifiedAlsoAfterReload()
        {
            var log = new List<string>();
            // The log must be registered before AddScriptingDll loads the extension, because every
            // hook writes into this list.
            AppDomain.CurrentDomain.SetData("cls-hooks", log);
            var project = new Project();
            int[] ids = Letters.Types.Select(t => project.AddDocumentType(t, null).DocTypeID).ToArray();
            IClassificationModule module = project.AddClassificationModule("content", ClassificationModuleType.ParallelClassificationModule);
            // A low module threshold of 0.1 lets the text rules' scores count as results for the
            // separator's confidence test.
            module.AbsoluteThreshold = 0.1;
            var classifier = new TextRuleClassifier();
            module.AddClassifier(classifier);
            Letters.AddRules(classifier, ids);
            project.SetDocumentSeparator(new StartPageSeparator());
            // Registering the factory under the name SeparatorType returns lets the reloaded
            // project in the loop below recreate the separator.
            ClassifierFactory.RegisterSeparatorFactory("StartPageSeparator", () => new StartPageSeparator());
            project.AddScriptingDll(typeof(LoggingExtension).Assembly.Location, false, false);
            // The training set holds twelve two-page documents, four for each of the three letter
            // types, all tagged with their type at the one revision.
            var set = new TaggedTrainingSet();
            int revision = set.IncrementRevision("initial", false, false).ID;
            for (int type = 0; type < 3; type++)
                for (int seed = 0; seed < 4; seed++)
                {
                    var tagged = new TaggedTrainingDocument(Letters.Doc(TwoPages(type, seed)), type + "-" + seed, true);
                    tagged.SetDefaultTag(ids[type], revision);
                    set.AddTrainingDocument(tagged);
                }
            project.TrainClassification(set);

            // The same checks run on the trained project and on a copy of it after reload, so
            // training, separator and extension must all survive persistence.
            foreach (Project p in new[] { project, Letters.Reload(project) })
            {
                log.Clear();
                // The five pages are: Invoice, a continuation page, Reminder, a continuation page,
                // and a one-page Order.
                Document stack = Letters.Doc(TwoPages(0, 70) + "\f" + TwoPages(1, 71) + "\f" + Letters.Text(2, 72));
                p.StructureDocument(stack);

                Assert.True(p.IsTrainedWithDocumentStructuring);
                // Splits fall exactly at the three letter pages, giving three parts.
                Assert.Equal(new[] { true, false, true, false, true }, stack.Pages.Select(page => page.SplitBeforePage));
                // Continuation pages keep type id 0, because only the start page of each part
                // carries its type.
                Assert.Equal(new[] { ids[0], 0, ids[1], 0, ids[2] }, stack.Pages.Select(page => page.ClassifiedDocumentTypeId));
                Assert.Equal(5, log.Count(l => l.StartsWith("separation after")));
                Assert.Equal(new[] { "split 0", "split 1", "split 2", "split 3", "split 4" }, log.Where(l => l.StartsWith("split")).Select(l => l.Substring(0, 7)));
                // Only three document-level "after" lines appear, one for each part, in page
                // order.
                Assert.Equal(new[] { "after Invoice", "after Reminder", "after Order" }, log.Where(l => l.StartsWith("after ")));
            }
        }

        [Fact]
        public void ProjectWhoseFolderScriptingDllIsMissingStillClassifies()
        {
            int[] ids;
            Project project = TrainedLetters(out ids);
            string path = Path.Combine(ClsFiles.NewDir(), "project.clsprj");
            project.Save(path);
            // The extension is added only after the first save. The project is then saved again,
            // so the second save includes the extension entry.
            project.AddScriptingDll(typeof(LoggingExtension).Assembly.Location, false, true);
            project.Save(path);
            // This removes the CustomExtension folder beside the project file, so the extension
            // the saved project refers to is no longer there when it is loaded.
            Directory.Delete(Path.Combine(Path.GetDirectoryName(path), "CustomExtension"), true);
            var back = new Project();
            back.Load(path);
            Document invoice = Letters.Doc(Letters.Text(0, 80));

            back.ClassifyDocument(invoice);

            Assert.Equal("Invoice", invoice.ClassifiedDocumentType);
        }

        [Fact]
        public void ScriptingDllHooksFireAroundClassificationAndReplaceTheResultUntilDisabled()
        {
            var log = new List<string>();
            AppDomain.CurrentDomain.SetData("cls-hooks", log);
            int[] ids;
            Project project = TrainedLetters(out ids);
            ScriptingInfo info = project.AddScriptingDll(typeof(LoggingExtension).Assembly.Location, false, false);
            // With "Order" as init parameter, AfterClassification replaces whatever was classified
            // with Order at 0.99.
            project.CustomExtensionInitParameter = "Order";
            Document invoice = Letters.Doc(Letters.Text(0, 80));

            project.ClassifyDocument(invoice);

            Assert.Equal(typeof(LoggingExtension).FullName, info.DocumentScriptingClass);
            // The text rules classify the document as Invoice before the hook replaces it. The log
            // therefore still shows Invoice, while the document ends up as Order.
            Assert.Equal(new[] { "before", "beforePage 0", "afterPage 0 Invoice", "after Invoice" }, log);
            Assert.Equal("Order", invoice.ClassifiedDocumentType);
            Assert.Equal(0.99, invoice.ClassificationResult.GetFinalResult().Confidence);

            log.Clear();
            project.ClassifyPages(Letters.Doc(Letters.Text(0, 80) + "\f" + Letters.Text(1, 81)));
            // each page is classified as a one-page document, then every page is shown once more
            Assert.Equal(new[] { "page before 0", "page after 0 Invoice", "page before 0", "page after 0 Reminder", "page after 0 Invoice", "page after 1 Reminder" }, log);

            // The project is reloaded while scripting is still enabled. Disabling scripting on the
            // original afterwards leaves the reloaded copy's hooks active, as the last assertion
            // shows.
            Project reloaded = Letters.Reload(project);
            project.DisableScripting();
            // The same document object is classified again. Each call overwrites its result, so
            // the type follows whether scripting is on.
            project.ClassifyDocument(invoice);
            Assert.Equal("Invoice", invoice.ClassifiedDocumentType);
            project.EnableScripting();
            project.ClassifyDocument(invoice);
            Assert.Equal("Order", invoice.ClassifiedDocumentType);
            reloaded.ClassifyDocument(invoice);
            Assert.Equal("Order", invoice.ClassifiedDocumentType);
        }
    }
}
