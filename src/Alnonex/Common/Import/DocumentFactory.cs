/*
 * Creates documents, optionally backed by a new work item, and fills them from an IDataReader
 * built over XML or JSON property streams. The document type starts as the config default and is
 * replaced by any type the reader supplies. That replacement stays in the factory, so later
 * documents from the same instance keep the last type read. On failure, an already created work
 * item is committed with Error status and a message, and then the exception is rethrown.
 */
using System;
using System.IO;
using System.Xml;
using MIVONEX.Common.DTO;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;
using MIVONEX.RT.API.Interfaces;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// A class to create document of a given type, either as stand-alone document or as root document for a work item creation
    /// Currently supporting XML and JSON sources for document property transfer.
    /// </summary>
    public class DocumentFactory<T>
    {
        private ISTGProcess _processLayer;
        private DtoActivityInstanceInfo _activityInfo;
        private CommonImportConfig<T> _activityConfig;
        /// <summary>
        /// Overwritten by SetDocumentType whenever a reader names a type, and never reset to the
        /// config default.
        /// </summary>
        private string _documentType;

        public DocumentFactory(ISTGProcess processLayer, DtoActivityInstanceInfo activityInfo, CommonImportConfig<T> activityConfig)
        {
            this._processLayer = processLayer;
            this._activityInfo = activityInfo;
            this._activityConfig = activityConfig;
            this._documentType = activityConfig.DefaultDocumentType;
        }

        public MIVONEXDocument CreateDocumentFromXml(Stream stream, bool isRootDocument)
        {
            var xmlReader = new XmlReader(stream);
            return CreateDocument(xmlReader, isRootDocument);
        }

        public MIVONEXDocument CreateDocumentFromJson(Stream stream, bool isRootDocument)
        {
            // JsonReader parses the whole stream in its constructor, before CreateDocument's try
            // block, so invalid JSON throws here without any work item being created or committed.
            var jsonReader = new JsonReader(stream);
            return CreateDocument(jsonReader, isRootDocument);
        }

        public MIVONEXDocument CreateDocument()
        {
            // Passes no reader, so isRootDocument defaults to true: a work item is created and
            // only the config's document type is applied.
            return CreateDocument(null);
        }

        public MIVONEXDocument CreateDocument(IDataReader dataReader, bool isRootDocument = true)
        {
            MIVONEXDocument document = null;
            try
            {
                // Runs first so that a type named by the reader decides which type is loaded
                // below.
                this.SetDocumentType(dataReader);
                if(isRootDocument)
                {
                    // A root document wraps a new work item registered for this process and
                    // activity instance; a non-root document gets no work item here.
                    document = new MIVONEXDocument(this._processLayer.CreateWorkItem(new DtoWorkItemData
                    {
                        ProcessID = this._activityInfo.Process.ProcessID,
                        ActivityInstanceID = this._activityInfo.ActivityInstanceID
                    }));
                }
                else
                {
                    document = new MIVONEXDocument();
                }

                if(!string.IsNullOrWhiteSpace(this._documentType))
                {
                    // Fill the document with data from _DocumentType
                    document = this.InitializeDocumentType(document);
                }

                SetDocumentData(dataReader, document);
            }
            catch(NotSupportedException notSupportedEx)
            {
                // A NotSupportedException here comes from InitializeDocumentType, so its message
                // naming the type becomes the work item message; any other failure gets the
                // generic text below. throw; keeps the original stack trace.
                this.CommitErrorWorkItem(document, notSupportedEx.Message);
                throw;
            }
            catch
            {
                this.CommitErrorWorkItem(document, "Failed to create workitem successfully");
                throw;
            }

            return document;
        }

        private static void SetDocumentData(IDataReader dataReader, MIVONEXDocument document)
        {
            if (dataReader != null)
            {
                var documentDataSetter = new DocumentDataSetter(document);
                foreach (var fieldInfo in dataReader.EnumerateFields())
                {
                    documentDataSetter.FillDocumentField(fieldInfo);
                }
                // Called once, after all index fields are set and before custom values are added.
                document.AssignFieldValueAsCapturedValue();

                foreach (var customValueField in dataReader.EnumerateCustomValues())
                {
                    documentDataSetter.FillDocumentCustomValue(customValueField);
                }
            }
        }

        private void SetDocumentType(IDataReader dataReader)
        {
            if (dataReader != null)
            {
                var documentType = dataReader.GetDocumentType();
                if (!String.IsNullOrEmpty(documentType))
                {
                    // A null or empty type from the reader leaves the current type unchanged.
                    this._documentType = documentType;
                }
            }

        }

        private void CommitErrorWorkItem(MIVONEXDocument document, string message)
        {
            // The document is still null when SetDocumentType or work item creation threw, so
            // there is nothing to commit.
            if(document == null)
            {
                return;
            }

            try
            {
                // Set the error state explicitly to fix a ClientStore issue (5.3.1)
                // where documents are not being cleaned up if they and the WI goes to the same bulk...
                document.WorkItem.Status = DtoWorkItemStatus.Error;

                document.WorkItem.Message = message;
                // Any failure here is swallowed so that the caller's rethrow reports the original
                // exception, not this one.
                this._processLayer.CommitWorkItem(document.WorkItem);
            }
            catch
            {
                // Ignore if WI cannot be committed..it may not be created...
            }
        }

        private MIVONEXDocument InitializeDocumentType(MIVONEXDocument mivonexDoc)
        {
            try
            {
                // Repeats the caller's check so direct calls are guarded too; the
                // ArgumentException is then wrapped below like any other failure.
                if(string.IsNullOrEmpty(this._documentType))
                {
                    throw new ArgumentException("Document type is not set.");
                }

                MIVONEXDocumentType documentType = MIVONEXDocumentType.Load(this._documentType, this._activityInfo.Process.ProcessID);
                mivonexDoc.Initialize(documentType);
                return mivonexDoc;
            }
            catch(Exception ex)
            {
                // Every load or initialize failure is rewrapped as NotSupportedException, which
                // CreateDocument catches separately to use this message.
                throw new  NotSupportedException(string.Format("The document type '{0}' could not be loaded.", _documentType), ex);
            }
        }
    }
}
