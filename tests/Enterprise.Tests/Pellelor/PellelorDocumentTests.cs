using System.IO;
using System.Linq;
using Alnonex.Pellelor.Documents;
using Alnonex.Pellelor.InvoiceSplitting;
using Alnonex.Taldetro;
using Xunit;

namespace Enterprise.Tests.Pellelor
{
    public class PellelorDocumentTests
    {
        /// <summary>The 5-page batch as a TIFF (page i is 100 + i pixels wide) with its words in the .ocr sidecar.</summary>
        private static string WriteBatch()
        {
            string file = new HostRun().Write("batch.tif", new byte[0]);
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                for (int i = 0; i < 5; i++) encoder.AddFrame(new Image(100 + i, 140, 200, 200, PixelFormatEnum.BlackWhite));
                using (FileStream fs = File.Create(file)) encoder.Save(fs);
            }
            BaseDocument document = Open(file);
            document.SetOCRData(InvoiceSplittingTests.Batch.Select(InvoiceSplittingTests.Words).ToList());
            OCRUtil.SaveOCRWordsForDocument(document);
            return file;
        }

        private static BaseDocument Open(string file)
        {
            using (FileStream fs = File.OpenRead(file)) return new BaseDocument(file, fs, FileType.Tif);
        }

        [Fact]
        public void TiffDocumentGetsItsWordsFromTheOcrSidecarAndItsPageImagesFromTheTiff()
        {
            BaseDocument document = Open(WriteBatch());

            Assert.False(document.HasOCRData);
            Assert.True(OCRUtil.LoadOCRWordsForDocument(document));
            Assert.True(document.HasOCRData);
            Assert.Equal(5, document.Pages.Count);
            Assert.Equal("Summe netto 100,00 MwSt 19% 19,00 Gesamt 119,00 ", document.Pages[2].GetPageText());
            Word word = document.Pages[2].Words.Last();
            Assert.Equal(new object[] { 300, 220, 180, 40, 255, 2, true }, new object[] { word.Left, word.Top, word.Width, word.Height, word.Baseline, word.TextlineIndex, word.HasFollowingWhiteSpace });
            Assert.Equal(new[] { 100, 101, 102, 103, 104 }, document.Pages.Select(p => p.GetPageImage().Width));
            Assert.False(OCRUtil.LoadOCRWordsForDocument(new BaseDocument(Path.Combine(Path.GetDirectoryName(document.OriginalDocumentFileName), "none.tif"), new Page[0])));
        }

        [Fact]
        public void ConvertersCarryTheWordsAndLoadThePageImagesLazily()
        {
            BaseDocument document = Open(WriteBatch());
            OCRUtil.LoadOCRWordsForDocument(document);

            var tenda = DocumentConverter.ConvertBaseToTenda(document);
            Assert.Equal(5, tenda.Pages.Count);
            Assert.Equal("Gesamt 119,00", tenda.Pages[2].TextLines.Last().ToString());
            Assert.Equal(103, tenda.Pages[3].Image.Width);

            var taldetro = DocumentConverter.ConvertBaseToTaldetro(document);
            Assert.Contains("Rechnungsbetrag 59,50", taldetro.Pages[4].GetPageText());
            Assert.Equal(104, taldetro.Pages[4].GetPageImage().Width);
        }
    }
}
