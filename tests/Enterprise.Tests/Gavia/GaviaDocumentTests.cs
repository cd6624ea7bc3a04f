/*
 * Tests the document model end to end. Documents are built from OCR words, text, PDF and TIFF
 * files, then stored as packages and flat XML. Pages and paragraphs are cut out and moved, and OCR
 * words are turned into paragraphs, sentences and table cells. Table boxes, squares and white
 * areas are found on bitonal images. TwoColumnPage lays out two columns of three text lines whose
 * TextLineIndex values alternate between the columns, so the analyzer must separate them by
 * position; WriteTiff writes images as the frames of one multi-page TIFF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnonex.Gavia;
using Alnonex.Taldetro;
using Alnonex.Taldetro.LineAnalysis;
using Xunit;
using BoxFinder = Alnonex.Gavia.BoxFinder;

namespace Enterprise.Tests.Gavia
{
    public class GaviaDocumentTests
    {
        private static string TempDir()
        {
            // A GUID-named folder per call keeps tests from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "gavia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // OCR words of one text line: 8 px per character, 14 px high (about 10 pt at 100 dpi)
        private static void AddLine(List<OCRWord> words, string line, int x, int y, int lineIndex)
        {
            // Words split on single spaces, and x advances by the word width plus a 6 px gap; e.g.
            // "Invoice" at 500 ends at 556, and the next word starts at 562.
            foreach (string t in line.Split(' '))
            {
                // The baseline sits 11 px below the top and 3 px above the bottom.
                words.Add(new OCRWord { Text = t, Left = x, Top = y, Right = x + t.Length * 8, Bottom = y + 14, Baseline = y + 11, TextLineIndex = lineIndex });
                x += t.Length * 8 + 6;
            }
        }

        private static readonly string[] LeftColumn = { "Dear customer, we send", "you the goods you ordered.", "Thank you for your order." };
        private static readonly string[] RightColumn = { "Invoice number 12345", "Date 2020-01-02", "Total 99.50 EUR" };

        private static Page TwoColumnPage()
        {
            var words = new List<OCRWord>();
            for (int i = 0; i < 3; i++)
            {
                // Rows are 20 px apart; left lines get even indices and right lines odd ones, so
                // OCR line order interleaves the columns.
                AddLine(words, LeftColumn[i], 100, 200 + 20 * i, 2 * i);
                AddLine(words, RightColumn[i], 500, 200 + 20 * i, 2 * i + 1);
            }
            // 850 x 1100 px at 100 dpi is 8.5 x 11 inches.
            var page = new Page { XResolution = 100, YResolution = 100, PageWidth = 850, PageHeight = 1100 };
            page.SetOCRWords(words);
            return page;
        }

        /// <summary>
        /// Trimming keeps surrounding whitespace in paragraph text out of the comparisons.
        /// </summary>
        private static string[] ParagraphTexts(Page page) => page.Paragraphs.Select(p => p.Text.Trim()).ToArray();

        private static string Xml(Document document)
        {
            var ms = new MemoryStream();
            document.SaveXML(ms);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static string WriteTiff(string dir, params Image[] frames)
        {
            string file = Path.Combine(dir, "pages.tif");
            // Each frame becomes one TIFF page, in argument order.
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                foreach (Image frame in frames) encoder.AddFrame(frame);
                using (FileStream fs = File.Create(file)) encoder.Save(fs);
            }
            return file;
        }

        // Job 1: package, flat XML and clone keep pages, paragraphs, sentences, words, text lines and categories
        [Fact]
        public void DocumentSavedAsPackageAndAsXmlLoadsBackEqual()
        {
            Page page = TwoColumnPage();
            // After analysis, paragraph 1 is the right column, whose sentence 0 has "12345" as
            // word 2 (Invoice, number, 12345).
            ParagraphAnalyzer.AnalyzePage(page);
            var document = new Document();
            document.AddPage(page);
            var entity = new Entity { Text = "12345" };
            var location = new EntityLocation();
            location.AddTextItem(page.Paragraphs[1].Sentences[0].Words[2]);
            entity.AddLocation(location);
            var entities = new EntityCategory { CategoryName = "InvoiceNumber" };
            entities.AddEntity(entity);
            document.AddEntityCategory(entities);
            var fields = new FieldCategory { CategoryName = "Total" };
            fields.AddField(new Field { Text = "99.50" });
            document.AddFieldCategory(fields);
            // The original's XML is the reference that every copy must reproduce exactly.
            string xml = Xml(document);
            Assert.DoesNotContain("trainedRole", xml); // no word was trained

            var package = new MemoryStream();
            document.Save(package);
            // The package bytes are read back from a fresh stream starting at position 0.
            Document fromPackage = Document.Load(new MemoryStream(package.ToArray()));
            Document fromXml = Document.LoadFromXml(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

            // The package, the XML and the in-memory clone must each give identical XML and keep
            // the entity's link to its word.
            foreach (Document copy in new[] { fromPackage, fromXml, document.Clone() })
            {
                Assert.Equal(xml, Xml(copy));
                Assert.Equal(3, copy.Pages[0].TextLines.Count);
                Assert.Equal("12345", copy.Categories[0].Entities[0].Locations[0].TextItems[0].Text);
                Assert.Equal("99.50", copy.FieldCategories[0].Fields[0].Text);
            }
        }

        [Fact]
        public void PagesAndParagraphsAreCutOutMovedAndRemoved()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "First page text.");
            // The text file gives a one-page document, and the analyzed two-column page becomes
            // page 1.
            Document document = Document.LoadFromTextfile(Path.Combine(dir, "a.txt"));
            Page second = TwoColumnPage();
            ParagraphAnalyzer.AnalyzePage(second);
            document.AddPage(second);

            // Both extractions run before the move, while page 1 is still the two-column page.
            Document fromPage = document.CreateDocumentFromPage(1);
            Document fromParagraph = document.CreateDocumentFromParagraph(second.Paragraphs[1]);
            // After page 1 moves to index 0, the text page sits at index 1, so RemovePage(1) drops
            // it and the two-column page keeps index 0.
            document.MovePage(1, 0);
            document.RemovePage(1);

            Assert.Equal(ParagraphTexts(second), ParagraphTexts(fromPage.Pages[0]));
            // The paragraph copy carries the right column's three text lines along.
            Assert.Equal(new[] { string.Join(" ", RightColumn) }, ParagraphTexts(fromParagraph.Pages[0]));
            Assert.Equal(3, fromParagraph.Pages[0].TextLines.Count);
            Assert.Same(second, Assert.Single(document.Pages));
            Assert.Equal(0, second.PageIndex);
        }

        // Job 2: text, PDF and image files
        [Fact]
        public void TextFileBecomesOneSentenceOfWordsAndWhitespace()
        {
            string file = Path.Combine(TempDir(), "a.txt");
            File.WriteAllText(file, "Hello, world 42!\nBye.");

            // Each Single() shows that the newline starts no new page, paragraph or sentence.
            Sentence sentence = Document.LoadFromTextfile(file).Pages.Single().Paragraphs.Single().Sentences.Single();

            Assert.Equal("Hello , world 42 ! Bye .", string.Join(" ", sentence.Words.Select(w => w.Text)));
            Assert.Equal("Letters Punctuation Letters Digits Punctuation Letters Punctuation", string.Join(" ", sentence.Words.Select(w => w.TextType)));
            // The sentence text keeps the original spacing and newline, unlike the space-joined
            // words.
            Assert.Equal("Hello, world 42!\nBye.", sentence.Text);
        }

        [Fact]
        public void PdfPagesGiveWordsWithPositionsAndRenderedImages()
        {
            string file = Path.Combine(TempDir(), "two.pdf");
            // The first page is portrait, 612 x 792 pt; the second is landscape, 792 x 612 pt.
            File.WriteAllBytes(file, PdfTests.MakePdf("", (612, 792, "Hello PDF world"), (792, 612, "Second page")));

            // Rendering at 100 dpi in both directions maps 72 pt to 100 px.
            Document document = Document.LoadFromPDF(file, 100, 100);

            Assert.Equal(2, document.Pages.Count);
            Word[] words = document.Pages[0].PageWords.ToArray();
            Assert.Equal(new[] { "Hello", "PDF", "world" }, words.Select(w => w.Text));
            Assert.Equal("Hello PDF world", document.Pages[0].Paragraphs[0].Text.Trim());
            Assert.InRange(words[0].Left, 12, 17);                    // 10 pt at 100 dpi (72 pt = 1 inch = 100 px)
            // 742 pt from the top is 742 * 100 / 72 ≈ 1031 px; the range leaves room for font
            // metrics.
            Assert.InRange(words[0].Top + words[0].Height, 1026, 1035); // baseline at 742 pt from the top
            Assert.True(words[1].Left > words[0].Right && words[2].Left > words[1].Right);
            Assert.Equal(new[] { "Second", "page" }, document.Pages[1].PageWords.Select(w => w.Text));
            Image image = document.Pages[1].GetPageImage();
            // 792 x 612 pt at 100 dpi gives 1100 x 850 px.
            Assert.Equal(new[] { 1100, 850 }, new[] { image.Width, image.Height }); // landscape Letter
            Image bitonal = document.Pages[1].GetBitonalPageImage();
            Assert.Equal(PixelFormatEnum.BlackWhite, bitonal.PixelFormat.PixelFormatType);
            // The area around the text must be partly black, neither blank nor filled.
            Assert.InRange(bitonal.CalculateBlackness(10, 765, 95, 22), 0.05, 0.6); // the text
        }

        [Fact]
        public void MultiPageTiffBecomesOnePagePerFrameAndKeepsItsPathInXmlAndPackage()
        {
            string dir = TempDir();
            var gray = new Image(40, 30, 100, 100, PixelFormatEnum.Gray8);
            // The test treats the first 600 bytes as the top 15 rows of 40 one-byte pixels.
            for (int i = 0; i < 600; i++) gray.GetPixels()[i] = 255; // upper half white, lower half black
            // The TIFF lands in a "scans" subfolder, and the package saved below sits one folder
            // up.
            string tif = WriteTiff(Directory.CreateDirectory(Path.Combine(dir, "scans")).FullName, BoxDetectionTests.Bitonal(620, 420, 100, BoxDetectionTests.Grid()), gray);

            Document document = Document.LoadFromImageFile(tif);
            document.SaveXML(Path.Combine(dir, "doc.xml"));
            Document fromXml = Document.LoadFromXml(Path.Combine(dir, "doc.xml"));
            fromXml.ResetPageLayout();        // no package holds its OCR words
            fromXml.Clone().SaveOCRWords();   // nor takes them
            // The calls above must leave both pages in the XML on disk.
            Assert.Equal(2, Document.LoadFromXml(Path.Combine(dir, "doc.xml")).Pages.Count);
            document.Save(Path.Combine(dir, "doc.gdoc")); // the TIFF stands in a subfolder of the package's folder
            Document fromPackage = Document.Load(Path.Combine(dir, "doc.gdoc"));

            Assert.Equal(2, document.Pages.Count);
            Assert.Equal(new[] { 620, 420 }, new[] { document.Pages[0].GetPageImage().Width, document.Pages[0].GetPageImage().Height });
            Image bitonal = document.Pages[1].GetBitonalPageImage();
            Assert.Equal(PixelFormatEnum.BlackWhite, bitonal.PixelFormat.PixelFormatType);
            // Bitonal conversion turns the white upper half into blackness 0 and the black lower
            // half into 1.
            Assert.Equal(new[] { 0.0, 1.0 }, new[] { bitonal.CalculateBlackness(0, 0, 40, 15), bitonal.CalculateBlackness(0, 15, 40, 15) });
            // The page read from XML points at the TIFF by its full path.
            Assert.Equal(tif, fromXml.Pages[1].DefaultImagePath);
            Assert.Equal(PixelFormatEnum.Gray8, fromXml.Pages[1].GetPageImage().PixelFormat.PixelFormatType);
            // The package reload still opens the second frame as Gray8.
            Assert.Equal(PixelFormatEnum.Gray8, fromPackage.Pages[1].GetPageImage().PixelFormat.PixelFormatType);
        }

        // Job 3: OCR words into structure and layout analysis
        [Fact]
        public void OcrWordsInTwoColumnsBecomeTwoParagraphsAndSurviveStorage()
        {
            string dir = TempDir();
            Page page = TwoColumnPage();
            // Before analysis the page has one paragraph holding every word in OCR order, which
            // interleaves the columns.
            string unanalyzed = page.Paragraphs.Single().Text; // before the analysis: all words in reading order

            Assert.True(ParagraphAnalyzer.AnalyzePage(page));

            Assert.Equal(new[] { string.Join(" ", LeftColumn), string.Join(" ", RightColumn) }, ParagraphTexts(page));
            Assert.All(page.Paragraphs, p => Assert.Equal(ParagraphType.RunningText, p.ParagraphType));
            var document = new Document();
            document.AddPage(page);
            // The source is saved first so that SaveOCRWords has a package to write into; the
            // target is saved before words are copied into it.
            document.Save(Path.Combine(dir, "source.gdoc"));
            document.SaveOCRWords();
            var target = new Document();
            target.AddPage(new Page());
            target.Save(Path.Combine(dir, "target.gdoc"));
            // The copied words reach the in-memory target page too, as its analysis next shows.
            document.CopyOCRWords(target);

            Assert.True(ParagraphAnalyzer.AnalyzePage(target.Pages[0]));
            Assert.Equal(ParagraphTexts(page), ParagraphTexts(target.Pages[0]));
            Page stored = Document.Load(Path.Combine(dir, "target.gdoc")).Pages[0];
            // Loaded from disk, the page has no paragraphs until its layout is reset from the
            // stored words.
            Assert.Empty(stored.Paragraphs);
            Assert.True(stored.ResetPageLayout()); // reads the copied OCR words from the package
            // The reset gives the single unanalyzed paragraph, the same text captured before
            // analysis.
            Assert.Equal(unanalyzed, stored.Paragraphs.Single().Text);
        }

        [Fact]
        public void PageImageAddsHandwritingAndBoxesSplitTheTable()
        {
            var rects = new List<int[]>();
            // The grid of Grid, moved down to start at y 300 on an 850 x 1100 page, leaves room
            // for the letter text above it.
            foreach (int y in new[] { 300, 450, 600 }) rects.Add(new[] { 50, y, 503, 3 });
            foreach (int x in new[] { 50, 216, 383, 550 }) rects.Add(new[] { x, 300, 3, 303 });
            // Each stroke is 2 px wide and 6 px high, shifted 1 px right per step and cycling
            // through 10 heights.
            for (int i = 0; i < 40; i++) rects.Add(new[] { 400 + i, 100 + i % 10, 2, 6 }); // a scribble right of the first line
            string tif = WriteTiff(TempDir(), BoxDetectionTests.Bitonal(850, 1100, 100, rects.ToArray()));
            var words = new List<OCRWord>();
            AddLine(words, "Dear customer, we send you", 60, 100, 0);
            AddLine(words, "the goods listed in the", 60, 120, 1);
            AddLine(words, "table below. Thank you.", 60, 140, 2);
            AddLine(words, "Apples", 160, 320, 3); AddLine(words, "Pears", 224, 320, 3); AddLine(words, "Plums", 391, 320, 3); // 16 px apart across a line
            // "12" at 192 ends at 208 and "7" starts at 224, the same 16 px gap as in the row
            // above.
            AddLine(words, "12", 192, 470, 4); AddLine(words, "7", 224, 470, 4); AddLine(words, "3", 391, 470, 4);
            // Only this page carries the image; the other gets the same words without one, so they
            // differ only in what the image adds.
            Page withImage = Document.LoadFromImageFile(tif).Pages[0];
            withImage.SetOCRWords(words);
            Page withoutImage = new Page { XResolution = 100, YResolution = 100, PageWidth = 850, PageHeight = 1100 };
            withoutImage.SetOCRWords(words);

            ParagraphAnalyzer.AnalyzePage(withImage);
            ParagraphAnalyzer.AnalyzePage(withoutImage);

            Word handwritten = Assert.Single(withImage.PageWords, w => w.TextType == TextType.Handwritten);
            Assert.Equal(new[] { 400, 100, 41, 15 }, new[] { handwritten.Left, handwritten.Top, handwritten.Width, handwritten.Height });
            // One paragraph more than on the page without the image comes before the table cells.
            Assert.Equal(new[] { "Apples", "Pears", "Plums", "12", "7", "3" }, ParagraphTexts(withImage).Skip(2)); // one paragraph per cell
            // The page size comes from the 850 x 1100 image.
            Assert.Equal(new[] { 850, 1100 }, new[] { withImage.PageWidth, withImage.PageHeight });
            Assert.DoesNotContain(withoutImage.PageWords, w => w.TextType == TextType.Handwritten);
            // Without lines, words only 16 px apart in a row join, while "Plums" at 391 stays
            // apart.
            Assert.Equal(new[] { "Apples Pears", "Plums", "12 7", "3" }, ParagraphTexts(withoutImage).Skip(1)); // no line between them
        }

        [Fact]
        public void AlignedColumnsBecomeTableParagraphsWithOneSentencePerLine()
        {
            var words = new List<OCRWord>();
            string[] names = { "Apples", "Pears", "Plums", "Cherries" }, counts = { "12", "7", "3", "25" }, prices = { "3.50", "2.10", "1.99", "8.00" };
            for (int i = 0; i < 4; i++)
            {
                // Three columns at x 100, 400 and 600, each item its own OCR text line, rows 20 px
                // apart.
                AddLine(words, names[i], 100, 300 + 20 * i, 3 * i);
                AddLine(words, counts[i], 400, 300 + 20 * i, 3 * i + 1);
                AddLine(words, prices[i], 600, 300 + 20 * i, 3 * i + 2);
            }
            var page = new Page { XResolution = 100, YResolution = 100, PageWidth = 850, PageHeight = 1100 };
            page.SetOCRWords(words);

            ParagraphAnalyzer.AnalyzePage(page);

            Assert.Equal(3, page.Paragraphs.Count);
            Assert.All(page.Paragraphs, p => Assert.Equal(ParagraphType.Table, p.ParagraphType));
            // Paragraph 1 is the counts column, with one sentence per row.
            Assert.Equal(counts, page.Paragraphs[1].Sentences.Select(s => s.Text.Trim()));
        }

        [Fact]
        public void SentencesSplitAfterMarkedWordsAndMergeBack()
        {
            Page page = TwoColumnPage();
            ParagraphAnalyzer.AnalyzePage(page);
            Paragraph paragraph = page.Paragraphs[0];
            // Analysis makes punctuation separate words, so the flag lands on the "." words; the
            // expected result below has two sentences.
            foreach (Word w in paragraph.Sentences[0].Words.Where(w => w.Text == ".")) w.SplitSentenceAfterWord = true;

            paragraph.ApplySentenceSplitting();

            Assert.Equal(new[] { "Dear customer, we send you the goods you ordered.", "Thank you for your order." }, paragraph.Sentences.Select(s => s.Text.Trim()));
            // Merging the first sentence with its successor gives back one sentence equal to the
            // whole column.
            paragraph.MergeNextSentence(paragraph.Sentences[0]);
            Assert.Equal(string.Join(" ", LeftColumn), paragraph.Sentences.Single().Text.Trim());
        }

        // Job 4: table boxes from the lines of a TIFF page, squares and white boxes
        [Theory]
        [InlineData(BoxOverlapMode.LeaveAll, 18)]     // every pair of crossing lines
        [InlineData(BoxOverlapMode.LeaveSmallest, 6)] // the cells
        [InlineData(BoxOverlapMode.LeaveBiggest, 1)]  // the whole grid
        public void TiffWithDrawnGridYieldsItsCellBoxes(BoxOverlapMode mode, int expected)
        {
            string tif = WriteTiff(TempDir(), BoxDetectionTests.Bitonal(620, 420, 100, BoxDetectionTests.Grid()));
            Image bitonal = Document.LoadFromImageFile(tif).Pages[0].GetBitonalPageImage();
            LineDetectionResult lines = new LineFinder().DetectLines(bitonal);

            // Default settings return the six cells row by row, with edges on the lines' centre
            // rows; e.g. 51 for the line drawn from 50 to 52, and width 217 - 51 = 166.
            IList<BoundingRectangle> cells = new BoxFinder().DetectBoxes(lines.HorizontalLines, lines.VerticalLines, 100, 100);
            IList<BoundingRectangle> boxes = new BoxFinder { OverlapMode = mode, MaxBoxArea = 100000 }.DetectBoxes(lines.HorizontalLines, lines.VerticalLines, 100, 100);

            Assert.Equal(new[] { "51,51,166,150", "217,51,167,150", "384,51,167,150", "51,201,166,150", "217,201,167,150", "384,201,167,150" },
                cells.Select(b => $"{b.Left},{b.Top},{b.Width},{b.Height}"));
            // LeaveAll's 18 is two of the 3 horizontal lines times two of the 4 vertical lines: 3
            // × 6.
            Assert.Equal(expected, boxes.Count);
        }

        [Fact]
        public void BoxWhoseSidesStopShortOfTheBottomLineIsFound()
        {
            var top = new Line { StartX = 50, EndX = 350, StartY = 50, EndY = 50, Width = 3 };
            var bottom = new Line { StartX = 50, EndX = 350, StartY = 150, EndY = 150, Width = 3 };
            var left = new Line { StartX = 50, EndX = 50, StartY = 50, EndY = 142, Width = 3 };   // 8 px short
            var right = new Line { StartX = 350, EndX = 350, StartY = 50, EndY = 142, Width = 3 };

            // The sides end 8 px above the bottom line, yet the box still gets its full height of
            // 100.
            IList<BoundingRectangle> boxes = new BoxFinder().DetectBoxes(new[] { top, bottom }, new[] { left, right }, 100, 100);

            Assert.Equal("50,50,300,100", $"{boxes.Single().Left},{boxes.Single().Top},{boxes.Single().Width},{boxes.Single().Height}");
        }

        /// <summary>
        /// Builds a square outline from four rectangles (top, bottom, left and right edges), each
        /// thickness px thick.
        /// </summary>
        private static int[][] Frame(int left, int top, int size, int thickness) => new[]
        {
            new[] { left, top, size, thickness }, new[] { left, top + size - thickness, size, thickness },
            new[] { left, top, thickness, size }, new[] { left + size - thickness, top, thickness, size },
        };

        [Fact]
        public void SquaresAndTheLargestWhiteBoxAreFound()
        {
            var rects = new List<int[]>(Frame(50, 50, 24, 2).Concat(Frame(150, 50, 24, 2)).Concat(Frame(250, 50, 40, 2)));
            rects.Add(new[] { 50, 150, 200, 2 }); // a line is no square
            var finder = new BoxFinder { MinBoxWidth = 3, MinBoxHeight = 3, MaxBoxWidth = 20, MaxBoxHeight = 20, OverlapMode = BoxOverlapMode.LeaveBiggest };

            IList<BoundingRectangle> squares = finder.DetectSquares(BoxDetectionTests.Bitonal(400, 300, 100, rects.ToArray()));
            // The white box is sought inside a 100 px frame with 3 px edges, whose interior runs
            // from 53 to 146, i.e. 94 px.
            BoundingRectangle white = new BoxFinder().DetectMaxWhiteBox(BoxDetectionTests.Bitonal(300, 300, 100, Frame(50, 50, 100, 3)), 20, 20, 200, 200, 0, 5);

            // Each square is reported 2 px narrower than its drawn frame, e.g. 24 → 22 and 40 →
            // 38.
            Assert.Equal(new[] { "50,50,22", "150,50,22", "250,50,38" }, squares.Select(b => $"{b.Left},{b.Top},{b.Width}"));
            Assert.Equal(new[] { 53, 53, 94, 94 }, new[] { white.Left, white.Top, white.Width, white.Height });
        }

        [Theory]
        [InlineData(0, 0, 10, 10, "5,5,5,5")]
        [InlineData(10, 10, 5, 5, "0,0,0,0")]  // touching corners: no common area
        public void IntersectionOfRectanglesIsEmptyWhenTheyDoNotOverlap(int left, int top, int width, int height, string expected)
        {
            var a = new BoundingRectangle { Left = 5, Top = 5, Width = 5, Height = 5 };
            var b = new BoundingRectangle { Left = left, Top = top, Width = width, Height = height };

            // a spans 5 to 10 on both axes; the first b (0 to 10) covers it and gives a itself,
            // while the second b starts at 10, where a ends.
            BoundingRectangle r = BoundingRectangle.Intersect(a, b);

            Assert.Equal(expected, $"{r.Left},{r.Top},{r.Width},{r.Height}");
            // Intersects must agree with whether the intersection is non-empty.
            Assert.Equal(expected != "0,0,0,0", a.Intersects(b));
        }
    }
}
