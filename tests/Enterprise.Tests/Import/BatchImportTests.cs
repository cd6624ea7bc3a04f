/*
 * Drives the batch import timer activity through HostRun in a fresh temp folder. Each test lays
 * out an "in" folder of subfolders holding TIFF, PDF and property files, each next to a trigger
 * file named after the folder. It then runs one timer tick with a base configuration merged with
 * per-test settings. The returned work items are checked for document types, fields, custom
 * values, media and pages. The files left behind are checked too, such as renamed triggers and the
 * error folder.
 */
using System.IO;
using System.Linq;
using Alnonex.Taldetro;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class BatchImportTests
    {
        // two pages, 300x200 and 200x300 pt; PDFium rebuilds the missing cross-reference table
        private const string Pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 200]>>endobj\n4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 300]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

        /// <summary>
        /// Every frame is 20 pixels high at 200 dpi. Widths that are multiples of 20 give bitonal
        /// frames and others give gray ones, so Tiff(40, 30, 20) is bitonal, gray, bitonal.
        /// </summary>
        private static byte[] Tiff(params int[] widths)
        {
            var tif = new MemoryStream();
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                foreach (int width in widths) encoder.AddFrame(new Image(width, 20, 200, 200, width % 20 == 0 ? PixelFormatEnum.BlackWhite : PixelFormatEnum.Gray8));
                encoder.Save(tif);
            }
            return tif.ToArray();
        }

        /// <summary>
        /// The field name is lowercase here, while the config declares InvoiceNumber. The import
        /// test expects the value to arrive under InvoiceNumber.
        /// </summary>
        private static string Xml(string number) =>
            "<Document><Fields><Field Name=\"invoicenumber\">" + number + "</Field></Fields><CustomValues><CustomValue Name=\"Source\">scanner</CustomValue></CustomValues></Document>";

        /// <summary>
        /// The JSONPath filter selects the value of the index field named InvoiceNumber. When
        /// nothing matches, SelectToken returns null and the cast yields a null string.
        /// </summary>
        private static string Field(JToken document) => (string)document.SelectToken("indexFields[?(@.name=='InvoiceNumber')].value");

        /// <summary>
        /// Only files are listed, not subfolders. The names are sorted so comparisons do not depend
        /// on directory enumeration order.
        /// </summary>
        private static string[] Files(HostRun run, string folder) => Directory.GetFiles(Path.Combine(run.Folder, folder)).Select(Path.GetFileName).OrderBy(f => f).ToArray();

        /// <summary>One timer tick of the import on the folder "in" of the run.</summary>
        private static JArray Tick(HostRun run, object settings)
        {
            // Defaults shared by every test: import, error and default type settings with files
            // kept after import, and two document types that both declare InvoiceNumber as a
            // string.
            var config = JObject.FromObject(new
            {
                ImportFolder = Path.Combine(run.Folder, "in"), ErrorFolder = Path.Combine(run.Folder, "err"), DefaultDocumentType = "ImportedInvoice", DeleteFilesAfterImport = false,
                documentTypes = new[] { new { name = "ImportedInvoice", fields = new { InvoiceNumber = "String" } }, new { name = "ImportedLetter", fields = new { InvoiceNumber = "String" } } }
            });
            // Properties of the per-test settings replace those of the same name, such as
            // DeleteFilesAfterImport. An empty anonymous object leaves the defaults untouched.
            config.Merge(JObject.FromObject(settings));
            return run.RunTimer("GTA.BatchImport.BatchImportActivity", config.ToString());
        }

        [Fact]
        public void ImportsAFolderIntoAWorkItemWithADocumentPerFile()
        {
            var run = new HostRun();
            run.Write("in/batch/scan.tif", Tiff(40, 30, 20));
            run.Write("in/batch/letter.pdf", Pdf);
            run.Write("in/batch/broken.tif", "no image");
            run.Write("in/batch/batch.xml", Xml("4711"));
            run.Write("in/batch.rdy", "");

            // The ready folder must give exactly one work item. The unreadable TIFF and the
            // property file become no child documents.
            JToken item = Assert.Single(Tick(run, new { PropertyImport = "ImportPropertiesFromXml", CreateImportListFile = true }));

            Assert.Equal("Moved", (string)item["status"]);
            JToken root = item["document"];
            Assert.Equal("4711", Field(root));
            Assert.Equal("scanner", (string)root["customValues"]["Source"]);
            Assert.Equal(Path.Combine(run.Folder, "in", "batch"), (string)root["customValues"]["ORIGINAL_IMPORT_PATH"]);
            // With these settings the root carries exactly one medium, and it has this name.
            Assert.Equal("ORIGINAL_STATE_OF_IMPORT_FOLDER", (string)root["media"].Single()["name"]);
            var children = root["childDocuments"].ToDictionary(c => (string)c["name"]);
            Assert.Equal(new[] { "letter.pdf", "scan.tif" }, children.Keys.OrderBy(k => k));

            // multi-page files are split into one medium per page; each page shows frame 0 of its own medium
            JToken tif = children["scan.tif"], pdf = children["letter.pdf"];
            Assert.Equal(new[] { "scan_PAGE_1.tif", "scan_PAGE_2.tif", "scan_PAGE_3.tif" }, tif["pages"].Select(p => (string)p["media"].Single()["name"]));
            // The three frames keep their own sizes and resolution: 40x20, 30x20 and 20x20 at 200
            // dpi.
            Assert.Equal(new[] { "40x20@200", "30x20@200", "20x20@200" }, tif["pages"].Select(p => p["media"][0]).Select(m => $"{m["width"]}x{m["height"]}@{m["xres"]}"));
            Assert.Equal(new[] { "letter_PAGE_1.pdf", "letter_PAGE_2.pdf" }, pdf["media"].Select(m => (string)m["name"]));
            // The PDF pages of 300x200 and 200x300 points are rendered at 150 dpi: 300 / 72 * 150
            // = 625, and 200 / 72 * 150 = 416.7, which rounds to 417.
            Assert.Equal(new[] { "625x417@150", "417x625@150" }, pdf["pages"].Select(p => p["media"][0]).Select(m => $"{m["width"]}x{m["height"]}@{m["xres"]}"));
            Assert.All(tif["media"].Concat(pdf["media"]), m => Assert.True((int)m["bytes"] > 100));
            Assert.All(tif["pages"].Concat(pdf["pages"]), p => Assert.Equal(0, (int)p["media"][0]["frame"]));

            // the broken file went to the error folder, the folder is marked as imported
            Assert.Equal(new[] { "broken.tif" }, Files(run, "err/batch"));
            // The only file left in "in" is the renamed trigger. The batch folder itself is still
            // there but is not listed, because deletion is off.
            Assert.Equal(new[] { "batch.done" }, Files(run, "in"));
        }

        [Theory]
        [InlineData(false, true, "batch.done")]
        [InlineData(true, true, "batch.del")]
        [InlineData(false, false, "batch.err")]
        public void ClosesTheFolderWithTheTriggerOfItsOutcome(bool deleteFiles, bool withPropertyFile, string trigger)
        {
            // "old" is already marked done, so every case must leave it alone and create no item
            // for it.
            var run = new HostRun();
            run.Write("in/batch/scan.tif", Tiff(40));
            if (withPropertyFile) run.Write("in/batch/batch.xml", Xml("1"));
            run.Write("in/batch.rdy", "");
            run.Write("in/old/scan.tif", Tiff(40));
            run.Write("in/old.done", "");

            JArray items = Tick(run, new { PropertyImport = "ImportPropertiesFromXml", DeleteFilesAfterImport = deleteFiles });

            // Without the property file no work item is created, and the folder is closed with the
            // error trigger.
            Assert.Equal(withPropertyFile ? 1 : 0, items.Count);
            Assert.Equal(new[] { trigger, "old.done" }, Files(run, "in"));
            Assert.Equal(!deleteFiles, Directory.Exists(Path.Combine(run.Folder, "in", "batch")));
            // The error text is written into the renamed trigger file itself.
            if (!withPropertyFile) Assert.Contains("batch.xml' was not found", File.ReadAllText(Path.Combine(run.Folder, "in", trigger)));
        }

        [Fact]
        public void LeavesAFolderAloneWhileAnotherImporterHoldsItsLock()
        {
            var run = new HostRun();
            run.Write("in/batch/scan.tif", Tiff(40));
            string trigger = run.Write("in/batch.rdy", "");

            // FileShare.None keeps the lock file exclusively open. While it is held, the tick must
            // skip the folder and leave the ready trigger in place.
            using (new FileStream(Path.Combine(run.Folder, "in", "batch.lck"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Empty(Tick(run, new { }));
                Assert.True(File.Exists(trigger));
            }

            // Once the handle is disposed, the next tick imports the folder and closes it as done.
            Assert.Single(Tick(run, new { }));
            Assert.Equal(new[] { "batch.done" }, Files(run, "in"));
        }

        [Theory]
        [InlineData("BATCH_IMPORTER", "OneFileIsOneDocument", 0, "ImportPropertiesFromXml", "ImportedInvoice:f/0[a.tif,c.tif,d.tif]")]
        [InlineData("BATCH_IMPORTER", "OneFileIsOneDocument", 1, "ImportPropertiesFromXml", "ImportedInvoice:f/0[a.tif] ImportedInvoice:f/0[c.tif] ImportedInvoice:f/0[d.tif]")]
        [InlineData("BATCH_IMPORTER", "OneFolderIsOneDocument", 0, "ImportPropertiesFromXml", "ImportedInvoice:f/2[d.tif]")]
        [InlineData("DOCUMENT_IMPORTER", "OneFileIsOneDocument", 0, "ImportPropertiesFromJson", "ImportedLetter:a/0[a.tif] ImportedLetter:c/0[c.tif] ImportedLetter:d/0[d.tif]")]
        public void SplitsWorkItemsAndTakesTheirPropertiesFromTheFolderOrTheFile(string activityType, string documentSize, int filesPerChunk, string propertyImport, string expected)
        {
            // Layout: f.xml gives the folder's field "f", and a.tif, c.tif and sub/d.tif each have
            // a JSON file naming ImportedLetter and a field equal to the file's own name. Rows:
            // the batch importer with chunk size 0 puts all three files into one item, and with
            // chunk size 1 makes an item per file. The folder mode gives one item whose root has
            // two pages and one child d.tif. The document importer takes type and field from each
            // file's JSON.
            var run = new HostRun();
            run.Write("in/f/f.xml", Xml("f"));
            foreach (string name in new[] { "a", "c", "sub/d" })
            {
                run.Write($"in/f/{name}.tif", Tiff(40));
                run.Write($"in/f/{name}.json", $"{{\"DocType\":\"ImportedLetter\",\"Fields\":[{{\"Field\":\"InvoiceNumber\",\"Value\":\"{Path.GetFileName(name)}\"}}]}}");
            }
            run.Write("in/f.rdy", "");

            JArray items = Tick(run, new { CurrentActivityType = activityType, DocumentSize = documentSize, NumberOfFilesPerChunk = filesPerChunk, PropertyImport = propertyImport });

            // per work item: document type, field from the property file, pages of the root, child documents
            Assert.Equal(expected, string.Join(" ", items.Select(i => i["document"]).Select(d =>
                $"{d["documentType"]}:{Field(d)}/{d["pages"].Count()}[{string.Join(",", d["childDocuments"].Select(c => (string)c["name"]).OrderBy(n => n))}]").OrderBy(s => s)));
        }

        [Fact]
        public void DualStreamPairsEachFileOnlyWithTheFileOfItsOwnName()
        {
            var run = new HostRun();
            // 11.tif has its partner 11.pdf, but 1.tif has no 1.pdf. The test requires that 1.tif
            // is not paired with 11.pdf through the shared leading "1".
            run.Write("in/batch/1.tif", Tiff(40));
            run.Write("in/batch/11.tif", Tiff(40));
            run.Write("in/batch/11.pdf", Pdf);
            run.Write("in/batch.rdy", "");

            // One unpaired file is enough for the whole folder to give no item and be closed with
            // the error trigger, which holds this message.
            Assert.Empty(Tick(run, new { EnableDualStreamImport = true, FirstMediaType = "TIF", SecondMediaType = "PDF" }));
            Assert.Contains("No matching additional media found for", File.ReadAllText(Path.Combine(run.Folder, "in", "batch.err")));
        }
    }
}
