namespace Alnonex.Pellelor.InvoiceSplitting
{
    using Alnonex.Pellelor.Documents;
    using Alnonex.Tenda.Extraction;

    /// <summary>
    /// Conversion from pellelor document to tenda and taldetro document.
    /// </summary>
    public static class DocumentConverter
    {
        /// <summary>
        /// Converts BaseDocument to Document.
        /// </summary>
        /// <param name="baseDocument">BaseDocument source.</param>
        /// <returns>Document destination.</returns>
        public static Tenda.Extraction.Document ConvertBaseToTenda(BaseDocument baseDocument)
        {
            // One provider instance serves every page of this document. Each page passes back its
            // own PageIndex, which LoadPageImage uses as a position in baseDocument.Pages.
            var tendaDoc = new Tenda.Extraction.Document();
            var imageProviderDoc = new BaseDocumentForTendaImageProvider(baseDocument);

            // create tenda page from base page
            foreach (var basePage in baseDocument.Pages)
            {
                var tendaPage = new Tenda.Extraction.Page();
                // Words that are empty or whitespace-only are dropped, so a Tenda page can hold
                // fewer words than its base page.
                var words = GetTendaWordsFromBasePage(basePage);
                tendaPage.SetWords(words);
                // The document tag is always empty here, and the provider ignores it.
                tendaPage.SetImageProvider(imageProviderDoc, basePage.PageIndex, string.Empty);
                tendaDoc.AddPage(tendaPage);
            }

            return tendaDoc;
        }

        /// <summary>
        /// Converts BaseDocument to Document.
        /// </summary>
        /// <param name="baseDocument">BaseDocument source.</param>
        /// <returns>Document destination.</returns>
        public static Taldetro.Classification.Document ConvertBaseToTaldetro(BaseDocument baseDocument)
        {
            var taldetroDocument = new Taldetro.Classification.Document();
            // Same sharing as the Tenda conversion: one provider for all pages, looked up by
            // basePage.PageIndex.
            var imageProviderDoc = new BaseDocumentForTaldetroImageProvider(baseDocument);

            // create taldetro page from base page
            foreach (var basePage in baseDocument.Pages)
            {
                var taldetroPage = new Taldetro.Classification.Page();
                var words = GetTaldetroWordsFromBasePage(basePage);
                // Unlike the Tenda page, the Taldetro page also receives the page's X and Y
                // resolution alongside the word boxes.
                taldetroPage.SetWords(words, basePage.XResolution, basePage.YResolution);
                taldetroPage.SetImageProvider(imageProviderDoc, basePage.PageIndex, string.Empty);
                taldetroDocument.Pages.Add(taldetroPage);
            }

            return taldetroDocument;
        }

        /// <summary>
        /// Gets words from base page.
        /// </summary>
        /// <param name="basePage">BasePage.</param>
        /// <returns>List of taldetro words.</returns>
        private static System.Collections.Generic.List<Taldetro.Classification.Word> GetTaldetroWordsFromBasePage(Alnonex.Pellelor.Documents.Page basePage)
        {
            var words = new System.Collections.Generic.List<Taldetro.Classification.Word>();
            foreach (var baseWord in basePage.Words)
            {
                // Trimmed text is what gets stored, while the box keeps the base word's original
                // Left, Top, Width and Height.
                var text = baseWord.Text.Trim();
                if (text != string.Empty)
                {
                    var word = new Taldetro.Classification.Word(text, baseWord.Left, baseWord.Top, baseWord.Width, baseWord.Height);
                    words.Add(word);
                }
            }

            return words;
        }

        /// <summary>
        /// Gets words from base page.
        /// </summary>
        /// <param name="basePage">BasePage.</param>
        /// <returns>List of tenda words.</returns>
        private static System.Collections.Generic.List<Tenda.Extraction.Word> GetTendaWordsFromBasePage(Alnonex.Pellelor.Documents.Page basePage)
        {
            var words = new System.Collections.Generic.List<Tenda.Extraction.Word>();
            foreach (var baseWord in basePage.Words)
            {
                var text = baseWord.Text.Trim();
                if (text != string.Empty)
                {
                    var word = new Tenda.Extraction.Word(text, baseWord.Left, baseWord.Top, baseWord.Width, baseWord.Height);
                    words.Add(word);
                }
            }

            return words;
        }

        /// <summary>
        /// Implemention of <see cref="Alnonex.Tenda.Extraction.IImageProvider"/> by working with Gavia document.
        /// </summary>
        internal class BaseDocumentForTendaImageProvider : Alnonex.Tenda.Extraction.IImageProvider
        {
            /// <summary>
            /// Base document.
            /// </summary>
            private BaseDocument _baseDocument;

            /// <summary>
            /// Initializes a new instance of the <see cref="BaseDocumentForTendaImageProvider"/> class.
            /// </summary>
            /// <param name="baseDocument">Base document.</param>
            internal BaseDocumentForTendaImageProvider(BaseDocument baseDocument)
            {
                // The document is held by reference, so the page count checked in LoadPageImage is
                // the one current at call time.
                this._baseDocument = baseDocument;
            }

            /// <summary>
            /// Loads page image.
            /// </summary>
            /// <param name="pageIndex">Page index.</param>
            /// <param name="documentTag">Document tag.</param>
            /// <returns>Page image.</returns>
            public Taldetro.Image LoadPageImage(int pageIndex, string documentTag)
            {
                // With 3 pages, indexes 0 to 2 load and index 3 or higher throws
                // ArgumentException, so the Pages indexer is never reached for those.
                if (pageIndex > this._baseDocument.Pages.Count - 1)
                {
                    throw new System.ArgumentException("pageIndex must be lower than number of gavia document pages.");
                }

                return this._baseDocument.Pages[pageIndex].GetPageImage();
            }

            /// <inheritdoc/>
            public Taldetro.Image LoadPageImage(int pageIndex, string documentTag, double xResolution, double yResolution)
            {
                // The requested resolutions are not used, so every resolution yields the same
                // image as the two-argument overload.
                return this.LoadPageImage(pageIndex, documentTag);
            }
        }

        /// <summary>
        /// Implemention of <see cref="Alnonex.Taldetro.Classification.IImageProvider"/> by working with Gavia document.
        /// </summary>
        internal class BaseDocumentForTaldetroImageProvider : Taldetro.Classification.IImageProvider
        {
            /// <summary>
            /// Base document.
            /// </summary>
            private BaseDocument _baseDocument;

            /// <summary>
            /// Initializes a new instance of the <see cref="BaseDocumentForTaldetroImageProvider"/> class.
            /// </summary>
            /// <param name="baseDocument">Base document.</param>
            internal BaseDocumentForTaldetroImageProvider(BaseDocument baseDocument)
            {
                this._baseDocument = baseDocument;
            }

            /// <summary>
            /// Loads page image.
            /// </summary>
            /// <param name="pageIndex">Page index.</param>
            /// <param name="documentTag">Document tag.</param>
            /// <returns>Page image.</returns>
            public Taldetro.Image LoadPageImage(int pageIndex, string documentTag)
            {
                // Same bound as the Tenda provider: an index equal to Pages.Count throws
                // ArgumentException here.
                if (pageIndex > this._baseDocument.Pages.Count - 1)
                {
                    throw new System.ArgumentException("pageIndex must be lower than number of gavia document pages.");
                }

                return this._baseDocument.Pages[pageIndex].GetPageImage();
            }
        }
    }
}
