/*
 * Builds small PDFs in memory and checks the PDF library against them: page sizes in millimetres,
 * word positions at a chosen resolution, rendered pixels, single-page extraction, saving over a
 * larger existing file, delimiter handling, and the exceptions for unreadable or encrypted input.
 * MakePdf lays out the catalog, the page tree, the font, and one content stream plus one page
 * object per page. It then writes an xref table from offsets it records while appending, so the
 * byte positions stay exact. Other test classes call MakePdf too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnonex.Taldetro.PDF;
using Xunit;

namespace Enterprise.Tests
{
    public class PdfTests
    {
        // A PDF with one line of Helvetica 12pt at (10, 50) per page; sizes in points. Shared by the Gavia and Tenda tests.
        internal static byte[] MakePdf(string trailerExtra, params (int w, int h, string text)[] pages)
        {
            // Object 2, the page tree, stays null until all page object numbers are known. An
            // object's number is its list index plus one, so the font is 3 0 R, as the page
            // resources expect.
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (var p in pages)
            {
                // The text goes into a PDF literal string without escaping, so it must keep any
                // parentheses balanced.
                string content = $"BT /F1 12 Tf 10 50 Td ({p.text}) Tj ET";
                objs.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                // At this point objs.Count is the number of the content stream just added. For the
                // first page the stream is object 4 and this page object becomes 5; for the second
                // page they are 6 and 7.
                objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {p.w} {p.h}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
                kids.Add($"{objs.Count} 0 R");
            }
            objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Length} >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            // Each offset is taken before its object is appended. ASCII encoding maps every
            // character to one byte, so the character count is the byte offset the xref needs.
            for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = sb.Length;
            // Entry 0 is the head of the free list, hence one more entry than there are objects.
            sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
            // trailerExtra is spliced into the trailer dictionary as it stands, so it must bring
            // its own trailing space.
            sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R {trailerExtra}>>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private static string Words(List<PDFWord> words) => string.Join("|", words.Select(w => w.Text));

        [Fact]
        public void TwoPagePdfGivesSizesWordsImageAndSplits()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, MakePdf("", (200, 100, "Hello World"), (300, 150, "Second page.")));
            try
            {
                using (var doc = new PDFDocument(path))
                {
                    Assert.Equal(2, doc.PageCount);
                    // 200 pt at 25.4 mm per 72 pt is about 70.556 mm, compared to three decimals.
                    Assert.Equal(200 * 25.4 / 72, doc.Pages[0].Width, 3);
                    Assert.Equal(150 * 25.4 / 72, doc.Pages[1].Height, 3);
                    Assert.Equal(0, doc.Pages[0].RotationAngle);

                    // At 144 dpi one point is two pixels, so positions below are in pixels of a
                    // 400 × 200 page.
                    List<PDFWord> words = doc.Pages[0].GetPageText(144, 144);
                    Assert.Equal("Hello|World", Words(words));
                    Assert.InRange(words[0].Left, 18, 26);                 // x = 10pt at 2 px/pt
                    Assert.InRange(words[0].Top + words[0].Height, 96, 104); // baseline y = 50pt from the bottom of 100pt
                    Assert.InRange(words[0].Height, 14, 26);
                    Assert.True(words[1].Left > words[0].Left + words[0].Width);
                    Assert.Equal("Second|page", Words(doc.Pages[1].GetPageText(72, 72)));

                    // 200 × 100 pt at 2 px/pt gives 400 × 200 pixels, and four bytes per Bgra32
                    // pixel give a stride of 1600.
                    PDFImage image = doc.Pages[0].CreatePageImage(144, 144);
                    Assert.Equal(new[] { 400, 200, 1600 }, new[] { image.Width, image.Height, image.Stride });
                    Assert.Equal(PDFImagePixelFormatEnum.Bgra32, image.PixelFormat);
                    Assert.Equal(new byte[] { 255, 255, 255, 255 }, image.Pixels.Take(4));
                    // Row 90 lies 10 px above the baseline at row (100 − 50) × 2 = 100, inside the
                    // glyphs of 12 pt text, which are 24 px tall at this scale.
                    Assert.Contains(image.Pixels.Skip(90 * 1600).Take(1600), b => b < 128); // ink on the text line
                }

                // Copies page i alone into a new PDF, then reopens it from a byte copy of the
                // saved stream.
                for (int i = 0; i < 2; i++)
                {
                    var single = new MemoryStream();
                    using (var creator = new PDFDocumentCreator())
                    {
                        creator.AddPagesFromPdf(path, i, 1);
                        creator.SaveToStream(single);
                    }
                    using (var doc = new PDFDocument(new MemoryStream(single.ToArray())))
                    {
                        Assert.Equal(1, doc.PageCount);
                        Assert.Equal(new[] { "Hello|World", "Second|page" }[i], Words(doc.Pages[0].GetPageText(72, 72)));
                    }
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SavingOverALargerFileLeavesOnlyTheNewDocument()
        {
            string path = Path.GetTempFileName();
            // The 100000 zero bytes are far more than the generated PDF, so any tail left from the
            // old content would show in the file length.
            File.WriteAllBytes(path, new byte[100000]);
            try
            {
                var saved = new MemoryStream();
                using (var doc = new PDFDocument(new MemoryStream(MakePdf("", (200, 100, "Hello World")))))
                {
#pragma warning disable 618 // PDFDocument's own saving is deprecated but still offered
                    doc.SaveToStream(saved);
                    doc.SaveToFile(path);
#pragma warning restore 618
                }
                Assert.Equal(saved.Length, new FileInfo(path).Length); // the same but for the random /ID
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData(false, "Second|page|1|2")]
        [InlineData(true, "Second| |page|.|1|.|2")]
        public void DelimitersSplitWordsAndAreKeptOnlyWhenAsked(bool keepDelimiters, string expected)
        {
            // Both the space and '.' split words. With keepDelimiters, each delimiter also becomes
            // a word of its own.
            using (var doc = new PDFDocument(new MemoryStream(MakePdf("", (300, 150, "Second page.1.2")))))
                Assert.Equal(expected, Words(doc.Pages[0].GetPageText(72, 72, keepDelimiters, new[] { '.' })));
        }

        [Theory]
        [InlineData("not a pdf", typeof(PDFParsingException))]
        [InlineData("/Encrypt << /Filter /Standard /V 1 /R 2 /P -4 /O <0102030405060708090A0B0C0D0E0F100102030405060708090A0B0C0D0E0F10> /U <0102030405060708090A0B0C0D0E0F100102030405060708090A0B0C0D0E0F10> >> /ID [<0102030405060708090A0B0C0D0E0F10> <0102030405060708090A0B0C0D0E0F10>] ", typeof(PDFSecurityException))]
        public void UnreadableInputRaisesTheIntendedException(string input, Type expected)
        {
            // Inputs that start with "/" are extra trailer entries for a generated PDF. Anything
            // else is used as raw bytes that are not a PDF.
            byte[] data = input.StartsWith("/") ? MakePdf(input, (200, 100, "x")) : Encoding.ASCII.GetBytes(input);
            var stream = new MemoryStream(data);
            Assert.Throws(expected, () => new PDFDocument(stream));
            Assert.False(stream.CanRead); // the document owns the stream, also when opening fails
        }
    }
}
