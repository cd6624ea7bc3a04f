using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Expresses a document set, where the documents are grouped by the document type ID.
    /// </summary>
    public class DocumentSet
    {
        /// <summary>
        /// Each list holds the documents of one type ID in the order they were added. A key appears
        /// only once a document of that type has been added, so no stored list is ever empty.
        /// </summary>
        private Dictionary<int, List<Document>> _documentTypeDict;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DocumentSet()
        {
            _documentTypeDict = new Dictionary<int, List<Document>>();
        }

        /// <summary>
        /// Adds a new document to the document set.
        /// </summary>
        public void AddDocument(Document newDocument)
        {
            if (newDocument == null)
            {
                throw new ArgumentNullException("newDocument");
            }

            // The type ID is read once, here. Changing AssignedDocumentTypeId later does not move
            // the document to another group.
            int documentTypeId = newDocument.AssignedDocumentTypeId;
            List<Document> documents;

            if (_documentTypeDict.ContainsKey(documentTypeId))
            {
                documents = _documentTypeDict[documentTypeId];
            }
            else
            {
                documents = new List<Document>();
                _documentTypeDict.Add(documentTypeId, documents);
            }

            documents.Add(newDocument);
        }

        /// <summary>
        /// Returns all the documents that have the specified document type ID.
        /// </summary>
        /// <param name="documentTypeID">Document type ID</param>
        /// <returns>List of documents</returns>
        public List<Document> GetDocumentsByDocumentTypeID(int documentTypeID)
        {
            if (_documentTypeDict.ContainsKey(documentTypeID))
            {
                // Returns the stored list itself, so a caller that adds or removes items changes
                // this set. The empty list returned on a miss is new on every call and is not
                // connected to the set.
                return _documentTypeDict[documentTypeID];
            }
            else
            {
                return new List<Document>();
            }
        }

        /// <summary>
        /// Return a list of all the documents that are in the document set.
        /// </summary>
        /// <returns>List of documents</returns>
        public List<Document> GetAllDocuments()
        {
            List<Document> allDocuments;

            // With a single group, the stored list is returned as is, not copied, so changes to
            // the result change the set. With no groups the result is a new, empty list.
            if (_documentTypeDict.Count == 1)
            {
                allDocuments = _documentTypeDict.Values.First();
            }
            else
            {
                allDocuments = new List<Document>();
                foreach (List<Document> docList in _documentTypeDict.Values)
                {
                    allDocuments.AddRange(docList);
                }
            }
            
            return allDocuments;

        }

        /// <summary>
        /// Total number of documents in this document set.
        /// </summary>
        public int TotalDocumentCount
        {
            get
            {
                int count = 0;
                // Recomputed on every call by summing the group sizes. Nothing is cached.
                foreach (int documentTypeId in _documentTypeDict.Keys)
                {
                    count += _documentTypeDict[documentTypeId].Count;
                }
                return count;
            }
        }

        /// <summary>
        /// The IDs come from dictionary enumeration, whose order is not guaranteed.
        /// </summary>
        public List<int> GetAllDocumentTypeIDs()
        {
            List<int> documentTypeIDList = _documentTypeDict.Keys.ToList();
            return documentTypeIDList;
        }

    }
}
