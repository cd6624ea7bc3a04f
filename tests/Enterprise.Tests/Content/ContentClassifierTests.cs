using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Content;
using Xunit;

namespace Enterprise.Tests.Content
{
    /// <summary>Text documents of three types (invoices, reminders, orders), varied lines drawn from a seeded random.</summary>
    internal static class Letters
    {
        public static readonly string[] Types = { "Invoice", "Reminder", "Order" };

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
            var random = new Random(seed * 7 + type);
            var lines = new List<string> { "Sample GmbH Main Street 1 Berlin", "Dear Sir or Madam" };
            lines.AddRange(Lines[type].Where(l => random.NextDouble() < 0.7).Select(l => string.Format(l, random.Next(100, 9999))));
            lines.Add("Kind regards");
            return string.Join("\n", lines);
        }

        public static Document Doc(string text, int assignedType = 0)
        {
            var doc = new Document { AssignedDocumentTypeId = assignedType };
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
            int[] ids = Types.Select(t => project.AddDocumentType(t, null).DocTypeID).ToArray();
            IClassificationModule module = project.AddClassificationModule("content", ClassificationModuleType.SimpleClassificationModule);
            module.AbsoluteThreshold = 0.2;
            module.RelativeThreshold = 0.05;
            module.AddClassifier(classifier);
            return ids;
        }

        public static Project Reload(Project project)
        {
            string path = Path.Combine(Path.GetTempPath(), "content-" + Guid.NewGuid().ToString("N") + ".clsprj");
            project.Save(path);
            var back = new Project();
            back.Load(path);
            return back;
        }
    }

    public class ContentClassifierTests
    {
        [Fact]
        public void ProjectTrainsSavesReloadsAndClassifiesUnseenLetters()
        {
            var project = new Project();
            var classifier = new ContentClassifier();
            int[] ids = Letters.Project(project, classifier);
            var trainingSet = new DocumentSet();
            for (int type = 0; type < 3; type++)
                for (int seed = 0; seed < 4; seed++)
                    trainingSet.AddDocument(Letters.Doc(Letters.Text(type, seed), ids[type]));
            int trained = 0;
            project.DocumentTrained += (s, e) => trained++;

            project.TrainClassification(trainingSet);
            Project reloaded = Letters.Reload(project);

            Assert.Equal(12, trained);
            Assert.Equal("ContentClassifier", reloaded.ClassificationModules[0].Classifiers[0].ClassifierType);
            for (int type = 0; type < 3; type++)
            {
                Document unseen = Letters.Doc(Letters.Text(type, 100 + type));
                Document unseenAgain = Letters.Doc(Letters.Text(type, 100 + type));
                project.ClassifyDocument(unseen);
                reloaded.ClassifyDocument(unseenAgain);
                Assert.Equal(Letters.Types[type], unseen.ClassifiedDocumentType);
                Assert.True(unseen.IsConfidentClassification);
                Assert.Equal(unseen.ClassificationResult.GetFinalResult().Confidence, unseenAgain.ClassificationResult.GetFinalResult().Confidence);
                Assert.Equal(ids[type], unseenAgain.ClassifiedDocumentTypeId);
            }
        }

        [Fact]
        public void TaggedTrainingUsesTheChosenPagesTheFilterTextAndSkipsIgnoredTypes()
        {
            var set = new TaggedTrainingSet();
            int revision = set.IncrementRevision("initial", false, false).ID;
            for (int type = 0; type < 3; type++)
                for (int seed = 0; seed < 3; seed++)
                {
                    // the second page's words are never trained: only the first page is chosen
                    var tagged = new TaggedTrainingDocument(Letters.Doc(Letters.Text(type, seed) + "\fappendix" + type), type + "-" + seed, true);
                    tagged.SetDefaultTag(type + 1, revision);
                    set.AddTrainingDocument(tagged);
                }
            var settings = new ClassifierTrainingSettings { StartPages = 1, EndPages = 0 };
            settings.IgnoredDocumentTypes.Add(3);
            var classifier = new ContentClassifier();

            classifier.BatchTraining(set, settings, new DefaultContentFilter());

            Assert.Equal(0, classifier.GetFeatureCount(3));
            IEnumerable<string> features = Enumerable.Range(0, classifier.GetFeatureCount(1)).Select(i => classifier.GetFeature(1, i).FeatureString);
            Assert.DoesNotContain(features, f => f.StartsWith("appendix"));
            ClassificationResult result = classifier.ClassifyPage(Letters.Doc(Letters.Text(1, 50)), 0);
            Assert.Equal(2, result.GetSortedResults()[0].DocumentTypeId);
        }

        [Fact]
        public void AutoOptimizeReplacesStarvedParametersByBetterOnes()
        {
            var set = new TaggedTrainingSet();
            int revision = set.IncrementRevision("initial", false, false).ID;
            for (int type = 0; type < 3; type++)
                for (int seed = 0; seed < 6; seed++)
                {
                    Document doc = Letters.Doc(Letters.Text(type, seed));
                    doc.Filename = type + "-" + seed; // the splitter saves and reloads the set
                    var tagged = new TaggedTrainingDocument(doc, doc.Filename, true);
                    tagged.SetDefaultTag(type + 1, revision);
                    set.AddTrainingDocument(tagged);
                }
            var classifier = new ContentClassifier { MaxFeaturesPerDocType = 1, MinFeatureEntropy = 0.99 };

            Assert.True(classifier.AutoOptimize(set, new ClassifierTrainingSettings(), new DefaultContentFilter(), TestTrainSplitRatios.SPLIT_RATIO_50_50, 1, 0));
            Assert.True(classifier.MaxFeaturesPerDocType >= 1000);
            Assert.True(classifier.MinFeatureEntropy < 0.99);
        }

        private static ContentClassifier TrainAlphaGamma(Action<ContentClassifier> settings)
        {
            var classifier = new ContentClassifier();
            settings(classifier);
            var set = new DocumentSet();
            set.AddDocument(Letters.Doc("alpha beta common", 1));
            set.AddDocument(Letters.Doc("alpha beta common", 1));
            set.AddDocument(Letters.Doc("gamma delta common", 2));
            classifier.BatchTraining(set);
            return classifier;
        }

        private static string[] Features(ContentClassifier classifier, int docType)
        {
            return Enumerable.Range(0, classifier.GetFeatureCount(docType)).Select(i => classifier.GetFeature(docType, i).FeatureString).OrderBy(f => f).ToArray();
        }

        [Theory]
        [InlineData(2, 3, 40, 0.2, "alpha|alpha beta|beta|beta common")]
        [InlineData(1, 3, 40, 0.2, "alpha|beta")]
        [InlineData(2, 5, 10, 0.2, "alpha|alpha beta")]
        [InlineData(1, 3, 40, 0.0, "alpha|beta|common")]
        public void FeaturesAreWordNGramsWithinTheLengthsAndSelectiveEnough(int maxWords, int minLength, int maxLength, double minEntropy, string expected)
        {
            ContentClassifier classifier = TrainAlphaGamma(c =>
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
            ContentClassifier classifier = TrainAlphaGamma(c => { c.MaxFeaturesPerDocType = 3; c.MaxSavedFeatureStringsPerDocType = 1; });

            Assert.Equal(3, classifier.GetFeatureCount(1));
            Assert.NotNull(classifier.GetFeature(1, 0).FeatureString);
            Assert.Null(classifier.GetFeature(1, 2).FeatureString);
            Assert.True(classifier.GetFeature(1, 0).FeatureWeight >= classifier.GetFeature(1, 2).FeatureWeight);
        }

        [Fact]
        public void DisabledFeatureNoLongerCountsIsNotRetrainedAndSurvivesSaveAndLoad()
        {
            ContentClassifier classifier = TrainAlphaGamma(c => c.MaxWordsPerFeature = 1);
            Document alpha = Letters.Doc("alpha");
            int hash = Enumerable.Range(0, 2).Select(i => classifier.GetFeature(1, i)).Single(f => f.FeatureString == "alpha").HashValue;
            Assert.True(classifier.ClassifyPage(alpha, 0).GetIndexedResults()[1].Confidence > 0);

            classifier.DisableFeature(hash);
            var xml = new MemoryStream();
            var data = new MemoryStream();
            classifier.Save(xml, data);
            var loaded = new ContentClassifier();
            loaded.Load(new MemoryStream(xml.ToArray()), new MemoryStream(data.ToArray()));

            foreach (ContentClassifier c in new[] { classifier, loaded })
            {
                Assert.True(c.IsFeatureDisabled(hash));
                Assert.Equal("alpha", c.GetDisabledFeature(0).FeatureString);
                Assert.Equal(0, c.ClassifyPage(alpha, 0).GetIndexedResults()[1].Confidence);
                Assert.Equal(classifier.ClassifyPage(Letters.Doc("beta gamma"), 0).GetIndexedResults().Select(r => r.Confidence),
                    c.ClassifyPage(Letters.Doc("beta gamma"), 0).GetIndexedResults().Select(r => r.Confidence));
            }
            Assert.Equal(new[] { "beta" }, Features(TrainAgain(classifier), 1));
            classifier.EnableFeature(hash);
            Assert.Equal(new[] { "alpha", "beta" }, Features(TrainAgain(classifier), 1));
        }

        private static ContentClassifier TrainAgain(ContentClassifier classifier)
        {
            var set = new DocumentSet();
            set.AddDocument(Letters.Doc("alpha beta common", 1));
            set.AddDocument(Letters.Doc("gamma delta common", 2));
            classifier.BatchTraining(set);
            return classifier;
        }
    }
}
