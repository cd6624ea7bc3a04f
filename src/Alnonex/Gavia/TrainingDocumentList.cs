using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents a single training document.
    /// This level of access only allows you to obtain the basic information about the training document.
    /// </summary>
    public class TrainingDocumentInfo
    {
        /// <summary>
        /// All fields are set once in the constructor and exposed read-only.
        /// </summary>
        private String _filename;
        private Guid _guid;
        private DateTime _created;
        private DateTime _modified;

        #region constructors
        /// <summary>
        /// Internal: instances are built from database rows while a training set is loaded.
        /// </summary>
        internal TrainingDocumentInfo(string filename, Guid guid, DateTime created, DateTime modified)
        {
            _filename = filename;
            _guid = guid;
            _created = created;
            _modified = modified;
        }
        #endregion constructors

        #region public methods

        public string Filename
        {
            get { return _filename; }
        }

        public Guid Guid
        {
            get { return _guid; }
        }

        public DateTime Created
        {
            get { return _created; }
        }

        public DateTime Modified
        {
            get { return _modified; }
        }

        #endregion public methods

    }

    /// <summary>
    /// A class for managing training sets
    /// </summary>
    public class TrainingDocumentList
    {
        #region member variables
        /// <summary>
        /// Holds the set from the most recent load, in the order the database returns it.
        /// </summary>
        private System.Collections.Generic.List<TrainingDocumentInfo> _documents;
        private DB.Connection _connection;
        private int _documentTypeID;

        #endregion member variables

        /// <summary>
        /// Creates an instance of the training document list.
        /// </summary>
        /// <param name="connection">The connection to the database</param>
        public TrainingDocumentList(DB.Connection connection)
        {
            // Checked here because every load and LoadDocument use this connection.
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            _documents = new System.Collections.Generic.List<TrainingDocumentInfo>();
            this._connection = connection;
        } // constructor

        /// <summary>
        /// Loads the training set of documents
        /// </summary>
        /// <param name="documentTypeID">The document type ID for the Training set.</param>
        public void LoadTrainingSet(int documentTypeID)
        {
            // Each load replaces the previous set instead of adding to it.
            _documents.Clear();
            _documentTypeID = documentTypeID;
            // The repository is disposed after the loop; the rows are copied into info objects
            // first, so they outlive it.
            using (DB.GaviaDBRepository repository = _connection.Connect())
            {
                foreach (DB.DBEntities.DtoTrainingDocumentInfo doc in DB.DBEntities.DBTrainingDocument.GetDocumentList(repository, documentTypeID))
                {
                    TrainingDocumentInfo info = new TrainingDocumentInfo(doc.Filename, doc.ID, doc.Created, doc.Modified);
                    _documents.Add(info);
                }
            }
        } // LoadTrainingSet

        /// <summary>
        /// Gathers the documents of several types into one set, in the order of the given IDs.
        /// </summary>
        public void LoadTrainingSet(System.Collections.Generic.List<int> documentTypeIDs) {
            _documents.Clear();
            using (DB.GaviaDBRepository repository = _connection.Connect()) {
                foreach (int documentTypeID in documentTypeIDs) {
                    foreach (DB.DBEntities.DtoTrainingDocumentInfo doc in DB.DBEntities.DBTrainingDocument.GetDocumentList(repository, documentTypeID)) {
                        TrainingDocumentInfo info = new TrainingDocumentInfo(doc.Filename, doc.ID, doc.Created, doc.Modified);
                        _documents.Add(info);
                    }
                    // DocumentTypeID ends up as the last ID in the list; with an empty list it
                    // keeps its previous value while the set is cleared.
                    _documentTypeID = documentTypeID;
                }
            }
        }

        
        #region public properties

        public int Count
        {
            get { return _documents.Count; }
        }

        public int DocumentTypeID
        {
            get { return _documentTypeID; }
        }

        #endregion public properties

        #region methods

        /// <summary>
        /// Returns a copy of the document info struct
        /// </summary>
        /// <param name="docIndex">A valid position of a document in the training set collection.</param>
        /// <returns>The document info at a particular position.</returns>
        public TrainingDocumentInfo GetDocumentInfo(int docIndex)
        {
            // Valid indices run from 0 to Count - 1 of the last loaded set.
            if (docIndex < 0 || docIndex >= _documents.Count)
            {
                throw new ArgumentOutOfRangeException("docIndex");
            }
            // The stored instance itself is returned; it exposes only getters.
            return _documents[docIndex];
        }

        /// <summary>
        /// Loads the document from the currently loaded document collection
        /// </summary>
        /// <param name="docIndex">A document position to be loaded.</param>
        /// <returns>A document repository instance for the loaded document.</returns>
        public Document LoadDocument(int docIndex)
        {
            if (docIndex < 0 || docIndex >= _documents.Count)
            {
                throw new ArgumentOutOfRangeException("docIndex");
            }

            Guid guid = _documents[docIndex].Guid;
            string filename = _documents[docIndex].Filename;

            // Loads through this list's connection by the stored guid and filename.
            return Document.Load(_connection, guid, filename);
        }

        #endregion methods
    }

}
