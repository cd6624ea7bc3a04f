/*
 * Round-trips the extraction document model through its package file. The cases are a TIFF-based
 * document with simple, multi-value and table fields plus an intermediate result; a PDF-based
 * document saved in another folder; page images stored inside the package; OCR data with a text
 * line that has no words; and table row sorting and area geometry. Dump flattens fields,
 * intermediate results, page sources, words and text lines into one string, so a document before
 * saving and after loading compare as equal strings. Modifications are checked by their keys,
 * which name the property path of each change. Each test instance works in its own temporary
 * folder with a scans subfolder and deletes it with all contents on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using Alnonex.Taldetro;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.Extraction;
using Alnonex.Tenda.Extraction.Util;
using Xunit;

namespace Enterprise.Tests
{
    public class TendaDocumentTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel or repeated runs from sharing files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tenda-" + Guid.NewGuid().ToString("N"));

        public TendaDocumentTests() => Directory.CreateDirectory(Path.Combine(_dir, "scans"));

        public void Dispose() => Directory.Delete(_dir, true);

        private static Image Noise(PixelFormatEnum format, int seed)
        {
            var img = new Image(24, 10, 200, 200, format);
            // A fixed seed yields the same pixels on every run, so pixels can be compared after a
            // save and load.
            new Random(seed).NextBytes(img.GetPixels());
            return img;
        }

        private static SimpleField Simple(string name, string text, int pageIndex) =>
            new SimpleField { Name = name, Text = text, PageIndex = pageIndex, Left = 10, Top = 20, Width = 30, Height = 5, IsValid = true };

        /// <summary>Two columns, 2 pages with a header keyword on page 1 only, rows out of order.</summary>
        private static TableField Table()
        {
            var table = new TableField { Name = "Items" };
            table.AddColumn(1, "Article");
            table.AddColumn(2, "Amount");
            // The table spans two pages, and its only header keyword, on page 1, sits at (50, 5)
            // with size 20 × 4.
            table.SetPageCount(2);
            table.AddHeaderKeyword(1, new TableCell { Text = "Amount", Left = 50, Top = 5, Width = 20, Height = 4 });
            // Rows are added out of page and top order, and the amount "1,5" uses a comma.
            foreach (var (page, top, article, amount) in new[] { (1, 40, "Nuts", "3.50"), (0, 30, "Bolts", "12.00"), (0, 10, "Screws", "1,5") })
            {
                var row = table.AddRow();
                row.PageIndex = page;
                row.Top = top; row.Left = 5; row.Width = 90; row.Height = 6;
                row.Cells[0].Text = article;
                row.Cells[1].Text = amount;
            }
            return table;
        }

        private static string Dump(Document doc)
        {
            var lines = new List<string>();
            foreach (var field in doc.Fields.Values)
            {
                lines.Add(field.Name + ":" + field.Type + ":" + field.IsValid);
                if (field is SimpleField s) lines.Add(s.Text + "@" + s.PageIndex + "," + s.AsRect());
                if (field is MultiValueField m) lines.AddRange(m.SubFields.Values.Select(f => f.Name + "=" + f.Text));
                if (field is TableField t)
                {
                    // Shows column IDs with names, then the page count and the end page index.
                    lines.Add(string.Join("|", t.Columns.Select(c => c.ID + c.Name)) + " pages " + t.PageCount + "/" + t.EndPageIndex);
                    lines.AddRange(t.Rows.Select(r => r.PageIndex + "," + r.Top + ":" + string.Join("|", r.Cells.Select(c => c.Text + "@" + c.PageIndex))));
                    lines.AddRange(t.Headers.Select(r => "header:" + string.Join("|", r.Cells.Select(c => c.Text + c.AsRect()))));
                }
            }
            // In these tests the alternatives of intermediate results are always SimpleFields.
            lines.AddRange(doc.IntermediateResults.Values.Select(r => r.Name + ":" + string.Join("|", r.Alternatives.Select(a => ((SimpleField)a).Text))));
            foreach (var page in doc.Pages)
            {
                // "-" marks pages with no words or text lines, which keeps them apart from empty
                // lists.
                lines.Add(page.ImageFilename + "#" + page.ImageFrameIndex + " " + (page.Words == null ? "-" : string.Join(" ", page.Words.Select(w => w.Text + w.AsRect()))));
                lines.Add(page.TextLines == null ? "-" : string.Join(" / ", page.TextLines));
            }
            return string.Join("\n", lines);
        }

        [Fact]
        public void TiffDocumentWithFieldsSurvivesSaveLoadAndUpdate()
        {
            var frames = new[] { Noise(PixelFormatEnum.BlackWhite, 1), Noise(PixelFormatEnum.Gray8, 2) };
            var tif = Path.Combine(_dir, "scans", "batch.tif");
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                foreach (var frame in frames) encoder.AddFrame(frame);
                encoder.Save(tif);
            }
            var doc = DocumentBuilder.CreateDocument(tif);
            // The words come out of reading order. "Invoice" at top 20 forms the first text line,
            // and "Total" and "12.00" at tops 100 and 102 form the second.
            doc.Pages[0].SetWords(new List<Word> { new Word("Total", 10, 100, 40, 12), new Word("Invoice", 10, 20, 60, 12), new Word("12.00", 60, 102, 30, 12) });
            // Page 1 gets an image of its own, which ends up in the StoredImage part, while its
            // source still names frame 1 of the TIFF.
            doc.Pages[1].Image = frames[1].Rotate(RotationType.Clockwise);
            doc.AddField(Simple("InvoiceNumber", "4711", 0));
            doc.AddField(new MultiValueField(new[] { Simple("TotalAmount", "12.00", 0), Simple("Currency", "EUR", 1) }) { Name = "Totals" });
            doc.AddField(Table());
            doc.AddIntermediateResult("Dates").AddAlternative(Simple("Date", "01.02.2020", 1));
            var file = Path.Combine(_dir, "batch.document");
            doc.Save(file);
            Assert.False(doc.IsModified);
            var expected = Dump(doc);
            // The TIFF frame reference is kept as a path relative to the document file.
            Assert.Contains("scans" + Path.DirectorySeparatorChar + "batch.tif#1", expected);
            Assert.Contains("Invoice / Total 12.00", expected);

            // binary and delayed values in parts of their own, the others inline
            using (var package = Package.Open(file, FileMode.Open, FileAccess.Read))
            {
                // Part names are cut at the first underscore and sorted, so the check does not
                // depend on anything after it.
                var parts = package.GetParts().Select(p => p.Uri.OriginalString.Split('_')[0] + " " + p.ContentType).OrderBy(p => p);
                Assert.Equal(new[] { "/Document text/xml", "/InternalFields text/xml", "/InternalIntermediateResults text/xml", "/Pages/PageOCR text/xml", "/Pages/StoredImage application/octet-stream" }, parts);
                var fields = new StreamReader(package.GetParts().Single(p => p.Uri.OriginalString.StartsWith("/InternalFields")).GetStream()).ReadToEnd();
                Assert.Contains("<InternalTableRows inline=\"true\">", fields);
                Assert.Contains("<InternalFields inline=\"true\">", fields);
            }

            var loaded = Document.Load(file);
            Assert.Equal(expected, Dump(loaded));
            // Page 0 is read back from the TIFF frame itself.
            Assert.Equal(frames[0].GetPixels(), loaded.Pages[0].Image.GetPixels());
            // Rotating the 24 × 10 frame clockwise gives the 10 pixel wide stored image, not the
            // 24 pixel TIFF frame.
            Assert.Equal(10, loaded.Pages[1].Image.Width);

            // changes reach the loaded document; re-saved into the same package without loading the stored page image
            loaded = Document.Load(file);
            Assert.False(loaded.IsModified);
            ((TableField)loaded.Fields["Items"]).Rows[0].Cells[1].Text = "4.00";
            ((SimpleField)loaded.IntermediateResults["Dates"].Alternatives[0]).Text = "02.02.2020";
            Assert.Equal(new[] { "IntermediateResult/SimpleField/Text", "TableField/TableRow/TableCell/Text" }, loaded.Modifications.Keys.OrderBy(k => k));
            loaded.Save(file);
            // Saving clears the recorded modifications.
            Assert.Empty(loaded.Modifications);
            var again = Document.Load(file);
            // Row 0 is the Nuts row as added, so only its amount and the date change.
            Assert.Equal(expected.Replace("3.50", "4.00").Replace("01.02.2020", "02.02.2020"), Dump(again));
            Assert.Equal(frames[1].Rotate(RotationType.Clockwise).GetPixels(), again.Pages[1].Image.GetPixels());

            // a loaded multi-value field copies and clears the sub-fields it was loaded with
            var totals = (MultiValueField)Document.Load(file).Fields["Totals"];
            var copy = new MultiValueField { Name = "Copy" };
            // The copy is taken before Clear, which leaves no sub-field text behind.
            totals.CopyTo(copy);
            totals.Clear();
            Assert.Equal("12.00|EUR", string.Join("|", copy.SubFields.Values.Select(f => f.Text)));
            Assert.All(totals.SubFields.Values, f => Assert.Null(f.Text));
        }

        [Fact]
        public void PdfDocumentKeepsWordsAndRendersPagesAfterLoad()
        {
            var pdf = Path.Combine(_dir, "invoice.pdf");
            File.WriteAllBytes(pdf, PdfTests.MakePdf("", (200, 100, "Invoice 4711"), (200, 100, "Total EUR 12")));
            var doc = DocumentBuilder.CreateDocument(pdf);
            Assert.True(doc.IsPdfDocument);
            Assert.Equal("Invoice 4711|Total EUR 12", string.Join("|", doc.Pages.Select(p => string.Join(" / ", p.TextLines))));
            doc.AddField(Table());

            // The document is saved one folder below the PDF, so the stored PDF path becomes
            // relative, with "..".
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "saved")).FullName, "invoice.document"); // not beside the PDF
            doc.Save(file);
            var loaded = Document.Load(file);
            Assert.Equal(Path.Combine("..", "invoice.pdf"), loaded.PdfFileName);
            Assert.Equal(Dump(doc), Dump(loaded));
            // 556 × 278 matches 200 × 100 pt at 200 dpi after rounding: 200 / 72 × 200 ≈ 555.6 and
            // 100 / 72 × 200 ≈ 277.8.
            Assert.Equal(new[] { 556, 278 }, new[] { loaded.Pages[1].Image.Width, loaded.Pages[1].Image.Height });
            Assert.Equal(doc.Pages[1].Image.GetPixels(), loaded.Pages[1].Image.GetPixels());
        }

        [Fact]
        public void StoredPageImagesLoadOnFirstUseAndSurviveUpdatesAndSaveAs()
        {
            var doc = new Document();
            var images = new[] { Noise(PixelFormatEnum.Gray8, 3), Noise(PixelFormatEnum.BlackWhite, 4) };
            // These pages have no source file, so Save stores their images in the package.
            foreach (var image in images) doc.AddPage().Image = image;
            var file = Path.Combine(_dir, "stored.document");
            doc.Save(file);

            // the image parts are read on first use, not by Load
            var loaded = Document.Load(file);
            File.Move(file, file + ".away");
            // With the package moved away, the first access to the image fails, which shows that
            // Load did not read it.
            Assert.Throws<FileNotFoundException>(() => loaded.Pages[0].Image);
            File.Move(file + ".away", file);

            // updating the package: page 0 no longer stored, page 1 never loaded is kept; then saved elsewhere
            loaded = Document.Load(file);
            // Page 0 stops being stored, while the image of page 1 stays unread through this save.
            loaded.Pages[0].SetImageIsSavedInDocument(false);
            loaded.Save(file);
            var copy = Path.Combine(_dir, "copy.document");
            // Saving to a new path must carry over page 1's stored image from the old package.
            Document.Load(file).Save(copy);
            loaded = Document.Load(copy);
            // A page whose stored image was dropped and that has no other source has no image.
            Assert.Null(loaded.Pages[0].Image);
            Assert.Equal(images[1].GetPixels(), loaded.Pages[1].Image.GetPixels());
        }

        [Fact]
        public void TextLineWithoutWordsLoads()
        {
            using (var provider = new PackageStreamProvider(Path.Combine(_dir, "ocr.package"), true))
            {
                string tag;
                using (var writer = new StreamWriter(provider.GetWriteStream("/ocr", false, out tag, false)))
                {
                    // The text line has no Word children, and this case must still load.
                    writer.Write("<OCRData><Words><Word Left='1' Top='2' Width='3' Height='4'>A</Word></Words><TextLines><TextLine Left='1' Top='2' Width='3' Height='4'></TextLine></TextLines></OCRData>");
                }
                Assert.NotNull(new OCRDataStorageConverter { Serializer = new ModelObjectSerializer<Document>(provider) }.ReadFromStorage("/ocr", provider));
            }
        }

        [Fact]
        public void TableRowsSortByPageAndTopAndTheAreaSpansHeaderAndRows()
        {
            var table = Table();
            // Rows sort by page index first, then by top.
            table.SortRows();
            Assert.Equal("0,10 0,30 1,40", string.Join(" ", table.Rows.Select(r => r.PageIndex + "," + r.Top)));

            // The header's bounding rectangle is computed from its cells before the areas are
            // taken.
            table.Headers[1].UpdateBoundingRectangle();
            // Page 0 rows run from top 10 to 30 + 6 = 36, giving (5, 10) with size 90 × 26. On
            // page 1, the header top 5 and the row ending at 46 give a height of 41, and the
            // header's x range of 50 to 70 lies inside 5 to 95.
            Assert.Equal(new Rect(5, 10, 90, 26), table.GetTableArea(0));
            Assert.Equal(new Rect(5, 5, 90, 41), table.GetTableArea(1));
            // Page index 2 lies beyond the table's two pages.
            Assert.Throws<ArgumentOutOfRangeException>(() => table.GetTableArea(2));

            // a change to a header keyword marks the document modified
            var doc = new Document();
            doc.AddField(table);
            // Resetting the flag after AddField means only the header change below gets recorded.
            doc.IsModified = false;
            table.Headers[1].Cells[0].Text = "Total";
            // A header keyword cell reports the same key as a row cell.
            Assert.Equal(new[] { "TableField/TableRow/TableCell/Text" }, doc.Modifications.Keys);
        }
    }
}
