/*
 * Tests for the document structuring activity, each built from a config JSON and a document JSON
 * that are run through a host and checked on the returned document. Pages, JsonDocument, SplitJson
 * and Page build the input strings. Run executes the activity named by Activity on a fresh host.
 * PageCounts reduces the result to a short string that most tests compare first, before checking
 * types, index fields, visibility, flags and custom values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MIVONEX.RT.API.Document;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests.Structuring
{
    public class DocumentStructuringTests
    {
        /// <summary>
        /// Full type name of the activity, passed to HostRun.Run as the thing to execute.
        /// </summary>
        private const string Activity = "PRISAVIA.DocumentStructuring.DocumentStructuringActivity";
        /// <summary>
        /// JSON fragment spliced into configs and documents. It declares the types Letter and
        /// Other, each with a String field Number, and these are the names the type and index rules
        /// refer to.
        /// </summary>
        private const string Types = @"""documentTypes"": [ { ""name"": ""Letter"", ""fields"": { ""Number"": ""String"" } }, { ""name"": ""Other"", ""fields"": { ""Number"": ""String"" } } ]";

        /// <summary>
        /// Each call makes a new HostRun and writes p.tif into it before running, so the media
        /// named by every page built in this class exists. It returns the resulting document as a
        /// JObject.
        /// </summary>
        private static JObject Run(string config, string document)
        {
            var run = new HostRun();
            run.Write("p.tif", HostRun.TinyTiff);
            return run.Run(Activity, config, document);
        }

        /// <summary>Pages with the custom value BC_Value_0 (null: none), all showing p.tif.</summary>
        private static string Pages(params string[] values) =>
            new JArray(values.Select(v => new JObject { ["media"] = "p.tif", ["customValues"] = v == null ? new JObject() : new JObject { ["BC_Value_0"] = v } })).ToString();

        /// <summary>
        /// Encodes the root's page count, a colon, then each child's page count joined by commas. A
        /// root with no pages and two three-page children gives "0:3,3". With no children the part
        /// after the colon is empty, as in "6:".
        /// </summary>
        private static string PageCounts(JToken document) =>
            document["pages"].Count() + ":" + string.Join(",", document["childDocuments"].Select(c => c["pages"].Count()));

        [Fact]
        public void SeparatorValuesSplitTheRootIntoTypedChildrenWithIndexFields()
        {
            // Six pages: SEP-1, none, other, SEP-2, none, none.
            var pages = JArray.Parse(Pages("SEP-1", null, "other", "SEP-2", null, null));
            pages[0]["customValues"]["BC_Value_0Confidence"] = "0,9";
            JObject root = Run(@"{ " + Types + @", ""AdvancedSettings"": {
                ""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^SEP"", ""Sequence"": ""START"" } ],
                ""DoucmentTypeSetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^SEP"", ""DocumentTypeName"": ""Letter"" } ],
                ""DoucmentIndexDataSetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""IndexFieldName"": ""Number"" } ] } }",
                @"{ ""pages"": " + pages + " }");

            // Page 0 is a separator, so nothing stays on the root. SEP-1 starts pages 0-2 and
            // SEP-2 starts pages 3-5.
            Assert.Equal("0:3,3", PageCounts(root));
            var children = root["childDocuments"];
            Assert.All(children, c => Assert.Equal("Letter", (string)c["documentType"]));
            // Each child's Number field takes the BC_Value_0 of the separator page that started
            // it.
            Assert.Equal(new[] { "SEP-1", "SEP-2" }, children.Select(c => (string)c["indexFields"][0]["value"]));
            Assert.Equal(0.9, (double)children[0]["indexFields"][0]["confidence"]);
            // the separator pages are hidden, the page whose value does not match stays visible
            Assert.Equal(new[] { false, true, true, false, true, true }, children.SelectMany(c => c["pages"]).Select(p => (bool)p["visible"]));
        }

        /// <summary>
        /// Every case runs on the same pages A, A, B, B, B, C. For ^B$ at START, the two A pages
        /// stay on the root and the B pages at 2, 3 and 4 start children of 1, 1 and 2 pages, the
        /// last holding C. One-per-page with 2 pages each gives three children of two. Splitting on
        /// a changed value cuts at A to B and at B to C, giving 2, 3, 1. The END rule on ^C$ is
        /// expected to leave all six pages on the root with no child.
        /// </summary>
        [Theory]
        [InlineData(@"""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^B$"", ""Sequence"": ""START"" } ]", "2:1,1,2")]
        [InlineData(@"""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""SeparatorAction"": 1, ""CustomValuePattern"": ""^A$"", ""Sequence"": ""START"" } ]", "2:1,1,1,1")]
        [InlineData(@"""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""SeparatorAction"": 2, ""Sequence"": ""START"" } ]", "1:2,1,2")]
        [InlineData(@"""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""SeparatorAction"": 3, ""Sequence"": ""START"" } ]", "2:3,1")]
        [InlineData(@"""CreateStructureOneDocumentPerPage"": true, ""PageNumberPerDocument"": 2", "0:2,2,2")]
        [InlineData(@"""CreateStructureByChangedCustomValue"": true, ""CustomValueForDocStructure"": ""BC_Value_0""", "0:2,3,1")]
        [InlineData(@"""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^C$"", ""Sequence"": ""END"" } ]", "6:")]
        public void SeparationRulesFindTheDocumentStarts(string advancedSettings, string pageCounts)
        {
            JObject root = Run(@"{ ""AdvancedSettings"": { " + advancedSettings + " } }", @"{ ""pages"": " + Pages("A", "A", "B", "B", "B", "C") + " }");
            Assert.Equal(pageCounts, PageCounts(root));
        }

        [Fact]
        public void Level1SplitsEachChildDocumentBeneathItselfAndKeepsIt()
        {
            // With InputDocLevel 1 the separators are looked for inside each existing child.
            // Hidden false keeps the separator pages visible.
            JObject root = Run(@"{ ""InputDocLevel"": 1, ""AdvancedSettings"": { ""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""SEP"", ""Sequence"": ""START"", ""Hidden"": false } ] } }",
                @"{ ""childDocuments"": [ { ""name"": ""c1"", ""pages"": " + Pages("SEP", null, "SEP", null) + @" }, { ""name"": ""c2"", ""pages"": " + Pages("SEP", null) + " } ] }");
            // Both existing children remain, by name and order, and receive the new documents
            // beneath themselves. c1 splits into 2 and 2 pages, c2 into one child of 2.
            Assert.Equal(new[] { "c1", "c2" }, root["childDocuments"].Select(c => (string)c["name"]));
            Assert.Equal(new[] { "0:2,2", "0:2" }, root["childDocuments"].Select(PageCounts));
        }

        [Fact]
        public void ResetReplacesTheChildDocumentsWithTheNewStructure()
        {
            JObject root = Run(@"{ ""ResetExistingStructure"": true, ""AdvancedSettings"": { ""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^SEP"", ""Sequence"": ""START"", ""Hidden"": false } ] } }",
                @"{ ""childDocuments"": [ { ""name"": ""old"", ""pages"": " + Pages("SEP", null) + " } ] }");
            // the old child's pages are at level 1, so their new document goes one level deeper, into a new folder
            JToken folder = root["childDocuments"].Single();
            // Only an unnamed folder remains, so the child named old is gone.
            Assert.Null((string)folder["name"]);
            Assert.Equal("0:2", PageCounts(folder));
        }

        /// <summary>The split data; a page is its id, or id@rotation.</summary>
        private static string SplitJson(Guid rootId, params string[][] children) => new JObject
        {
            ["IndexFields"] = new JArray(new JObject { ["Name"] = "Number", ["Value"] = "R-1" }),
            ["ChildDocuments"] = new JArray(children.Select((pages, i) => new JObject
            {
                ["DocumentType"] = "Letter",
                ["IndexFields"] = new JArray(new JObject { ["Name"] = "Number", ["Value"] = "N" + i, ["Confidence"] = 0.5 }),
                ["Pages"] = new JArray(pages.Select(p => new JObject { ["PageId"] = p.Split('@')[0], ["ParentDocumentId"] = rootId, ["Rotation"] = p.Contains("@") ? int.Parse(p.Split('@')[1]) : 0 }))
            }))
        }.ToString();

        /// <summary>
        /// Builds a fixed Guid from n with all other parts zero, so Page(1) always gives the same
        /// id. That lets SplitJson refer to the page ids JsonDocument creates.
        /// </summary>
        private static string Page(int n) => new Guid(n, 0, 0, new byte[8]).ToString();

        /// <summary>A root of type Letter with pages 1-3 (page 3 hidden), an old child document and the split data.</summary>
        private static string JsonDocument(Guid rootId, string json)
        {
            JObject document = JObject.Parse("{" + Types + "}");
            // The same id is used as ParentDocumentId in the split data and as the name of the
            // stored file read by the failure test.
            document["id"] = rootId;
            document["documentType"] = "Letter";
            // The split data travels as the DSA_JSON custom value of the root.
            document["customValues"] = new JObject { ["DSA_JSON"] = json };
            document["pages"] = new JArray(Enumerable.Range(1, 3).Select(i => new JObject { ["id"] = Page(i), ["media"] = "p.tif", ["visible"] = i != 3 }));
            // One old child with a single page that has no values. The JSON tests check whether it
            // is replaced or kept.
            document["childDocuments"] = JArray.Parse(@"[ { ""name"": ""old"", ""pages"": " + Pages((string)null) + " } ]");
            return document.ToString();
        }

        [Fact]
        public void JsonSplitDataCreatesTheChildrenAndArchivesTheJson()
        {
            Guid rootId = Guid.NewGuid();
            // The split puts pages 1 and 2 (rotated 180) in the first child and pages 2 and 3 in
            // the second, so page 2 is used twice.
            JObject root = Run(@"{ ""StructureWithJSON"": true }", JsonDocument(rootId, SplitJson(rootId, new[] { Page(1), Page(2) + "@180" }, new[] { Page(2), Page(3) })));

            // The root keeps its three pages, and the two children hold copies. Only two children
            // remain, so the old one is replaced.
            Assert.Equal("3:2,2", PageCounts(root));
            Assert.Equal(new[] { "N0", "N1" }, root["childDocuments"].Select(c => (string)c["indexFields"][0]["value"]));
            Assert.Equal("R-1", (string)root["indexFields"][0]["value"]);
            // The root's media must include an entry named DSA_JSON_ARCHIVE with extension .json,
            // while DSA_JSON is removed from its custom values and TransformationDone is set.
            Assert.Contains(root["media"], m => (string)m["name"] == "DSA_JSON_ARCHIVE" && (string)m["extension"] == ".json");
            Assert.NotNull(root["customValues"]["TransformationDone"]);
            Assert.Null(root["customValues"]["DSA_JSON"]);
            var copies = root["childDocuments"].SelectMany(c => c["pages"]).ToList();
            // Every copy is visible, even the one of page 3, which is hidden on the root.
            Assert.All(copies, p => Assert.True((bool)p["visible"]));
            // page 2, which both children hold, is marked on its second copy, and each copy keeps its own rotation
            Assert.Equal(new[] { false, false, true, false }, copies.Select(p => p["customValues"]["DuplicatedFrom"] != null));
            Assert.Equal(new[] { "None", "Rotate180", "None", "None" }, copies.Select(p => (string)p["flags"]));
        }

        [Fact]
        public void JsonWithAMissingPageReferenceFailsAndKeepsTheOldStructure()
        {
            Guid rootId = Guid.NewGuid();
            // The second child refers to the all-zero Guid, which the activity reports as an unset
            // page reference.
            string document = JsonDocument(rootId, SplitJson(rootId, new[] { Page(1) }, new[] { Guid.Empty.ToString() }));
            // The host reaches the activity through reflection, so its exception arrives wrapped
            // and the message is read from InnerException.
            var error = Assert.Throws<TargetInvocationException>(() => Run(@"{ ""StructureWithJSON"": true }", document));
            Assert.Equal("Page reference is not set.", error.InnerException.Message);

            // The stored file, named after the root id, still holds the old child and DSA_JSON.
            // This shows the failed run left the saved structure as it was.
            JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(MIVONEXDocument.StorageFolder, rootId + ".json")));
            Assert.Equal(new[] { "old" }, saved["childDocuments"].Select(c => (string)c["name"]));
            Assert.NotNull(saved["customValues"]["DSA_JSON"]);
        }

        [Fact]
        public void HierarchyOnlyMovesChildrenToTheirTargetLevel()
        {
            // At level 1 the children are folder (Other, value Folder), then two Letters whose
            // first page has value Doc. The rule sends ^Doc$ documents to level 2.
            JObject root = Run(@"{ ""CreateDocumentHierarchyOnly"": true, ""InputDocLevel"": 1, ""AdvancedSettings"": {
                ""HierarchicalLevelSetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^Doc$"", ""DocumentLevel"": 2 } ] } }",
                @"{ " + Types + @", ""childDocuments"": [ { ""name"": ""folder"", ""documentType"": ""Other"", ""pages"": " + Pages("Folder") + @" },
                    { ""documentType"": ""Letter"", ""pages"": " + Pages("Doc", null) + @" }, { ""documentType"": ""Letter"", ""pages"": " + Pages("Doc") + " } ] }");
            // Both Letters end up under the preceding level-1 child, so the root keeps only
            // folder. Its own page stays, and the moved children have 2 and 1 pages.
            var folder = root["childDocuments"].Single();
            Assert.Equal("folder", (string)folder["name"]);
            Assert.Equal("1:2,1", PageCounts(folder));
            Assert.All(folder["childDocuments"], c => Assert.Equal("Letter", (string)c["documentType"]));
        }

        [Fact]
        public void HierarchyOnlyAtLevel2MovesNestedChildrenUpToLevel1()
        {
            // Here the Doc documents sit at level 2 inside folder, next to an Other child with
            // value Sub, and the rule sends them to level 1.
            JObject root = Run(@"{ ""CreateDocumentHierarchyOnly"": true, ""InputDocLevel"": 2, ""AdvancedSettings"": {
                ""HierarchicalLevelSetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^Doc$"", ""DocumentLevel"": 1 } ] } }",
                @"{ " + Types + @", ""childDocuments"": [ { ""name"": ""folder"", ""documentType"": ""Other"", ""pages"": " + Pages("Folder") + @", ""childDocuments"": [
                    { ""documentType"": ""Letter"", ""pages"": " + Pages("Doc") + @" }, { ""documentType"": ""Other"", ""pages"": " + Pages("Sub", null) + @" },
                    { ""documentType"": ""Letter"", ""pages"": " + Pages("Doc", null) + " } ] } ] }");
            // The two Letters move up beside folder in their order (1 and 2 pages), while folder
            // keeps its page and the Sub child, giving 1:2.
            Assert.Equal("0:1,1,2", PageCounts(root));
            Assert.Equal(new[] { "Other", "Letter", "Letter" }, root["childDocuments"].Select(c => (string)c["documentType"]));
            Assert.Equal("1:2", PageCounts(root["childDocuments"][0]));
        }

        [Fact]
        public void ActionPipelineClonesTheDocumentWithItsValuesAndExtensions()
        {
            // Extension data keyed by type name, one leaf per entry type. It is attached to c1 to
            // check that a split-off document carries it over.
            var extensions = new JObject
            {
                ["Alnonex.Activities.OCRInformationExtension.OCRInformation"] = new JObject { ["OcrSourceName"] = "ocr" },
                ["MIVONEX.RT.Activities.Extensions.OCRExtension.OcrPage"] = JObject.Parse(@"{ ""Lines"": [ { ""Words"": [ { ""Text"": ""Hello"" } ] } ] }"),
                ["MIVONEX.RT.Activities.Extensions.ClassificationResult.ClassificationResult"] = new JObject { ["DocumentType"] = "Letter" },
                ["MIVONEX.Extensions.TextLayer.BarcodeLayer"] = new JObject { ["xres"] = 200.0 },
                ["MIVONEX.Extensions.TextLayer.FullPageTextLayer"] = new JObject { ["xres"] = 300.0 },
                ["MIVONEX.Extensions.TextLayer.CharLevelTextLayer"] = new JObject { ["xres"] = 400.0 },
            };
            // CreateStructureOnlyAtSameLevel puts the documents split from c1 at c1's own level,
            // the root's children, instead of beneath c1.
            JObject root = Run(@"{ ""InputDocLevel"": 1, ""AdvancedSettings"": { ""CreateStructureOnlyAtSameLevel"": true,
                ""SeparatorsetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^SEP"", ""Sequence"": ""START"" } ],
                ""DoucmentTypeSetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""CustomValuePattern"": ""^SEP-B"", ""DocumentTypeName"": ""Other"" } ],
                ""DoucmentIndexDataSetList"": [ { ""CustomValueName"": ""BC_Value_0"", ""IndexFieldName"": ""Number"" } ] } }",
                @"{ " + Types + @", ""childDocuments"": [ { ""name"": ""c1"", ""documentType"": ""Letter"", ""customValues"": { ""Source"": ""scan"" },
                    ""extensions"": " + extensions + @", ""pages"": " + Pages("SEP-A", null, "SEP-B", null, "x") + " } ] }");

            // SEP-A starts a 2-page document and SEP-B a 3-page one that includes the unmatched
            // page x.
            Assert.Equal("0:2,3", PageCounts(root));
            var docs = root["childDocuments"];
            // The first document keeps c1's type Letter, because SEP-A does not match ^SEP-B. The
            // second gets Other from that rule.
            Assert.Equal(new[] { "Letter", "Other" }, docs.Select(d => (string)d["documentType"]));
            Assert.Equal(new[] { "SEP-A", "SEP-B" }, docs.Select(d => (string)d["indexFields"][0]["value"]));
            // The second document is the clone, carrying c1's name, custom values and extensions.
            JToken clone = docs[1];
            Assert.Equal("c1", (string)clone["name"]);
            Assert.Equal("scan", (string)clone["customValues"]["Source"]);
            // Every leaf value in the extensions is looked up in the clone by its JSON path and
            // must be equal, with the path as the failure message.
            foreach (JValue value in extensions.Descendants().OfType<JValue>())
                Assert.True(JToken.DeepEquals(value, clone["extensions"].SelectToken(value.Path)), value.Path);
        }
    }
}
