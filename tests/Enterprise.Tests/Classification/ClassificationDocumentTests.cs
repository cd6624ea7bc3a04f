/*
 * Tests documents in the classification library: saving to and reloading from cdoc files,
 * single-page views of a document, copies with and without page images, and building document sets
 * from a folder tree and from a CSV file. ClsFiles creates a fresh temporary folder for each test,
 * and its TextTree method builds a small two-type folder tree of text files that several tests
 * read as a labelled input set. Each test writes only into its own new folder, so the tests do not
 * depend on one another's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnonex.Taldetro.Classification;
using Xunit;

namespace Enterprise.Tests.Classification
{
    internal static class ClsFiles
    {
        /// <summary>
        /// Creates an empty folder under the system temp path. The GUID in "N" format, with no
        /// dashes, keeps the name unique, so parallel tests never share a folder.
        /// </summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Text documents in one folder per document type: root/Invoice/i0.txt ..., root/Letter/l0.txt ...</summary>
        public static string TextTree(int perType)
        {
            string root = NewDir();
            foreach (string type in new[] { "Invoice", "Letter" })
            {
                Directory.CreateDirectory(Path.Combine(root, type));
                // Each file is named from the type's first character and the index. For example,
                // type Invoice with i = 0 gives Invoice/I0.txt with the content "Invoice text
                // number 0". With perType = 3 each folder holds three files.
                for (int i = 0; i < perType; i++)
                    File.WriteAllText(Path.Combine(root, type, type[0] + i.ToString() + ".txt"), type + " text number " + i);
            }
            return root;
        }
    }

    public class ClassificationDocumentTests
    {
        [Fact]
        public void TextDocumentWithOcrWordsRoundTripsThroughCdoc()
        {
            string dir = ClsFiles.NewDir();
            string txt = Path.Combine(dir, "a.txt");
            File.WriteAllText(txt, "Invoice number 42");
            // LoadFromTextfile only binds the document to the file. The explicit Load call reads
            // it, so the text page exists before more pages are added.
            Document doc = Document.LoadFromTextfile(txt);
            doc.Load();

            var page = new Page();
            // The words are passed out of reading order. The assertions below expect Hello (y 10)
            // and World (y 12) to form one text line ordered left to right, and Next (y 60) to
            // form a second line.
            page.SetWords(new List<Word> { new Word("World", 60, 12, 40, 10), new Word("Next", 0, 60, 30, 10), new Word("Hello", 0, 10, 50, 10) }, 300, 300);
            var result = new ClassificationResult(2);
            // Type 2 is marked as the final result at 0.9, which GetFinalResult must return after
            // the reload.
            result.SetIndexedResult(2, 0.9, ClassificationStatus.HasConfidence | ClassificationStatus.IsFinalResult);
            page.AddClassificationResult("module", result);
            doc.Pages.Add(page);
            string cdoc = Path.Combine(dir, "a.cdoc");
            doc.Save(cdoc);

            // Page 0 of the reloaded document comes from the text file and page 1 is the page
            // added by hand, so both kinds of page are checked after the round trip.
            Document back = Document.Load(cdoc);
            Assert.Contains("Invoice number 42", back.Pages[0].GetPageText());
            Assert.Equal(new[] { "Hello World", "Next" }, back.Pages[1].Textlines.Select(t => t.Text));
            // GetPageText ends every text line with Environment.NewLine, including the last one.
            Assert.Equal("Hello World" + Environment.NewLine + "Next" + Environment.NewLine, back.Pages[1].GetPageText());
            Assert.Equal(2, back.Pages[1].GetClassificationResult("module").GetFinalResult().DocumentTypeId);

            // This builds a view on page 1 of the reloaded document. Assert.Same shows that the
            // view holds the very page object of the wrapped document and not a copy.
            var view = new Document(back, 1);
            view.Load();
            Assert.Same(back.Pages[1], view.Pages.Single());
        }

        [Fact]
        public void SavingAnUnloadedCdocKeepsItsPageText()
        {
            string dir = ClsFiles.NewDir();
            var doc = new Document();
            var page = new Page();
            page.SetPageText("kept text");
            doc.Pages.Add(page);
            doc.Save(Path.Combine(dir, "a.cdoc"));

            // This document is only pointed at the saved file and is never loaded. Saving it to
            // b.cdoc must still carry over the page text that it never read into memory.
            var unloaded = new Document(Path.Combine(dir, "a.cdoc"), new FileSystemStreamProvider(), StreamFormat.StreamFormatXML, dir);
            unloaded.Save(Path.Combine(dir, "b.cdoc"));

            Assert.Equal("kept text", Document.Load(Path.Combine(dir, "b.cdoc")).Pages[0].GetPageText());
        }

        [Fact]
        public void PageViewsOfAnUnloadedDocumentEachGetTheirPage()
        {
            string dir = ClsFiles.NewDir();
            var doc = new Document();
            foreach (string text in new[] { "first", "second" })
            {
                var page = new Page();
                page.SetPageText(text);
                doc.Pages.Add(page);
            }
            doc.Save(Path.Combine(dir, "a.cdoc"));
            // Both views below share this one unloaded document.
            var unloaded = new Document(Path.Combine(dir, "a.cdoc"), new FileSystemStreamProvider(), StreamFormat.StreamFormatXML, dir);
            var first = new Document(unloaded, 0);
            var second = new Document(unloaded, 1);

            first.Load(); // loads the wrapped document for both views

            // The second view was never loaded itself but still yields its own page, the second
            // one, and not the first.
            Assert.Equal("second", second.BuildInlineStorageDoc("b").Pages[0].GetPageText());
        }

        [Fact]
        public void CopyingADocumentWithATextOnlyPageKeepsTheImageOfTheOther()
        {
            string dir = ClsFiles.NewDir();
            var doc = new Document();
            var text = new Page();
            text.SetPageText("no image here");
            var scan = new Page();
            // Only the second page gets an image, 80 wide and 40 high, so the copy must keep it on
            // that page and must not invent one for the text page.
            scan.SetPageImage(new Alnonex.Taldetro.Image(80, 40, 100, 100, Alnonex.Taldetro.PixelFormatEnum.Gray8));
            doc.Pages.Add(text);
            doc.Pages.Add(scan);

            // The copy is written to copy.cdoc and returned. The assertions check both the
            // returned object and the file read back.
            Document copy = doc.CopyTo(Path.Combine(dir, "copy.cdoc"), true);

            Assert.False(copy.Pages[0].HasPageImage());
            Assert.Equal(80, Document.Load(Path.Combine(dir, "copy.cdoc")).Pages[1].GetPageImage().Width);
        }

        [Fact]
        public void PdfDocumentSavedElsewhereShowsItsPageImageAfterReload()
        {
            string dir = ClsFiles.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "pdfs"));
            Directory.CreateDirectory(Path.Combine(dir, "docs"));
            string pdf = Path.Combine(dir, "pdfs", "a.pdf");
            // The PDF goes in a different folder from the cdoc files, so a page image that is
            // stored only as a relative link to the PDF would fail to resolve after the reload.
            File.WriteAllBytes(pdf, PdfTests.MakePdf("", (200, 100, "Hello World")));

            // Two ways out of the same PDF are covered: a plain Save and a CopyTo with false. Each
            // must keep a page image that can be read back.
            Document.LoadFromPDF(pdf).Save(Path.Combine(dir, "docs", "a.cdoc"));
            Document.LoadFromPDF(pdf).CopyTo(Path.Combine(dir, "docs", "b.cdoc"), false);

            Assert.NotNull(Document.Load(Path.Combine(dir, "docs", "a.cdoc")).Pages[0].GetPageImage());
            Assert.NotNull(Document.Load(Path.Combine(dir, "docs", "b.cdoc")).Pages[0].GetPageImage());
        }

        [Fact]
        public void FolderTreeAndCsvFileBecomeDocumentSets()
        {
            string root = ClsFiles.TextTree(3);
            bool duplicates;
            // The dictionary maps folder names to type ids and is then used to resolve "Letter"
            // below. The duplicates flag is not checked here.
            Dictionary<string, int> types = FileSystemStreamProvider.CreateDocumentTypeDictionary(root, true, out duplicates);
            DocumentSet set = FileSystemStreamProvider.LoadDocumentSet(root, true, "*.txt", StreamFormat.StreamFormatText, types);
            Assert.Equal(3, set.GetDocumentsByDocumentTypeID(types["Letter"]).Count);
            // With false the hierarchy still has one child for each of the two type folders. The
            // CSV file is written only after this line, so it is not yet in the folder.
            Assert.Equal(2, FileSystemStreamProvider.CreateDocumentTypeHierarchy(root, false).Children.Count);

            // UTF-8 with BOM, CRLF and a non-ASCII character before the row read back by its byte offset
            string csv = Path.Combine(root, "list.csv");
            File.WriteAllText(csv, "type;text\r\nInvoice;Grüße aus Köln\r\nLetter;Dear Sir\r\n", new UTF8Encoding(true));
            // In the file, column 0 holds the type and column 1 holds the text, matching the 0 and
            // the { 1 } passed here and below. The header row is the "type;text" line.
            Dictionary<string, int> csvTypes = CSVStreamProvider.CreateDocumentTypeDictionary(csv, true, null, ";", 0);
            DocumentSet csvSet = new CSVStreamProvider(csv, true, null, ";", 0, new[] { 1 }, csvTypes).LoadDocumentSet();
            Document letter = csvSet.GetDocumentsByDocumentTypeID(csvTypes["Letter"]).Single();
            letter.Load();
            // The letter row comes after the row with non-ASCII characters. Reading back "Dear
            // Sir" shows that its stored position accounts for the BOM and the multi-byte
            // characters.
            Assert.Equal("Dear Sir", letter.Pages[0].GetPageText());
            Assert.Equal(2, csvSet.TotalDocumentCount);
        }
    }
}
