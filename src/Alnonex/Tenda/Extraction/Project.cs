using System.Linq;
using System.Text.RegularExpressions;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Tenda table extraction project as the invoice splitter uses it (TotalAmountsHelper): on the given pages it finds the
    /// invoice total, the amount that a total keyword labels on its text line, and leaves it in the document's fields as
    /// the sub field "TotalAmount" of a multi value field.
    /// </summary>
    public class Project
    {
        private static readonly string[] TotalKeywords = { "total", "gesamt", "summe", "rechnungsbetrag" };
        /// <summary>
        /// Needs exactly two decimals; for example "1.234,56" and "-12.50" match, while "1234" does
        /// not.
        /// </summary>
        private static readonly Regex AmountPattern = new Regex(@"^-?\d{1,3}([.,' ]?\d{3})*[.,]\d{2}$");

        /// <summary>
        /// Extracts the total amount of the pages startPageIndex .. startPageIndex + pageCount - 1; the last one found
        /// (in page and line order) is the total.
        /// </summary>
        public void Extract(Document document, int startPageIndex, int pageCount)
        {
            SimpleField totalAmount = null;
            for (int pageIndex = startPageIndex; pageIndex < startPageIndex + pageCount && pageIndex < document.Pages.Count; pageIndex++)
            {
                var textLines = document.Pages[pageIndex].TextLines;
                if (textLines == null)
                    continue;

                // Lines are taken top to bottom, so a lower line or a later page replaces an
                // earlier total.
                foreach (TextLine line in textLines.OrderBy(l => l.Top))
                {
                    // The keyword must be the whole word, and a trailing colon is ignored, so
                    // "Total:" counts.
                    int keywordIndex = line.Words.ToList().FindIndex(w => TotalKeywords.Contains(w.Text.TrimEnd(':').ToLowerInvariant()));
                    if (keywordIndex < 0)
                        continue;

                    // Only words after the keyword count, and the last matching one wins.
                    Word amount = line.Words.Skip(keywordIndex + 1).LastOrDefault(w => AmountPattern.IsMatch(w.Text));
                    if (amount != null)
                    {
                        totalAmount = new SimpleField { Name = "TotalAmount", Text = amount.Text, PageIndex = pageIndex, Left = amount.Left, Top = amount.Top, Width = amount.Width, Height = amount.Height, IsValid = true };
                    }
                }
            }

            // Nothing is added when no total was found.
            if (totalAmount != null)
            {
                document.AddField(new MultiValueField(new[] { totalAmount }) { Name = "Totals" });
            }
        }
    }
}
