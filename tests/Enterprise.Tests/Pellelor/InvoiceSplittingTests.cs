/*
 * Checks how the classified pages of a scanned batch are cut into documents and combined
 * afterwards. Splits end on totals, end classes, attachment changes and class changes. The total
 * amount is read from the page words, and the split confidence follows from the page confidences.
 * Document builds pages with synthetic OCR words from text lines, and the string form of Split
 * turns a space-separated class list into such a document plus one classification per page. Show
 * renders a result as "Class:pages=total", so each expectation reads as one string.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Pellelor.Documents;
using Alnonex.Pellelor.InvoiceSplitting;
using Alnonex.Taldetro;
using Xunit;

namespace Enterprise.Tests.Pellelor
{
    public class InvoiceSplittingTests
    {
        // the 5-page batch: cover, invoice of 2 pages, e-mail, invoice of 1 page
        internal static readonly string[][] Batch =
        {
            new[] { "Sehr geehrte Damen und Herren, anbei unsere Rechnungen." },
            new[] { "Rechnung Nr. 4711", "Pos 1 Beratung 100,00" },
            new[] { "Summe netto 100,00", "MwSt 19% 19,00", "Gesamt 119,00" },
            new[] { "Von: buchhaltung@example.com", "Betreff: Rechnungen" },
            new[] { "Rechnung Nr. 4712", "Rechnungsbetrag 59,50" },
        };

        /// <summary>
        /// Each word is 180 × 40 at x = 100 + 200·i and y = 100 + 60·l, with baseline 135 + 60·l
        /// and text line l. The second word of the third line thus sits at (300, 220) with baseline
        /// 255.
        /// </summary>
        internal static List<Word> Words(string[] lines) =>
            lines.SelectMany((line, l) => line.Split(' ').Select((text, i) => new Word(100 + 200 * i, 100 + 60 * l, 180, 40, text, 135 + 60 * l, l, 0, false, true, null))).ToList();

        /// <summary>A document whose pages carry the words of the given lines (no page images).</summary>
        internal static BaseDocument Document(params string[][] pages)
        {
            var document = new BaseDocument("batch.tif", pages.Select((_, i) => new Page(i, 200, 200)).ToList());
            document.SetOCRData(pages.Select(Words).ToList());
            return document;
        }

        private static readonly List<string> InvoiceClasses = new List<string> { "Invoice", "InvoiceEnd", "NoTax" };

        /// <summary>
        /// "InvoiceEnd" is an end class mapped to "Invoice", and "NoTax" pages stand alone. The
        /// tests below expect each split confidence to be the page confidence times 0.9 for splits
        /// closed by a total or the batch end, 0.7 for other splits, and 0.5 when nothing is split.
        /// </summary>
        private static SplitInfo Split(BaseDocument document, IList<PageClassificationData> classes) =>
            new InvoiceSplitterNew(new List<string> { "NoTax" }, "Other", InvoiceClasses, "InvoiceEnd", new Dictionary<string, string> { { "InvoiceEnd", "Invoice" } },
                "Cover", "Email", "Image", new Alnonex.Tenda.Extraction.Project()).CreateDocumentSplits(document, classes, false, 0.5, 0.7, 0.9);

        /// <summary>"Class" per page, "$" after it: the page shows a total.</summary>
        private static SplitInfo Split(string pages, double confidence = 1, params int[] attachments)
        {
            string[] classes = pages.Split(' ');
            // "Invoice$ Invoice" gives page 0 the line "Gesamt 10,00" and page 1 the line "Text".
            // Attachment numbers default to 0 for every page.
            var document = Document(classes.Select(c => new[] { c.EndsWith("$") ? "Gesamt 10,00" : "Text" }).ToArray());
            return Split(document, classes.Select((c, i) => new PageClassificationData(c.TrimEnd('$'), confidence, "Other", attachments.Length > 0 ? attachments[i] : 0)).ToList());
        }

        private static string Show(SplitInfo info) =>
            string.Join(" ", info.SplitDocumentInfos.Select(s => s.ClassifiedDocTypeName + ":" + string.Join(",", s.PageIndices) + (s.TotalAmount == null ? "" : "=" + s.TotalAmount)));

        private static InvoiceCombinerNew Combiner => new InvoiceCombinerNew(InvoiceClasses, "Cover", "Email", "Image", "Other");

        [Fact]
        public void BatchIsSplitIntoCoverInvoicesAndEmailWithTheirTotals()
        {
            var classes = new[] { "Cover", "Invoice", "Invoice", "Email", "Invoice" }.Select(c => new PageClassificationData(c, 1, "Other", 0)).ToList();
            SplitInfo split = Split(Document(Batch), classes);

            // Each total comes from the last page of its invoice: "Gesamt 119,00" on page 2 and
            // "Rechnungsbetrag 59,50" on page 4.
            Assert.Equal("Cover:0 Invoice:1,2=119,00 Email:3 Invoice:4=59,50", Show(split));
            Assert.True(split.IsSplitted);
            // With page confidence 1, every split here is closed by a total or by the batch end,
            // which gives 0.9.
            Assert.Equal(0.9, split.SplitConfidence);
            // The splitter writes the found totals back into the page classifications, with an
            // empty string for pages that have none.
            Assert.Equal(new[] { "", "", "119,00", "", "59,50" }, classes.Select(c => c.TotalAmount));
        }

        [Fact]
        public void CombinerGivesEveryInvoiceTheCoverAndEmailPagesAndLeavesItsInputAlone()
        {
            SplitInfo split = Split("Cover Invoice Invoice$ Email Invoice$");
            SplitInfo combined = Combiner.CombineDocumentSplits(split);

            // Every invoice gets the cover page first and the e-mail page last, around its own
            // pages.
            Assert.Equal("Invoice:0,1,2,3=10,00 Invoice:0,4,3=10,00", Show(combined));
            Assert.True(combined.IsSplitted);
            // The input split must still show the uncombined result.
            Assert.Equal("Cover:0 Invoice:1,2=10,00 Email:3 Invoice:4=10,00", Show(split));
        }

        [Theory]
        [InlineData("Cover Email Other", "Other:2 Cover:0,1")]
        [InlineData("Image Invoice$ Image Other Other", "Image:0,2 Invoice:1=10,00 Other:3,4")]
        public void CombinerMergesImagesAndOthersAndCoverWithEmailWithoutInvoices(string pages, string expected)
        {
            // Builds one single-page split per class directly, so the combiner is tested without
            // the splitter.
            var infos = pages.Split(' ').Select((c, i) => new SplitDocumentInfo(new List<int> { i }, c.TrimEnd('$'), c.EndsWith("$") ? "10,00" : null, null)).ToList();
            Assert.Equal(expected, Show(Combiner.CombineDocumentSplits(SplitInfo.SplitedResult(infos, 1))));
        }

        /// <summary>
        /// A total or an InvoiceEnd page closes an invoice, and each NoTax page is a split of its
        /// own. Other pages join a neighbouring split. In the last case the invoice page without a
        /// total is reported as Other, together with page 2.
        /// </summary>
        [Theory]
        [InlineData("Invoice Invoice Invoice", "Invoice:0,1,2")]
        [InlineData("Invoice$ Invoice Invoice$", "Invoice:0=10,00 Invoice:1,2=10,00")]
        [InlineData("Invoice InvoiceEnd Invoice", "Invoice:0,1 Invoice:2")]
        [InlineData("Invoice$ InvoiceEnd Invoice", "Invoice:0,1=10,00 Invoice:2")]
        [InlineData("NoTax NoTax Invoice", "NoTax:0 NoTax:1 Invoice:2")]
        [InlineData("Other Invoice$ Other Cover Other", "Invoice:0,1,2=10,00 Cover:3,4")]
        [InlineData("Invoice Image Other", "Image:1 Other:0,2")]
        public void SplitsEndWhereClassesAndTotalsSay(string pages, string expected)
        {
            Assert.Equal(expected, Show(Split(pages)));
        }

        [Fact]
        public void EachAttachmentEndsItsOwnSplit()
        {
            Assert.Equal("Invoice:0,1", Show(Split("Invoice Invoice", 1, 0, 0)));
            // Pages with attachment numbers 0 and 1 land in separate splits even without a total.
            Assert.Equal("Invoice:0 Invoice:1", Show(Split("Invoice Invoice", 1, 0, 1)));
        }

        [Theory]
        [InlineData("Invoice InvoiceEnd Invoice", 0.56)] // split without total inside the batch: 0.7 * 0.8
        [InlineData("Invoice$ Invoice", 0.72)] // total or end of batch: 0.9 * 0.8
        [InlineData("Cover Email", 0.5)] // no split: confidence of pages not in a split
        public void SplitConfidenceIsTheLowestOfItsSplits(string pages, double confidence)
        {
            // Six decimals absorb the rounding of products such as 0.7 × 0.8.
            Assert.Equal(confidence, Split(pages, 0.8).SplitConfidence, 6);
        }

        [Theory]
        [InlineData("119,00", "Gesamt 119,00")]
        [InlineData("119,00", "Summe netto 100,00", "Gesamt: EUR 119,00")]
        [InlineData("1.234,56", "TOTAL 1.234,56")]
        [InlineData(null, "Zwischensumme 100,00")]
        [InlineData(null, "Gesamt 3 Positionen")]
        [InlineData(null, "119,00 Gesamt")]
        public void TotalAmountIsTheAmountThatTheLastTotalKeywordLabelsOnItsLine(string total, params string[] lines)
        {
            // Each line set forms a single Invoice page. Per the cases, the amount must follow a
            // total keyword on the same line. "Zwischensumme", a text like "3 Positionen" and an
            // amount before the keyword all give no total.
            SplitInfo split = Split(Document(lines), new List<PageClassificationData> { new PageClassificationData("Invoice", 1, "Other", 0) });
            Assert.Equal(total, split.SplitDocumentInfos.Single().TotalAmount);
        }
    }
}
