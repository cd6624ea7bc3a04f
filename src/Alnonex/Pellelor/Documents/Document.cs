using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Taldetro;
using Alnonex.Taldetro.Document;
using Alnonex.Taldetro.PDF;

namespace Alnonex.Pellelor.Documents
{
    /// <summary>
    /// A wrapper for BaseDocument, which exists only on the extraction result object.
    /// This serves as the general object which contains all of the fields
    /// </summary>
    public class Document
    {
        private const int DEFAULT_DPI_X = 200;
        private const int DEFAULT_DPI_Y = 200;

        /// <summary>
        /// Contains the actual base document ref
        /// </summary>
        protected BaseDocument _baseDocument;
        private ContractData _contractData;
        private string _documentTypeName;
        private DateTime _processingDate;
        private DateTime _documentDate;
        private IList<FieldCategory> _fieldCategories;

        #region constructors
        /// <summary>
        /// Constructs a new Document 
        /// </summary>
        /// <param name="originalDocumentFileName">The original document's filename (full path with filename)</param>
        /// <param name="originalDocumentRawData">The original document data given as a stream</param>
        /// <param name="originalDocumentFileType">The document choose from the <see cref="FileType"/> enum</param>
        /// <param name="pagesWords">The word list after OCR by page</param>
        public Document(string originalDocumentFileName, DateTime documentDate, Stream originalDocumentRawData, FileType originalDocumentFileType, List<List<Word>> pagesWords)
        {
            _documentDate = documentDate;
            _fieldCategories = null;
            // Stamped in UTC when the document is built; the internal setter can change it later.
            _processingDate = DateTime.UtcNow;
            // The base document has to exist before SetOCRData, because SetOCRData forwards to it.
            _baseDocument = new BaseDocument(originalDocumentFileName, originalDocumentRawData, originalDocumentFileType);
            SetOCRData(pagesWords);
        }

        /// <summary>
        /// Constructs a new Document 
        /// </summary>
        /// <param name="originalDocumentFileName">The original document's filename (full path with filename)</param>
        /// <param name="originalDocumentRawData">The original document data given as a stream</param>
        /// <param name="originalDocumentFileType">The document choose from the <see cref="FileType"/> enum</param>
        public Document(string originalDocumentFileName, DateTime documentDate, Stream originalDocumentRawData, FileType originalDocumentFileType)
            : this(originalDocumentFileName, documentDate, originalDocumentRawData, originalDocumentFileType, null)
        {
        }

        /// <summary>
        /// Builds a Document around an existing base document. Both dates stay at
        /// default(DateTime), the field categories stay null, and no OCR data is set here.
        /// </summary>
        public Document(BaseDocument baseDocument)
        {
            _baseDocument = baseDocument;
        }

        public void SetOCRData(List<List<Word>> list)
        {
            _baseDocument.SetOCRData(list);
        }

        #endregion

        /// <summary>
        /// Document-type string suggested by the document processor.
        /// </summary>
        public String DocumentTypeName
        {
            get
            {
                return _documentTypeName;
            }
            set
            {
                _documentTypeName = value;
            }
        }

        public DateTime DocumentDate
        {
            get
            {
                return _documentDate;
            }
        }

        public String OriginalDocumentFileName
        {
            get 
            {
                return _baseDocument.OriginalDocumentFileName;
            }
        }
        public byte[] OriginalDocumentRawData
        {
            get
            {
                return _baseDocument.OriginalDocumentRawData; 
            }
        }

        public FileType OriginalDocumentFileType
        {
            get 
            {
                return _baseDocument.OriginalDocumentFileType; 
            }
        }

        public DateTime ProcessingDate { get
        {
            return _processingDate;
        } internal set
        {
            _processingDate = value;
        }}

        public IList<FieldCategory> FieldCategories
        {
            get
            {
                return _fieldCategories;
            }
            set
            {
                _fieldCategories = value;
            }
        }

        public IList<Page> Pages
        {
            get
            {
                return _baseDocument.Pages;
            }
        }

        public ContractData ContractData
        {
            get
            {
                return _contractData;
            }
            set
            {
                _contractData = value;
            }
        }

        /// <summary>
        /// Public entry point. Subclasses change the behaviour by overriding
        /// InternalSetExtractionResult.
        /// </summary>
        public void SetExtractionResult(Gavia.Document gaviaDocument, IGaviaProjectIntegration integrator)
        {
            InternalSetExtractionResult(gaviaDocument, integrator);
        }

        protected virtual void InternalSetExtractionResult(Gavia.Document gaviaDocument, IGaviaProjectIntegration integrator)
        {
            // Each call starts a new category list, so categories from an earlier call are
            // dropped.
            _fieldCategories = new List<FieldCategory>();

            // Creating a dictionary of [<Category Name> <Field List>], with all of the fields to be added to the actual document
            var targetFieldList = new Dictionary<string, List<Field>>();
            // Create an area dictionary which will hold all of the areas, where an area is defined as a category with no more than one entry
            var targetAreaFieldList = new Dictionary<string, List<AreaField>>();

            // The doc type is resolved once and reused for every field lookup below.
            var gaviaDocType = integrator.GetDocType(gaviaDocument);

            foreach (var gaviaFieldCategory in gaviaDocument.FieldCategories)
            {
                foreach (var gaviaField in gaviaFieldCategory.Fields)
                {
                    var dtField = integrator.GetGaviaDocTypeField(gaviaDocType, gaviaField);

                    // If this field is not defined anywhere in the doctype project, it might be ok (can be another project in the solution, or standalone extraction. 
                    // we won't create it then)
                    if (dtField == null)
                        continue;

                    if (!integrator.DoExport(dtField))
                        continue;

                    // If the field is has subfields and its definition in the original template is as areas
                    if (gaviaField.HasSubfields && integrator.IsArea(gaviaDocType, dtField))
                    {
                        var categoryName = GetPellelorName(gaviaDocument, integrator, gaviaField, dtField);

                        if (!targetAreaFieldList.ContainsKey(categoryName))
                        {
                            targetAreaFieldList[categoryName] = new List<AreaField>();
                        }

                        var subFieldList = new List<Field>();
                        var areaField = new AreaField(gaviaField.Text, gaviaField.Confidence, subFieldList);
                        foreach (var gaviaSubField in gaviaField.Subfields)
                        {
                            string subfieldName = GetPellelorName(gaviaDocument, integrator, gaviaSubField);
                            var locations = CollectFieldLocations(gaviaSubField);
                            // The text and locations come from the subfield, while the source
                            // entity type and confidence come from the parent field.
                            var pellelorSubField = new Field(gaviaSubField.Text, gaviaField.SourceEntityType, gaviaField.Confidence, locations);
                            pellelorSubField.Name = subfieldName;

                            subFieldList.Add(pellelorSubField);
                        }
                        // Each field with subfields adds one AreaField. For example, three such
                        // fields mapped to one name give a category with three entries.
                        targetAreaFieldList[categoryName].Add(areaField);

                    }
                    else
                    {
                        var categoryName = GetPellelorName(gaviaDocument, integrator, gaviaField, dtField);

                        var locations = CollectFieldLocations(gaviaField);

                        // Create an Pellelor Field object and add the locations
                        var pellelorField = new Field(gaviaField.Text, gaviaField.SourceEntityType, gaviaField.Confidence, locations);

                        if (!targetFieldList.ContainsKey(categoryName))
                        {
                            targetFieldList[categoryName] = new List<Field>();
                        }

                        // Fields that map to the same name build up in one category, in the order
                        // they are met.
                        targetFieldList[categoryName].Add(pellelorField);


                    }

                }
            }

            foreach (var fieldCat in targetFieldList.Keys)
            {
                // The list starts empty and dictionary keys are unique, so nothing is removed in
                // this loop.
                var cat = _fieldCategories.Where(x => x.CategoryName.Equals(fieldCat)).FirstOrDefault();
                if (cat != null)
                {
                    _fieldCategories.Remove(cat);
                }

                cat = new FieldCategory(fieldCat, targetFieldList[fieldCat]);

                _fieldCategories.Add(cat);
            }

            foreach (var areaCat in targetAreaFieldList.Keys)
            {
                // Area categories are added after the plain ones. When an area name equals a plain
                // category name (compared case-sensitively), the plain category is removed and the
                // area category takes its place.
                var cat = _fieldCategories.Where(x => x.CategoryName.Equals(areaCat)).FirstOrDefault();
                if (cat != null)
                {
                    _fieldCategories.Remove(cat);
                }

                cat = new AreaFieldCategory(areaCat, targetAreaFieldList[areaCat]);
                cat.IsArea = true;

                _fieldCategories.Add(cat);
            }


        }

        /// <summary>
        /// Adds one FieldLocation per text item. A location with three text items gives three
        /// entries, and a location with no text items gives none.
        /// </summary>
        private List<FieldLocation> CollectFieldLocations(Gavia.Subfield subField)
        {
            var locations = new List<FieldLocation>();

            // Collect locations
            foreach (var loc in subField.Locations)
            {
                foreach (var textItem in loc.TextItems)
                {
                   
                    var location = new FieldLocation(textItem.Left, textItem.Top, textItem.Width, textItem.Height, loc.DisplayPageIndex);

                    
                    locations.Add(location);
                }
            }

            return locations;
        }
        /// <summary>
        /// Uses the mapped subfield name unless it is null or whitespace, then falls back to the
        /// subfield's own name.
        /// </summary>
        private string GetPellelorName(Gavia.Document gaviaDocument, IGaviaProjectIntegration integrator, Gavia.Subfield subField)
        {
            var ret = integrator.GetMappedSubFieldName(gaviaDocument, subField);
            if (string.IsNullOrWhiteSpace(ret))
            {
                ret = subField.Name;
            }

            return ret;
        }


        // collects all of the locations of a given gavia field
        private static List<FieldLocation> CollectFieldLocations(Gavia.Field gaviaField)
        {
            var locations = new List<FieldLocation>();

            // Collect locations
            foreach (var loc in gaviaField.Locations)
            {
                foreach (var textItem in loc.TextItems)
                {
                    var location = new FieldLocation(textItem.Left, textItem.Top, textItem.Width, textItem.Height, loc.DisplayPageIndex);

                    locations.Add(location);
                }
            }

            return locations;
        }

        /// <summary>
        /// Uses the mapped name unless it is null or whitespace, then falls back to the doc type
        /// field's name, not the extracted field's name.
        /// </summary>
        private static string GetPellelorName(Gavia.Document gaviaDocument, IGaviaProjectIntegration integrator, Gavia.Field gaviaField, Gavia.FieldType dtField)
        {
            var ret = integrator.GetMappedFieldName(gaviaDocument, gaviaField);
            if (string.IsNullOrWhiteSpace(ret))
            {
                ret = dtField.Name;
            }

            return ret;
        }
    }
}
