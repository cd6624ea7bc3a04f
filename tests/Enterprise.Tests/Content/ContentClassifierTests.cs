/*
 * Tests the content classifier in two ways. Through a project with a simple module, licensing
 * stops both training and classification. Called directly on the text-processing engine, the tests
 * check feature extraction, caps, disabling and tagged training. Letters builds repeatable
 * invoice, reminder and order texts from seeded randoms and splits them into pages at form feeds.
 * It also wires a project with the three types and one module, adds word rules to a text rule
 * classifier and round-trips a project through a temporary file. TrainAlphaGamma and TrainAgain
 * train the engine on tiny fixed sets, so the resulting feature lists can be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Content;
using Xunit;
using ContentEngine = Alnonex.Taldetro.Classification.TextProcessing.ContentClassifier;

namespace Enterprise.Tests.Content
{
    /// <summary>Text documents of three types (invoices, reminders, orders), varied lines drawn from a seeded random.</summary>
    internal static class Letters
    {
        /// <summary>
        /// Type names in the same order as the rows of Lines, so an index into Types matches the
        /// type argument of Text and the positions in the array returned by Project.
        /// </summary>
        public static readonly string[] Types = { "Invoice", "Reminder", "Order" };

        /// <summary>
        /// One row of template lines per type; {0} is replaced by a random number from 100 to 9998,
        /// because the upper bound of Next is exclusive.
        /// </summary>
        private static readonly string[][] Lines =
        {
            new[] { "INVOICE", "Invoice number {0}", "Invoice date 12.03.2024", "Customer number {0}", "Item Qty Unit price Amount",
                    "Subtotal {0}.00 EUR", "VAT 19 % {0}.50 EUR", "Total amount due {0}.00 EUR", "Please transfer the total amount to our bank account",
                    "Thank you for your business" },
            new[] { "PAYMENT REMINDER", "Our invoice {0} is still unpaid", "Outstanding amount {0}.00 EUR", "We kindly ask you to settle the overdue amount",
                    "If you have already paid please disregard this reminder", "Late payment fee 5.00 EUR", "Dunning level 1", "Due since 30 days" },
            new[] { "PURCHASE ORDER", "Order number {0}", "Please deliver the following items", "Delivery address Dock 4",
                    "Requested delivery date 01.04.2024", "Quantity {0} pieces", "Please confirm this order", "Purchasing department" },
        };

        public static string Text(int type, int seed)
        {
            // For types 0 to 2 the formula seed * 7 + type never repeats, so each (type, seed)
            // pair gets its own sequence; e.g. type 1, seed 50 gives 351.
            var random = new Random(seed * 7 + type);
            var lines = new List<string> { "Sample GmbH Main Street 1 Berlin", "Dear Sir or Madam" };
            // Where and Select run lazily, so each kept line draws its number right after its keep
            // test; every line survives with probability 0.7, and the kept subset may even be
            // empty, leaving only the shared opening and closing lines.
            lines.AddRange(Lines[type].Where(l => random.NextDouble() < 0.7).Select(l => string.Format(l, random.Next(100, 9999))));
            lines.Add("Kind regards");
            // Only newlines join the lines and no form feed is produced, so Doc turns a Text
            // result into one page unless the caller appends a form feed.
            return string.Join("\n", lines);
        }

        public static Document Doc(string text, int assignedType = 0)
        {
            // The default 0 serves documents that are only classified; training documents pass the
            // ID of their type.
            var doc = new Document { AssignedDocumentTypeId = assignedType };
            // Each form feed starts a new page, so "a\fb" gives two pages and text without one
            // gives exactly one.
            foreach (string pageText in text.Split('\f'))
            {
                var page = new Page();
                page.SetPageText(pageText);
                doc.Pages.Add(page);
            }
            return doc;
        }

        /// <summary>A project with the three types and one simple module holding the classifier; returns the type IDs.</summary>
        public static int[] Project(Project project, IClassifier classifier)
        {
            // Types are added in Types order and their project IDs are returned in that order, so
            // ids[i] belongs to Types[i].
            int[] ids = Types.Select(t => project.AddDocumentType(t, null).DocTypeID).ToArray();
            IClassificationModule module = project.AddClassificationModule("content", ClassificationModuleType.SimpleClassificationModule);
            module.AbsoluteThreshold = 0.2;
            module.RelativeThreshold = 0.05;
            module.AddClassifier(classifier);
            return ids;
        }

        /// <summary>Text rules that tell the three types apart by their own words ("-word": a negative phrase).</summary>
        public static void AddRules(TextRuleClassifier classifier, int[] ids)
        {
            // Each string becomes one rule of score 1; splitting on spaces turns "invoice -unpaid"
            // into the phrase "invoice" plus the negative phrase "unpaid".
            string[][] rules = { new[] { "invoice -unpaid", "subtotal", "vat" }, new[] { "reminder", "unpaid", "overdue", "dunning", "outstanding" },
                                 new[] { "order", "delivery", "quantity", "purchasing" } };
            // Rules are added by type index, so ids must hold at least three IDs in Types order.
            for (int type = 0; type < 3; type++)
                foreach (string rule in rules[type])
                    classifier.AddTextRule(ids[type], TextRuleClassifierTests.Rule(1, rule.Split(' ')));
        }

        public static Project Reload(Project project)
        {
            // A fresh GUID in the file name keeps runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "content-" + Guid.NewGuid().ToString("N") + ".clsprj");
            project.Save(path);
            var back = new Project();
            // Loading into a new Project means every check on the result sees only what Save
            // wrote.
            back.Load(path);
            return back;
        }
    }

    // The content classifier runs under feature licence 2, for which no key is in the tree: its public training and
    // classification calls end in its licence error; the engine's work behind the check is called directly.
    public class ContentClassifierTests
    {
        [Fact]
        public void TrainingAndClassifyingThroughTheProjectEndInTheLicenceError()
        {
            var project = new Project();
            var classifier = new ContentClassifier();
            int[] ids = Letters.Project(project, classifier);
            var trainingSet = new DocumentSet();
            for (int type = 0; type < 3; type++)
                trainingSet.AddDocument(Letters.Doc(Letters.Text(type, 0), ids[type]));

            // Activation with these arguments is expected to fail, so the project reports missing
            // licences before training is tried.
            Assert.False(classifier.ActivateClassifierLicense("user", "company", "", "1", "2"));
            Assert.False(project.HasAllLicensesActivated());
            // Training surfaces the licence failure as an exception whose message is compared
            // exactly.
            Assert.Equal("The content classifier has no valid license.", Assert.ThrowsAny<Exception>(() => project.TrainClassification(trainingSet)).Message);
            Document letter = Letters.Doc(Letters.Text(0, 1));
            project.ClassifyDocument(letter); // the project keeps a classification error in the result
            // Classification does not throw, and the message only has to begin with the licence
            // text, so more detail may follow.
            Assert.StartsWith("The content classifier has no valid license.", letter.ClassificationResult.ErrorMessage);
        }

        [Fact]
        public void TaggedTrainingUsesTheChosenPagesTheFilterTextAndSkipsIgnoredTypes()
        {
            var set = new TaggedTrainingSet();
            // Every default tag below is set for this one revision's ID.
            int revision = set.IncrementRevision("initial", false, false).ID;
            for (int type = 0; type < 3; type++)
                for (int seed = 0; seed < 3; seed++)
                {
                    // the second page's words are never trained: only the first page is chosen
                    var tagged = new TaggedTrainingDocument(Letters.Doc(Letters.Text(type, seed) + "\fappendix" + type), type + "-" + seed, true);
                    // Tags use type + 1, giving type IDs 1 to 3 independent of any project; ID 3
                    // (orders) is the one ignored below.
                    tagged.SetDefaultTag(type + 1, revision);
                    set.AddTrainingDocument(tagged);
                }
            // StartPages 1 with EndPages 0 selects only the first page of each document, which
            // keeps the appended page out of training.
            var settings = new ClassifierTrainingSettings { StartPages = 1, EndPages = 0 };
            settings.IgnoredDocumentTypes.Add(3);
            var classifier = new ContentEngine();

            classifier.TrainTaggedSet(set, settings, new DefaultContentFilter());

            // The ignored type gets no features at all.
            Assert.Equal(0, classifier.GetFeatureCount(3));
            // Features of type 1 (invoices) are listed, and none may come from the appended
            // second-page word.
            IEnumerable<string> features = Enumerable.Range(0, classifier.GetFeatureCount(1)).Select(i => classifier.GetFeature(1, i).FeatureString);
            Assert.DoesNotContain(features, f => f.StartsWith("appendix"));
            // A reminder text with an untrained seed must rank tag ID 2 first.
            ClassificationResult result = classifier.ScorePage(Letters.Doc(Letters.Text(1, 50)), 0);
            Assert.Equal(2, result.GetSortedResults()[0].DocumentTypeId);
        }

        [Fact]
        public void FilterTextOfAPageTaggedWholeIsThePageText()
        {
            var tagged = new TaggedTrainingDocument(Letters.Doc("first page\fsecond page"), "d", true);
            // As the assertions show, the first tag yields all of page 0, and the second yields
            // only "second", the first six characters of page 1.
            tagged.ReplaceAllTags(new List<ITrainingTag> { new XmlDocumentTag(1, 0, -1, 0, 0), new XmlDocumentTag(1, 0, 6, 1, 0) });

            var filter = new DefaultContentFilter();

            Assert.Equal("first page", filter.FilterPageText(tagged, 0).Trim());
            Assert.Equal("second", filter.FilterPageText(tagged, 1).Trim());
        }

        private static ContentEngine TrainAlphaGamma(Action<ContentEngine> settings)
        {
            var classifier = new ContentEngine();
            // Settings are applied before training, because the extracted features depend on them.
            settings(classifier);
            var set = new DocumentSet();
            // Type 1 gets "alpha beta common" twice, and "common" also occurs in type 2, so
            // "common" is less selective than alpha or beta.
            set.AddDocument(Letters.Doc("alpha beta common", 1));
            set.AddDocument(Letters.Doc("alpha beta common", 1));
            set.AddDocument(Letters.Doc("gamma delta common", 2));
            classifier.TrainDocumentSet(set);
            return classifier;
        }

        private static string[] Features(ContentEngine classifier, int docType)
        {
            // Sorting makes the comparison independent of the order in which GetFeature returns
            // features.
            return Enumerable.Range(0, classifier.GetFeatureCount(docType)).Select(i => classifier.GetFeature(docType, i).FeatureString).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// With two words per feature and lengths 3 to 40, bigrams join the unigrams: "common"
        /// falls under entropy 0.2, but "beta common" stays. One word per feature leaves alpha and
        /// beta. Lengths 5 to 10 drop "beta" (4 chars) and "beta common" (11 chars) but keep
        /// "alpha" (5) and "alpha beta" (10). Entropy 0 lets "common" back in.
        /// </summary>
        [Theory]
        [InlineData(2, 3, 40, 0.2, "alpha|alpha beta|beta|beta common")]
        [InlineData(1, 3, 40, 0.2, "alpha|beta")]
        [InlineData(2, 5, 10, 0.2, "alpha|alpha beta")]
        [InlineData(1, 3, 40, 0.0, "alpha|beta|common")]
        public void FeaturesAreWordNGramsWithinTheLengthsAndSelectiveEnough(int maxWords, int minLength, int maxLength, double minEntropy, string expected)
        {
            ContentEngine classifier = TrainAlphaGamma(c =>
            {
                c.MaxWordsPerFeature = maxWords;
                c.MinFeatureLength = minLength;
                c.MaxFeatureLength = maxLength;
                c.MinFeatureEntropy = minEntropy;
            });

            Assert.Equal(expected.Split('|'), Features(classifier, 1));
        }

        [Fact]
        public void FeatureCountAndSavedStringsAreCappedPerType()
        {
            // Three features are kept per type, and only the first of them keeps its string.
            ContentEngine classifier = TrainAlphaGamma(c => { c.MaxFeaturesPerDocType = 3; c.MaxSavedFeatureStringsPerDocType = 1; });

            Assert.Equal(3, classifier.GetFeatureCount(1));
            Assert.NotNull(classifier.GetFeature(1, 0).FeatureString);
            // Index 2 is past the single saved string, so its string is null, while its weight
            // must not exceed that of feature 0.
            Assert.Null(classifier.GetFeature(1, 2).FeatureString);
            Assert.True(classifier.GetFeature(1, 0).FeatureWeight >= classifier.GetFeature(1, 2).FeatureWeight);
        }

        [Fact]
        public void DisabledFeatureNoLongerCountsIsNotRetrainedAndSurvivesSaveAndLoad()
        {
            // Unigrams only; as the later checks show, the defaults leave type 1 just "alpha" and
            // "beta", which the Range(0, 2) lookup relies on.
            ContentEngine classifier = TrainAlphaGamma(c => c.MaxWordsPerFeature = 1);
            Document alpha = Letters.Doc("alpha");
            // The hash identifies the feature for DisableFeature, IsFeatureDisabled and
            // EnableFeature.
            int hash = Enumerable.Range(0, 2).Select(i => classifier.GetFeature(1, i)).Single(f => f.FeatureString == "alpha").HashValue;
            Assert.True(classifier.ScorePage(alpha, 0).GetIndexedResults()[1].Confidence > 0);

            classifier.DisableFeature(hash);
            var xml = new MemoryStream();
            var data = new MemoryStream();
            // Save writes two streams, and Load takes them in the same order from fresh streams
            // that start at position 0.
            classifier.Save(xml, data);
            var loaded = new ContentEngine();
            loaded.Load(new MemoryStream(xml.ToArray()), new MemoryStream(data.ToArray()));

            foreach (ContentEngine c in new[] { classifier, loaded })
            {
                Assert.True(c.IsFeatureDisabled(hash));
                Assert.Equal("alpha", c.GetDisabledFeature(0).FeatureString);
                // A disabled feature contributes nothing, so a page holding only "alpha" scores 0
                // for type 1.
                Assert.Equal(0, c.ScorePage(alpha, 0).GetIndexedResults()[1].Confidence);
                // Scores on other words must match the original engine, so disabling touches only
                // the one feature and the loaded copy scores the same.
                Assert.Equal(classifier.ScorePage(Letters.Doc("beta gamma"), 0).GetIndexedResults().Select(r => r.Confidence),
                    c.ScorePage(Letters.Doc("beta gamma"), 0).GetIndexedResults().Select(r => r.Confidence));
            }
            // Retraining skips the disabled feature, leaving only "beta"; after enabling it,
            // retraining brings "alpha" back.
            Assert.Equal(new[] { "beta" }, Features(TrainAgain(classifier), 1));
            classifier.EnableFeature(hash);
            Assert.Equal(new[] { "alpha", "beta" }, Features(TrainAgain(classifier), 1));
        }

        private static ContentEngine TrainAgain(ContentEngine classifier)
        {
            var set = new DocumentSet();
            // One document per type here, whereas TrainAlphaGamma gives type 1 two.
            set.AddDocument(Letters.Doc("alpha beta common", 1));
            set.AddDocument(Letters.Doc("gamma delta common", 2));
            classifier.TrainDocumentSet(set);
            return classifier;
        }
    }
}
