/*
 * Exercises the document layer around a five-page TIFF batch. It covers OCR words read from a
 * sidecar file, conversion into two other document models, contract data in an XML file beside the
 * document, and turning an extraction result into field categories through a mapping supplied by
 * the caller. WriteBatch runs first in each test: it creates the TIFF, opens it, attaches the
 * shared batch words and saves them as the sidecar. The tests then reopen the file, so they see
 * what comes back from disk. Integration decides per field whether it is exported, renamed or
 * treated as an area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Pellelor.Documents;
using Alnonex.Pellelor.InvoiceSplitting;
using Alnonex.Taldetro;
using Xunit;
using G = Alnonex.Gavia;

namespace Enterprise.Tests.Pellelor
{
    public class PellelorDocumentTests
    {
        /// <summary>The 5-page batch as a TIFF (page i is 100 + i pixels wide) with its words in the .ocr sidecar.</summary>
        private static string WriteBatch()
        {
            // The file is created empty; the encoder below then overwrites it with the TIFF.
            string file = new HostRun().Write("batch.tif", new byte[0]);
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            {
                // Page i is 100 + i pixels wide, so the widths 100 to 104 later show which frame a
                // page image came from.
                for (int i = 0; i < 5; i++) encoder.AddFrame(new Image(100 + i, 140, 200, 200, PixelFormatEnum.BlackWhite));
                using (FileStream fs = File.Create(file)) encoder.Save(fs);
            }
            // The document must be opened from the written TIFF before its words can be attached
            // and saved as the sidecar.
            BaseDocument document = Open(file);
            document.SetOCRData(InvoiceSplittingTests.Batch.Select(InvoiceSplittingTests.Words).ToList());
            OCRUtil.SaveOCRWordsForDocument(document);
            return file;
        }

        private static BaseDocument Open(string file)
        {
            // The file stream is closed as soon as the constructor returns.
            using (FileStream fs = File.OpenRead(file)) return new BaseDocument(file, fs, FileType.Tif);
        }

        [Fact]
        public void TiffDocumentGetsItsWordsFromTheOcrSidecarAndItsPageImagesFromTheTiff()
        {
            BaseDocument document = Open(WriteBatch());

            // Opening does not read the sidecar; only LoadOCRWordsForDocument does.
            Assert.False(document.HasOCRData);
            Assert.True(OCRUtil.LoadOCRWordsForDocument(document));
            Assert.True(document.HasOCRData);
            Assert.Equal(5, document.Pages.Count);
            // Page text is the words joined by single spaces, with a trailing space.
            Assert.Equal("Summe netto 100,00 MwSt 19% 19,00 Gesamt 119,00 ", document.Pages[2].GetPageText());
            Word word = document.Pages[2].Words.Last();
            Assert.Equal(new object[] { 300, 220, 180, 40, 255, 2, true }, new object[] { word.Left, word.Top, word.Width, word.Height, word.Baseline, word.TextlineIndex, word.HasFollowingWhiteSpace });
            Assert.Equal(new[] { 100, 101, 102, 103, 104 }, document.Pages.Select(p => p.GetPageImage().Width));
            // When no sidecar lies beside the document path, loading returns false.
            Assert.False(OCRUtil.LoadOCRWordsForDocument(new BaseDocument(Path.Combine(Path.GetDirectoryName(document.OriginalDocumentFileName), "none.tif"), new Page[0])));
        }

        [Fact]
        public void ConvertersCarryTheWordsAndLoadThePageImagesLazily()
        {
            BaseDocument document = Open(WriteBatch());
            OCRUtil.LoadOCRWordsForDocument(document);

            var tenda = DocumentConverter.ConvertBaseToTenda(document);
            Assert.Equal(5, tenda.Pages.Count);
            // The last text line of page 2 is the third batch line of that page, "Gesamt 119,00".
            Assert.Equal("Gesamt 119,00", tenda.Pages[2].TextLines.Last().ToString());
            // Page 3 is frame 3, hence 103 pixels wide.
            Assert.Equal(103, tenda.Pages[3].Image.Width);

            var taldetro = DocumentConverter.ConvertBaseToTaldetro(document);
            Assert.Contains("Rechnungsbetrag 59,50", taldetro.Pages[4].GetPageText());
            Assert.Equal(104, taldetro.Pages[4].GetPageImage().Width);
        }

        [Fact]
        public void ContractDataIsWrittenToAndReadFromTheSidecarXml()
        {
            var document = new Document(Open(WriteBatch()));
            var provider = new XmlContractDataProvider();
            // Before the XML file exists, the provider returns contract data marked NOT_FOUND_ID.
            Assert.Equal(ContractData.NOT_FOUND_ID, provider.GetContractData(document).ExternalContractId);

            var date = new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc);
            // The XML goes next to the document, under the same name with the extension .xml,
            // where the provider reads it.
            XmlContractDataProvider.CreateXMLFile(Path.ChangeExtension(document.OriginalDocumentFileName, ".xml"), new ContractData("C-7", "BU-1", "Nord", date, null));
            ContractData read = provider.GetContractData(document);
            // The date is compared in UTC, so the result does not depend on the local time zone.
            Assert.Equal(new object[] { "C-7", "BU-1", "Nord", date, null }, new object[] { read.ExternalContractId, read.ExternalBusinessUnitId, read.BusinessUnitName, read.DocumentDate.Value.ToUniversalTime(), read.CapturedDate });
        }

        /// <summary>The host's project mapping as a caller hands it in: Total is exported as "Betrag", Items as an area, Internal not at all.</summary>
        private class Integration : IGaviaProjectIntegration
        {
            /// <summary>
            /// A single document type carries the field types Total, Items and Internal, and every
            /// lookup below uses it.
            /// </summary>
            private readonly G.DocumentType _docType = new G.Project().RootDocumentType;
            public Integration() { foreach (string name in new[] { "Total", "Items", "Internal" }) _docType.AddFieldType(name); }
            public G.DocumentType GetDocType(G.Document gaviaDocument) => _docType;
            /// <summary>
            /// Fields resolve by their category name; "Unknown" has no field type and gets null.
            /// </summary>
            public G.FieldType GetGaviaDocTypeField(G.DocumentType docType, G.Field field) =>
                docType.ContainsFieldTypeName(field.OwnerCategory.CategoryName) ? docType.GetFieldTypeByName(field.OwnerCategory.CategoryName) : null;
            public bool DoExport(G.FieldType field) => field.Name != "Internal";
            public bool IsArea(G.DocumentType docType, G.FieldType field) => field.Name == "Items";
            /// <summary>
            /// Only Total is renamed; null keeps the category name.
            /// </summary>
            public string GetMappedFieldName(G.Document gaviaDocument, G.Field field) => field.OwnerCategory.CategoryName == "Total" ? "Betrag" : null;
            public string GetMappedSubFieldName(G.Document gaviaDocument, G.Subfield subField) => null;
        }

        [Fact]
        public void GaviaExtractionResultBecomesFieldCategoriesAsTheIntegrationMapsThem()
        {
            string text = new HostRun().Write("invoice.txt", "Beratung 100,00\nGesamt 119,00\n");
            G.Document gavia = G.Document.LoadFromTextfile(text);
            var location = new G.EntityLocation();
            // The location holds the last word on page 0 of the loaded text, and the exported
            // field must copy its box.
            location.AddTextItem(gavia.Pages[0].Paragraphs.SelectMany(p => p.Sentences).SelectMany(s => s.Words).Last());
            var total = new G.Field { Text = "119,00", Confidence = 0.8, SourceEntityType = "Amount" };
            total.AddLocation(location);
            var items = new G.Field { Text = "Beratung 100,00", Confidence = 0.6 };
            // There are two subfields, and only Amount gets text, so the Text column stays empty.
            items.InitializeSubfields(new[] { "Text", "Amount" });
            items.Subfields[1].Text = "100,00";
            // Four categories go in. Total and Items are exported, Internal is filtered out by
            // DoExport, and Unknown has no matching field type.
            foreach (var field in new[] { ("Total", total), ("Items", items), ("Internal", new G.Field { Text = "x" }), ("Unknown", new G.Field { Text = "y" }) })
            {
                var category = new G.FieldCategory { CategoryName = field.Item1 };
                category.AddField(field.Item2);
                gavia.AddFieldCategory(category);
            }

            var document = new Document(Open(WriteBatch()));
            document.SetExtractionResult(gavia, new Integration());

            // Only the exported categories remain, in input order, with Total renamed to Betrag.
            Assert.Equal(new[] { "Betrag", "Items" }, document.FieldCategories.Select(c => c.CategoryName));
            Field betrag = document.FieldCategories[0].Fields.Single();
            Assert.Equal(new object[] { "119,00", "Amount", 0.8 }, new object[] { betrag.Text, betrag.SourceEntityType, betrag.Confidence });
            G.TextItem word = location.TextItems[0];
            // The field location carries the word's box and display page unchanged.
            Assert.Equal(new[] { word.Left, word.Top, word.Width, word.Height, location.DisplayPageIndex },
                new[] { betrag.Locations[0].Left, betrag.Locations[0].Top, betrag.Locations[0].Width, betrag.Locations[0].Height, betrag.Locations[0].DisplayPageIndex });
            var area = Assert.IsType<AreaFieldCategory>(document.FieldCategories[1]);
            Assert.True(area.IsArea);
            // Each subfield becomes a column named after it, holding its text.
            Assert.Equal(new[] { "Text=", "Amount=100,00" }, area.AreaFields.Single().Columns.Select(c => c.Name + "=" + c.Text));
            Assert.Equal("Beratung 100,00", area.Fields.Single().Text);
        }
    }
}
