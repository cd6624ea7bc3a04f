/*
 * Chooses the text and the image of a training document page that classification gets, driven by
 * the document's XML tags. FilterPageText returns the whole page text when the document is
 * default-tagged or has a full-text tag not bound to a page; otherwise it joins the text spans
 * tagged for that page. FilterPageImage returns an image only for default-tagged documents or
 * those with any image tag, and it prefers the bitonal image.
 */
using System;
using System.Linq;
using System.Text;

using Alnonex.Taldetro;

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Defines the text of an image as the page text of the current page.
    /// </summary>
    public class DefaultContentFilter : IDocumentContentFilter {
        /// <summary>
        /// True only when exactly one tag exists and it is either a Default tag or a Text tag with
        /// TextLength -1, whatever its page index; any second tag makes this false.
        /// </summary>
        private static bool HasDefaultTag(TaggedTrainingDocument doc) {
            System.Collections.ObjectModel.ReadOnlyObservableCollection<ITrainingTag> tags = doc.Tags;
            if (tags.Count == 1) {
                XmlDocumentTag xtag = tags[0] as XmlDocumentTag;
                if (xtag != null) {
                    if (xtag.TagType == XmlDocumentTagType.Default) {
                        return true;
                    } else if (xtag.TagType == XmlDocumentTagType.Text && xtag.TextLength == -1) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike HasDefaultTag, this scans every tag and needs both PageIndex and TextLength to be
        /// -1, so the tag covers all text and no single page.
        /// </summary>
        private static bool HasDefaultTextTag(TaggedTrainingDocument doc) {
            foreach (ITrainingTag tag in doc.Tags) {
                XmlDocumentTag xtag = tag as XmlDocumentTag;
                if (xtag != null && xtag.TagType == XmlDocumentTagType.Text && xtag.PageIndex == -1 && xtag.TextLength == -1) {
                    return true;
                }
            }
            return false;
        }

        private static bool HasImageTag(TaggedTrainingDocument doc) {
            foreach (ITrainingTag tag in doc.Tags) {
                XmlDocumentTag xtag = tag as XmlDocumentTag;
                if (xtag != null && xtag.TagType == XmlDocumentTagType.Image) {
                    return true;
                }
            }
            return false;
        }

        #region IDocumentContentFilter Members

        /// <summary>
        /// The text for the current page is returned.
        /// </summary>
        /// <param name="doc">Specifies training document to operate on.</param>
        /// <param name="pageIndex">Specifies page number in training document.</param>
        /// <returns></returns>
        public string FilterPageText(TaggedTrainingDocument doc, int pageIndex) {
            if (doc == null) {
                throw new ArgumentNullException("doc");
            }
            Document document = doc.OriginalDocument;
            if (pageIndex < 0 || pageIndex >= document.Pages.Count) {
                throw new ArgumentOutOfRangeException("pageIndex");
            }
            string pageText = document.Pages[pageIndex].GetPageText();
            // Whole-page cases are checked before span extraction, so they win over any per-page
            // spans the document also carries.
            if (HasDefaultTag(doc) || HasDefaultTextTag(doc)) {
                return pageText;
            }

            // Only Text tags whose PageIndex equals pageIndex contribute, in tag order, each
            // followed by two line breaks; a page with no such tag yields an empty string, e.g.
            // spans "A" and "B" give "A", newline, newline, "B", newline, newline.
            StringBuilder sb = new StringBuilder();
            foreach (ITrainingTag tag in doc.Tags) {
                XmlDocumentTag textTag = tag as XmlDocumentTag;
                if (textTag != null && textTag.TagType == XmlDocumentTagType.Text && textTag.PageIndex == pageIndex) {
                    if (textTag.TextLength == -1) {
                        sb.Append(pageText);
                    } else {
                        // StartOffset plus TextLength must stay within pageText, or
                        // StringBuilder.Append throws ArgumentOutOfRangeException.
                        sb.Append(pageText, textTag.StartOffset, textTag.TextLength);
                    }
                    sb.AppendLine();
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the bitonal page image, or else the page image, of the current page when the
        /// document is tagged for images; otherwise null.
        /// </summary>
        /// <param name="doc">Specifies training document to operate on.</param>
        /// <param name="pageIndex">Specifies page number in training document.</param>
        /// <returns></returns>
        public Image FilterPageImage(TaggedTrainingDocument doc, int pageIndex) {
            if (doc == null) {
                throw new ArgumentNullException("doc");
            }
            Document document = doc.OriginalDocument;
            if (pageIndex < 0 || pageIndex >= document.Pages.Count) {
                throw new ArgumentOutOfRangeException("pageIndex");
            }
            // Image tags are not matched by page index, so a single Image tag enables images for
            // every page of the document.
            if (HasDefaultTag(doc) || HasImageTag(doc)) {
                Page page = document.Pages[pageIndex];
                if (page.HasBitonalPageImage()) {
                    return page.GetBitonalPageImage();
                } else if (page.HasPageImage()) {
                    return page.GetPageImage();
                } else {
                    return null;
                }
            } else {
                return null;
            }
        }

        #endregion
    }
}
