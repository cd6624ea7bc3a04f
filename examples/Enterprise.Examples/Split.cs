using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Pellelor.Documents;
using Alnonex.Pellelor.InvoiceSplitting;
using Alnonex.Taldetro.PDF;
using Newtonsoft.Json;
using PRISAVIA.DocumentStructuring;

namespace Enterprise.Examples
{
    // split <file.tif|file.pdf> <class of page 1> <class of page 2> ...: builds the Pellelor document from the file and
    // its .ocr sidecar (else the PDF's words), splits it by the page classes given (total amounts found by the Tenda
    // project), combines the splits and prints them as the split data JSON that the structuring activity reads from
    // DSA_JSON. Page n of the file stands for the page with the id 0000000n-0000-0000-0000-000000000000 (hex) of the
    // batch document 00000000-0000-0000-0000-000000000001.
    public static class SplitExample
    {
        const string Other = "Other", Cover = "Cover", Email = "Email", Image = "Image", InvoiceEnd = "InvoiceEnd", NoTax = "NoTax";
        static readonly List<string> InvoiceOfferClasses = new List<string> { "Invoice", "Offer", InvoiceEnd, NoTax };

        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Enterprise.Examples.exe split <file.tif|file.pdf> <class of page 1> <class of page 2> ...");
                Console.Error.WriteLine("classes: Invoice, Offer, InvoiceEnd (last page, maps to Invoice), NoTax (one-page invoice without taxes, maps to Invoice), Cover, Email, Image, Other");
                return 2;
            }

            string file = Path.GetFullPath(args[0]);
            FileType type = Path.GetExtension(file).ToLowerInvariant() == ".pdf" ? FileType.Pdf : FileType.Tif;
            BaseDocument document;
            using (FileStream stream = File.OpenRead(file))
                document = new BaseDocument(file, stream, type);
            if (!OCRUtil.LoadOCRWordsForDocument(document) && type == FileType.Pdf)
                document.SetOCRData(ReadPdfWords(document));

            string[] classes = args.Skip(1).ToArray();
            if (classes.Length != document.Pages.Count)
            {
                Console.Error.WriteLine("{0} has {1} pages, {2} classes were given", file, document.Pages.Count, classes.Length);
                return 2;
            }

            var pageClassifications = classes.Select(c => new PageClassificationData(c, 1.0, Other, 0)).ToList();
            var splitter = new InvoiceSplitterNew(new List<string> { NoTax }, Other, InvoiceOfferClasses, InvoiceEnd,
                new Dictionary<string, string> { { InvoiceEnd, "Invoice" }, { NoTax, "Invoice" } }, Cover, Email, Image, new Alnonex.Tenda.Extraction.Project());
            SplitInfo splits = splitter.CreateDocumentSplits(document, pageClassifications, false, 0.5, 0.7, 0.9);
            SplitInfo combined = new InvoiceCombinerNew(InvoiceOfferClasses, Cover, Email, Image, Other).CombineDocumentSplits(splits);

            foreach (var split in splits.SplitDocumentInfos)
                Console.Error.WriteLine("split {0}: pages {1}, total {2}", split.ClassifiedDocTypeName, string.Join(",", split.PageIndices), split.TotalAmount);
            Console.Error.WriteLine("combined (confidence {0}):", combined.SplitConfidence);
            foreach (var split in combined.SplitDocumentInfos)
                Console.Error.WriteLine("  {0}: pages {1}, total {2}", split.ClassifiedDocTypeName, string.Join(",", split.PageIndices), split.TotalAmount);

            Guid documentId = new Guid(0, 0, 0, new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 });
            var splitData = new SplitData
            {
                DocumentId = documentId,
                IndexFields = new List<SplitDataIndexField>(),
                ChildDocuments = combined.SplitDocumentInfos.Select(split => new SplitDataChildDocument
                {
                    DocumentType = split.ClassifiedDocTypeName,
                    IndexFields = split.TotalAmount == null ? new List<SplitDataIndexField>()
                        : new List<SplitDataIndexField> { new SplitDataIndexField { Name = "TotalAmount", Value = split.TotalAmount, Confidence = combined.SplitConfidence } },
                    Pages = split.PageIndices.Select(i => new SplitDataPageMapping { PageId = new Guid(i + 1, 0, 0, new byte[8]), ParentDocumentId = documentId, PageIndex = i, Visible = true }).ToList()
                }).ToList()
            };
            Console.WriteLine(JsonConvert.SerializeObject(splitData, Formatting.Indented));
            return 0;
        }

        static List<List<Word>> ReadPdfWords(BaseDocument document)
        {
            var pagesWords = new List<List<Word>>();
            using (var stream = new MemoryStream(document.OriginalDocumentRawData))
            using (var pdf = new PDFDocument(stream))
                for (int i = 0; i < pdf.PageCount; i++)
                    pagesWords.Add(pdf.Pages[i].GetPageText(200, 200, false, new char[0])
                        .Select(w => new Word(w.Left, w.Top, w.Width, w.Height, w.Text, w.Top + w.Height, 0, 0, false, true, null)).ToList());
            return pagesWords;
        }
    }
}
