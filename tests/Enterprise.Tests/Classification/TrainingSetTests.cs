/*
 * Tests tagged training sets. It imports a folder tree into one, saves it and reloads it, and
 * splits it into training and test folds with TrainingSetSplitter. It also upgrades a version 1
 * text set into cdoc documents. The split tests check the fold counts and the rule that a document
 * tagged with two types is never trained and tested in the same fold. Each test builds its
 * documents either on disk under a fresh temporary folder or in memory with a single tag revision.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Taldetro.Classification;
using Xunit;

namespace Enterprise.Tests.Classification
{
    public class TrainingSetTests
    {
        [Fact]
        public void ImportedTextTrainingSetSplits80To20AndRoundTrips()
        {
            // This gives two types with five text files each, ten documents in all.
            string src = ClsFiles.TextTree(5);
            string dest = ClsFiles.NewDir();
            bool duplicates;
            Dictionary<string, int> types = FileSystemStreamProvider.CreateDocumentTypeDictionary(src, true, out duplicates);
            Dictionary<string, string> errors;
            // Each text file becomes one training document tagged with the type of its folder.
            // Errors are reported per file through the out dictionary.
            TaggedTrainingSet set = TrainingSetHelper.ImportTrainingSet(src, dest, "*.txt", StreamFormat.StreamFormatText, types,
                DocumentImportStructure.OneFileIsOneDocument, null, out errors);
            Assert.Empty(errors);
            Assert.Equal(10, set.AllDocuments.Count);

            var stream = new MemoryStream();
            set.Save(stream);
            stream.Position = 0;
            StreamFormat format;
            // LoadVersion reads from the stream and moves its position, so the reload below uses a
            // fresh stream over the same bytes.
            Assert.Equal(TaggedTrainingSet.CurrentXmlVersion, TaggedTrainingSet.LoadVersion(stream, out format));
            // The base path ends with a separator so the stored relative document paths resolve
            // under dest.
            var back = new TaggedTrainingSet(new MemoryStream(stream.ToArray()), dest + "/");
            Assert.Equal(set.AllDocuments.Select(d => d.Key).OrderBy(k => k), back.AllDocuments.Select(d => d.Key).OrderBy(k => k));

            var splitter = new TrainingSetSplitter(back, TestTrainSplitRatios.SPLIT_RATIO_80_20); // saves and reloads the set
            TaggedTrainingDocument letter = splitter.GetTrainingSet(0).GetTrainingDocuments(types["Letter"]).First();
            letter.OriginalDocument.Load();
            Assert.StartsWith("Letter text number", letter.OriginalDocument.Pages[0].GetPageText());
            // A split of 80 to 20 gives five folds. Each fold trains on 8 of the 10 documents and
            // tests on 2. Across all folds every document is tested once, so the total test set
            // holds 10.
            Assert.Equal(5, splitter.IterationCount);
            Assert.Equal(8, splitter.GetTrainingSet(0).AllDocuments.Count);
            Assert.Equal(2, splitter.GetTestSet(0).TotalDocumentCount);
            Assert.Equal(10, splitter.TotalTestSet.TotalDocumentCount);
        }

        [Theory]
        [InlineData(TestTrainSplitRatios.SPLIT_RATIO_50_50, 2, 5)]
        public void SplitterFoldsAnInMemorySetAndKeepsDocumentsTaggedTwiceOnce(TestTrainSplitRatios ratio, int iterations, int trainPerType)
        {
            var set = new TaggedTrainingSet();
            int rev = set.IncrementRevision("initial", false, false).ID;
            // Even indexes are tagged type 1 and odd indexes type 2, ten of each. Document 0 also
            // gets a second tag for type 2.
            for (int i = 0; i < 20; i++)
            {
                var doc = new Document { Filename = "d" + i };
                var page = new Page();
                page.SetPageText("text " + i);
                doc.Pages.Add(page);
                var tagged = new TaggedTrainingDocument(doc, "d" + i, true);
                tagged.AddTag(new XmlDocumentTag(1 + i % 2, rev));
                if (i == 0)
                    tagged.AddTag(new XmlDocumentTag(2, rev)); // also listed under type 2
                set.AddTrainingDocument(tagged);
            }

            var splitter = new TrainingSetSplitter(set, ratio);

            Assert.Equal(iterations, splitter.IterationCount);
            TaggedTrainingSet train = splitter.GetTrainingSet(iterations - 1);
            Assert.Equal(trainPerType, train.GetTrainingDocuments(1).Count);
            // A split of 50 to 50 gives two folds, so each fold tests 10 / 2 = 5 of the type-1
            // documents.
            Assert.Equal(10 / iterations, splitter.GetTestSet(iterations - 1).GetDocumentsByDocumentTypeID(1).Count);
        }

        [Fact]
        public void SplitterNeverTrainsOnADocumentItTestsInTheSameIteration()
        {
            var set = new TaggedTrainingSet();
            int rev = set.IncrementRevision("initial", false, false).ID;
            for (int i = 0; i < 6; i++)
            {
                var doc = new Document { Filename = "d" + i };
                var page = new Page();
                page.SetPageText("text " + i);
                doc.Pages.Add(page);
                var tagged = new TaggedTrainingDocument(doc, "d" + i, true);
                // Documents 0 to 3 are type 1 and 4 and 5 are type 2. Document 5 also gets a type
                // 1 tag, so it appears in both type lists at different positions.
                tagged.AddTag(new XmlDocumentTag(i < 4 ? 1 : 2, rev));
                if (i == 5)
                    tagged.AddTag(new XmlDocumentTag(1, rev)); // fifth in the list of type 1, second in the list of type 2
                set.AddTrainingDocument(tagged);
            }

            var splitter = new TrainingSetSplitter(set, TestTrainSplitRatios.SPLIT_RATIO_50_50);

            for (int i = 0; i < splitter.IterationCount; i++)
                foreach (Document tested in splitter.GetTestSet(i).GetAllDocuments())
                    Assert.False(splitter.GetTrainingSet(i).ContainsDocumentKey(tested.Filename), tested.Filename + " tested and trained in iteration " + i);
        }

        [Fact]
        public void Version1TextSetIsUpgradedToCdocDocuments()
        {
            string dir = ClsFiles.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "Letter"));
            File.WriteAllText(Path.Combine(dir, "Letter", "a.txt"), "Dear Sir");
            // A version 1 set refers to a text file by a relative path and gives its tag as an id
            // with an offset and a length.
            var v1 = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                "<taggedTrainingSet Version=\"1\"><doc file=\"Letter/a.txt\"><tag id=\"2\" offset=\"0\" length=\"8\" rev=\"0\"/></doc></taggedTrainingSet>"));

            StreamFormat format;
            int version = TaggedTrainingSet.LoadVersion(v1, out format);
            Assert.Equal(1, version);
            Assert.Equal(StreamFormat.StreamFormatText, format);
            // The normal constructor refuses a version 1 stream. Such a set must go through
            // UpgradeTrainingSet.
            Assert.Throws<InvalidDataException>(() => new TaggedTrainingSet(new MemoryStream(v1.ToArray()), dir));

            TaggedTrainingSet upgraded = TaggedTrainingSet.UpgradeTrainingSet(new MemoryStream(v1.ToArray()), dir, version, format, null);

            Assert.Single(upgraded.GetTrainingDocuments(2));
            // The upgrade writes a.cdoc next to a.txt, with the tag's id as the assigned type and
            // the file's text as its page.
            Document cdoc = Document.Load(Path.Combine(dir, "Letter", "a.cdoc"));
            Assert.Equal(2, cdoc.AssignedDocumentTypeId);
            Assert.Equal("Dear Sir", cdoc.Pages[0].GetPageText());
        }
    }
}
