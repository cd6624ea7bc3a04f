using System;
using System.Collections.Generic;
using Alnonex.Taldetro.Classification.ProjectDLL.Properties;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// This class represents a Matrix for counting the results of a classification of a document set.
    /// </summary>
    public class ClassificationResultMatrix
    {
        /// <summary>
        /// initializes a new <see cref="ClassificationResultMatrix"/>.
        /// </summary>
        /// <param name="maxDocumentTypeID">the biggest DocumentTypeID stored in the DocumentTypeSet which should be used for this matrix</param>
        public ClassificationResultMatrix(int maxDocumentTypeID) : this(maxDocumentTypeID, ClassificationResultMatrixType.Document)
        {
        }

        /// <summary>
        /// initializes a new <see cref="ClassificationResultMatrix"/>.
        /// </summary>
        /// <param name="maxDocumentTypeID">the biggest DocumentTypeID stored in the DocumentTypeSet which should be used for this matrix</param>
        /// <param name="matrixType">The type of matrix</param>
        public ClassificationResultMatrix(int maxDocumentTypeID, ClassificationResultMatrixType matrixType)
        {
            // The rows list holds maxDocumentTypeID + 1 rows, and row i belongs to document type
            // id i. Row 0 collects documents with classified type 0. A value below -1 fails in the
            // List capacity.
            _matrixType = matrixType;
            _maxDocumentTypeID = maxDocumentTypeID;
            _rows = new List<ResultMatrixRow>(maxDocumentTypeID + 1);
            for (int i = 0; i <= maxDocumentTypeID; i++)
            {
                ResultMatrixRow row = new ResultMatrixRow(i);
                _rows.Add(row);
            }
            // The total row uses id -1, sits outside _rows and is written only by FillTotalRow.
            _totalRow = new ResultMatrixRow(-1);
            _exceptions = new Dictionary<long, ResultMatrixException>();
            // StoreDocuments must be set before CalculateResult for it to affect that run.
            StoreDocuments = false;
        }

        /// <summary>
        /// clears the list of <see cref="ResultMatrixException"/>s.
        /// </summary>
        public void ClearExceptions()
        {
            _exceptions = new Dictionary<long, ResultMatrixException>();
        }

        /// <summary>
        /// adds a <see cref="ResultMatrixException"/> to the list.
        /// </summary>
        /// <param name="resMatrixException">the <see cref="ResultMatrixException"/> which describes the exception to add</param>
        /// <exception cref="ArgumentNullException"><paramref name="resMatrixException"/> must not be null</exception>
        /// <exception cref="ArgumentException"><paramref name="resMatrixException"/> holds a already added ExpectedDocType-ClassifiedType combination</exception>
        public void AddException(ResultMatrixException resMatrixException)
        {
            if (resMatrixException == null)
            {
                throw new ArgumentNullException("resMatrixException");
            }

            // Only one exception is allowed per (expected, classified) pair; a second one throws.
            long key = CalculateExceptionKey(resMatrixException.ExpectedDocType, resMatrixException.ClassifiedDocType);

            if (_exceptions.ContainsKey(key))
            {
                throw new ArgumentException("There is already an exception for this pair of document types.");
            }

            _exceptions.Add(key, resMatrixException);
        }

        private static long CalculateExceptionKey(int expectedDocType, int classifiedDocType)
        {
            // The expected id goes into bits 31 and up, and the classified id as uint into the low
            // 32 bits. For example, (2, 5) gives 4294967296 | 5 = 4294967301. Keys are distinct
            // only for non-negative ids, because a negative classified id sets bit 31.
            return ((long)expectedDocType << 31) | (uint)classifiedDocType;
        }

        /// <summary>
        /// gets the <see cref="ResultMatrixException"/> for a given pair of document types.
        /// </summary>
        /// <param name="assignedDocTypeID">the assigned document type id (<see cref="AssignedDocumentTypeId"/>).</param>
        /// <param name="classifiedDocTypeID">the classified document type id (<see cref="ClassifiedDocumentTypeId"/>).</param>
        /// <returns>null if not found</returns>
        public ResultMatrixException GetException(int assignedDocTypeID, int classifiedDocTypeID)
        {
            // The key is built the same way as in AddException; null is returned when no exception
            // exists for the pair.
            long key = CalculateExceptionKey(assignedDocTypeID, classifiedDocTypeID);
            ResultMatrixException resMatrixException = null;
            _exceptions.TryGetValue(key, out resMatrixException);
            return resMatrixException;
        }

        /// <summary>
        /// Calculates the result matrix by using the classification result in documentset
        /// </summary>
        /// <param name="docSet">The documentset that the matrix should be calculated from.</param>
        public void CalculateResult(DocumentSet docSet)
        {
            if (docSet == null)
            {
                throw new ArgumentNullException("docSet");
            }

            List<int> allDocumentTypeIDs = docSet.GetAllDocumentTypeIDs();
            for (int i = 0; i < allDocumentTypeIDs.Count; i++)
            {
                List<Document> documents = docSet.GetDocumentsByDocumentTypeID(allDocumentTypeIDs[i]);
                for (int j = 0; j < documents.Count; j++)
                {
                    Document document = documents[j];

                    switch (_matrixType)
                    {
                        case ClassificationResultMatrixType.Document:
                            ClassificationResult classificationResult = document.ClassificationResult;

                            int assignedType = document.AssignedDocumentTypeId;
                            // Without a result or a final result the document counts as classified
                            // type 0. isConfident is read only when a final result exists.
                            int classifiedType = 0;
                            ClassificationResultItem finalResult = null;
                            bool isConfident = false;
                            if (classificationResult != null)
                            {
                                finalResult = classificationResult.GetFinalResult();
                                if (finalResult != null)
                                {
                                    classifiedType = finalResult.DocumentTypeId;
                                    isConfident = document.IsConfidentClassification;
                                }
                            }

                            DocumentPage docPage = DocumentPage.CreateForDocument(document);

                            // An id above _maxDocumentTypeID, assigned or classified, throws
                            // inside this call and stops the run partway. Rows updated before that
                            // keep their counts.
                            AddDocumentPageToMatrixRowHierarchical(docPage, assignedType, classifiedType, isConfident);

                            break;
                        case ClassificationResultMatrixType.Pages:

                            for (int p = 0; p < document.Pages.Count; p++)
                            {
                                Page page = document.Pages[p];
                                ClassificationResult pageClassificationResult = page.DocumentClassificationResult;

                                int assignedPageType = page.AssignedDocumentTypeId;
                                int classifiedPageType = 0;
                                ClassificationResultItem finalPageResult = null;
                                bool isConfidentPageClassification = false;
                                if (pageClassificationResult != null)
                                {
                                    finalPageResult = pageClassificationResult.GetFinalResult();
                                    if (finalPageResult != null)
                                    {
                                        classifiedPageType = finalPageResult.DocumentTypeId;
                                        isConfidentPageClassification = page.IsConfidentDocumentClassificationResult;
                                    }
                                }

                                DocumentPage docPageForPage = DocumentPage.CreateForDocumentAndPage(document, page, p);

                                AddDocumentPageToMatrixRowHierarchical(docPageForPage, assignedPageType, classifiedPageType, isConfidentPageClassification);
                            }
                            break;
                    }
                }
            }

            // Row counters are not reset by CalculateResult, so a second call adds to them. The
            // total row counters are recomputed here from the rows.
            FillTotalRow();
        }

        /// <summary>
        /// Calculates the result matrix by using the classification result in documentset
        /// </summary>
        /// <param name="docSet">The documentset that the matrix should be calculated from.</param>
        /// <param name="absoluteThreshold">The absolute threshold for the confidence of first rank.</param>
        /// <param name="relativeThreshold">The relative threshold for the difference between confidence of first and second rank.</param>
        public void CalculateResult(DocumentSet docSet, double absoluteThreshold, double relativeThreshold)
        {
            if (docSet == null)
            {
                throw new ArgumentNullException("docSet");
            }

            List<int> allDocumentTypeIDs = docSet.GetAllDocumentTypeIDs();
            for (int i = 0; i < allDocumentTypeIDs.Count; i++)
            {
                List<Document> documents = docSet.GetDocumentsByDocumentTypeID(allDocumentTypeIDs[i]);
                for (int j = 0; j < documents.Count; j++)
                {
                    Document document = documents[j];

                    switch (_matrixType)
                    {
                        case ClassificationResultMatrixType.Document:

                            int assignedType = document.AssignedDocumentTypeId;
                            ClassificationResult classificationResult = document.ClassificationResult;

                            DocumentPage docPage = DocumentPage.CreateForDocument(document);
                            AddDocumentPageToMatrixRowFlat(docPage, assignedType, classificationResult, absoluteThreshold, relativeThreshold);

                            break;
                        case ClassificationResultMatrixType.Pages:

                            for (int p = 0; p < document.Pages.Count; p++)
                            {
                                Page page = document.Pages[p];
                                int assignedPageType = page.AssignedDocumentTypeId;
                                ClassificationResult pageClassificationResult = page.DocumentClassificationResult;

                                DocumentPage docPageForPage = DocumentPage.CreateForDocumentAndPage(document, page, p);
                                AddDocumentPageToMatrixRowFlat(docPageForPage, assignedPageType, pageClassificationResult, absoluteThreshold, relativeThreshold);

                            }
                            break;
                    }
                }
            }

            FillTotalRow();
        }

        private void FillTotalRow()
        {
            // Only the counters are reset. With StoreDocuments, the total row's document lists are
            // appended to again on every call.
            _totalRow.AssignedDocumentsCounter = 0;
            _totalRow.CorrectlyClassifiedCounter = 0;
            _totalRow.ExportedCounter = 0;
            _totalRow.ImportedCounter = 0;
            _totalRow.RejectedCounter = 0;

            foreach (ResultMatrixRow row in _rows)
            {
                _totalRow.AssignedDocumentsCounter += row.AssignedDocumentsCounter;
                _totalRow.CorrectlyClassifiedCounter += row.CorrectlyClassifiedCounter;
                _totalRow.ExportedCounter += row.ExportedCounter;
                _totalRow.ImportedCounter += row.ImportedCounter;
                _totalRow.RejectedCounter += row.RejectedCounter;

                if (StoreDocuments)
                {
                    (_totalRow.CorrectlyClassifiedDocuments as List<DocumentPage>).AddRange(row.CorrectlyClassifiedDocuments);
                    (_totalRow.ExportedDocuments as List<DocumentPage>).AddRange(row.ExportedDocuments);
                    (_totalRow.ImportedDocuments as List<DocumentPage>).AddRange(row.ImportedDocuments);
                    (_totalRow.RejectedDocuments as List<DocumentPage>).AddRange(row.RejectedDocuments);
                }
            }
        }

        /// <summary>
        /// Outcome rules: classified 0 counts as correct only when assigned is also 0, and rejected
        /// otherwise. A nonzero type that is not confident is rejected even when it matches. A
        /// confident match is correct, and a confident mismatch is incorrect. A registered
        /// exception for the pair overrides every case.
        /// </summary>
        private void AddDocumentPageToMatrixRowHierarchical(DocumentPage docPage, int assignedType, int classifiedType, bool isConfident)
        {
            //fail fast
            if (assignedType < 0 || assignedType > _maxDocumentTypeID)
            {
                throw new ArgumentException(
                    string.Format("{1} {0}.", assignedType, Resources.ClassificationResultMatrix_CalculateResult_AssignedInvalidDocTypeID)
                );
            }

            if (classifiedType < 0 || classifiedType > _maxDocumentTypeID)
            {
                throw new ArgumentException(
                    string.Format("{1} {0}.", classifiedType, Resources.ClassificationResultMatrix_CalculateResult_ClassifiedInvalidDocTypeID)
                );
            }

            ResultMatrixExceptionType resultHandling = ResultMatrixExceptionType.HandleAsRejected;
            if (classifiedType == 0)
            {
                //No hierarchly because match of "Not Classified"
                if (assignedType == classifiedType)
                {
                    resultHandling = ResultMatrixExceptionType.HandleAsCorrect;
                }
                else
                {
                    resultHandling = ResultMatrixExceptionType.HandleAsRejected;
                }
            }
            else if (!isConfident)
            {
                resultHandling = ResultMatrixExceptionType.HandleAsRejected;
            }
            else if (assignedType == classifiedType)
            {
                resultHandling = ResultMatrixExceptionType.HandleAsCorrect;
            }
            else
            {
                resultHandling = ResultMatrixExceptionType.HandleAsIncorrect;
            }

            long key = CalculateExceptionKey(assignedType, classifiedType);
            ResultMatrixException resMatrixExceeption = null;
            if (_exceptions.TryGetValue(key, out resMatrixExceeption))
            {
                resultHandling = resMatrixExceeption.ExceptionType;
            }

            // Each document is recorded twice: in the row of its assigned type and in the row of
            // its classified type. Unclassified documents go to row 0.
            _rows[assignedType].AddAssignedResult(classifiedType, resultHandling, StoreDocuments, docPage);
            _rows[classifiedType].AddClassifiedResult(assignedType, resultHandling, StoreDocuments, docPage);
        }

        /// <summary>
        /// The top type is accepted only when its confidence is at least absoluteThreshold and its
        /// lead over the second is at least relativeThreshold. For example, with thresholds 0.5 and
        /// 0.2, 0.7 vs 0.45 is accepted, while 0.7 vs 0.6 is left as type 0. With one result the
        /// second confidence counts as 0.
        /// </summary>
        private void AddDocumentPageToMatrixRowFlat(DocumentPage documentPage, int assignedType, ClassificationResult classificationResult, double absoluteThreshold, double relativeThreshold)
        {
            //fail fast
            if (assignedType < 0 || assignedType > _maxDocumentTypeID)
            {
                throw new ArgumentException(string.Format("{1} {0}.", assignedType, Resources.ClassificationResultMatrix_CalculateResult_AssignedInvalidDocTypeID));
            }

            int classifiedType = 0;
            double firstConf = 0;
            double secondConf = 0;

            if (classificationResult != null)
            {
                List<ClassificationResultItem> sortedResults = classificationResult.GetSortedResults();
                if (sortedResults.Count > 0)
                {
                    firstConf = sortedResults[0].Confidence;
                    if (sortedResults.Count > 1)
                    {
                        secondConf = sortedResults[1].Confidence;
                    }
                    if (firstConf >= absoluteThreshold && firstConf - secondConf >= relativeThreshold)
                    {
                        classifiedType = sortedResults[0].DocumentTypeId;
                    }
                }
            }

            // A top-ranked id above _maxDocumentTypeID throws here rather than being treated as
            // unclassified.
            if (classifiedType < 0 || classifiedType > _maxDocumentTypeID)
            {
                throw new ArgumentException(string.Format("{1} {0}.", classifiedType, Resources.ClassificationResultMatrix_CalculateResult_ClassifiedInvalidDocTypeID));
            }

            // Unlike the hierarchical path, there is no confidence flag. Passing both thresholds
            // is enough for a correct or incorrect outcome.
            ResultMatrixExceptionType resultHandling = ResultMatrixExceptionType.HandleAsRejected;
            if (classifiedType == 0)
            {
                //No hierarchly because "Not Classified"
                if (assignedType == classifiedType)
                {
                    resultHandling = ResultMatrixExceptionType.HandleAsCorrect;
                }
                else
                {
                    resultHandling = ResultMatrixExceptionType.HandleAsRejected;
                }
            }
            else if (assignedType == classifiedType)
            {
                resultHandling = ResultMatrixExceptionType.HandleAsCorrect;
            }
            else
            {
                resultHandling = ResultMatrixExceptionType.HandleAsIncorrect;
            }

            long key = CalculateExceptionKey(assignedType, classifiedType);
            ResultMatrixException resMatrixExceeption = null;
            if (_exceptions.TryGetValue(key, out resMatrixExceeption))
            {
                resultHandling = resMatrixExceeption.ExceptionType;
            }

            _rows[assignedType].AddAssignedResult(classifiedType, resultHandling, StoreDocuments, documentPage);
            _rows[classifiedType].AddClassifiedResult(assignedType, resultHandling, StoreDocuments, documentPage);
        }


        /// <summary>
        /// gets the matrix type
        /// </summary>
        public ClassificationResultMatrixType MatrixType
        {
            get
            {
                return _matrixType;
            }
        }

        /// <summary>
        /// gets or sets if all documents should be stored into the <see cref="ResultMatrixRow"/>.
        /// </summary>
        public bool StoreDocuments { get; set; }

        /// <summary>
        /// gets total Precision.
        /// </summary>
        public double TotalPrecision
        {
            get
            {
                // Row 0's correct count (assigned 0, classified 0) is removed from the numerator
                // and the denominator. Row 0's imported count stays. For example, total correct
                // 80, row 0 correct 10 and imported 20 give 70 / 90 ≈ 0.778.
                int correctlyClassified = _totalRow.CorrectlyClassifiedCounter - _rows[0].CorrectlyClassifiedCounter;
                int correctlyClassifiedAndImported = (_totalRow.CorrectlyClassifiedCounter + _totalRow.ImportedCounter) - _rows[0].CorrectlyClassifiedCounter;
                if (correctlyClassifiedAndImported > 0)
                {
                    return ((double)correctlyClassified) / (double)correctlyClassifiedAndImported;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets total Error.
        /// </summary>
        public double TotalError
        {
            get
            {
                // The denominator leaves out documents assigned type 0. The value is the same as
                // TotalExported.
                int assignedDocsWithClassification = _totalRow.AssignedDocumentsCounter - _rows[0].AssignedDocumentsCounter;
                if (assignedDocsWithClassification > 0)
                {
                    return (double)_totalRow.ExportedCounter / assignedDocsWithClassification;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets total Recall.
        /// </summary>
        public double TotalRecall
        {
            get
            {
                // Recall is correct results over assigned documents, both without row 0.
                int correctlyClassified = _totalRow.CorrectlyClassifiedCounter - _rows[0].CorrectlyClassifiedCounter;
                int assignedDocsWithClassification = _totalRow.AssignedDocumentsCounter - _rows[0].AssignedDocumentsCounter;
                if (assignedDocsWithClassification > 0)
                {
                    return ((double)correctlyClassified) / assignedDocsWithClassification;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets total Rejected.
        /// </summary>
        public double TotalRejected
        {
            get
            {
                int assignedDocsWithClassification = _totalRow.AssignedDocumentsCounter - _rows[0].AssignedDocumentsCounter;
                if (assignedDocsWithClassification > 0)
                {
                    return (double)_totalRow.RejectedCounter / assignedDocsWithClassification;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets total Imported.
        /// </summary>
        public double TotalImported
        {
            get
            {
                int assignedDocsWithClassification = _totalRow.AssignedDocumentsCounter - _rows[0].AssignedDocumentsCounter;
                if (assignedDocsWithClassification > 0)
                {
                    return (double)_totalRow.ImportedCounter / assignedDocsWithClassification;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets total Exported.
        /// </summary>
        public double TotalExported
        {
            get
            {
                int assignedDocsWithClassification = _totalRow.AssignedDocumentsCounter - _rows[0].AssignedDocumentsCounter;
                if (assignedDocsWithClassification > 0)
                {
                    return (double)_totalRow.ExportedCounter / assignedDocsWithClassification;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets total F1-Score.
        /// </summary>
        public double TotalF1Score
        {
            get
            {
                double recall = TotalRecall;
                double precision = TotalPrecision;
                // This is the harmonic mean of precision and recall. For example, precision 0.8
                // and recall 0.6 give 0.96 / 1.4 ≈ 0.686. A zero sum returns 0 instead of dividing
                // by zero.
                if (precision + recall > 0)
                {
                    return 2 * (precision * recall) / (precision + recall);
                }
                return 0.0;
            }
        }

        /// <summary>
        /// gets the Precision for a given DocumentType
        /// </summary>
        /// <param name="documentTypeID">The DocumentTypeID of the DocumentType for which the Precision should be returned</param>
        /// <returns>the Precision</returns>
        public double GetPrecision(int documentTypeID)
        {
            double precision;
            // No range check is made: an id outside 0..maxDocumentTypeID throws
            // ArgumentOutOfRangeException from the list. Unlike the totals, row 0 is not excluded
            // here.
            ResultMatrixRow row = _rows[documentTypeID];
            int d = row.CorrectlyClassifiedCounter + row.ImportedCounter;
            if (d > 0)
            {
                precision = (double)row.CorrectlyClassifiedCounter / d;
            }
            else
            {
                precision = 0.0;
            }
            return precision;
        }

        /// <summary>
        /// gets the Error for a given DocumentType
        /// </summary>
        /// <param name="documentTypeID">The DocumentTypeID of the DocumentType for which the Error should be returned</param>
        /// <returns>the Error</returns>
        public double GetError(int documentTypeID)
        {
            double error;
            ResultMatrixRow row = _rows[documentTypeID];
            if (row.AssignedDocumentsCounter > 0)
            {
                error = (double)row.ExportedCounter / row.AssignedDocumentsCounter;
            }
            else
            {
                error = 0;
            }
            return error;
        }

        /// <summary>
        /// gets the Recall for a given DocumentType
        /// </summary>
        /// <param name="documentTypeID">The DocumentTypeID of the DocumentType for which the Recall should be returned</param>
        /// <returns>the Recall</returns>
        public double GetRecall(int documentTypeID)
        {
            double recall;
            ResultMatrixRow row = _rows[documentTypeID];
            if (row.AssignedDocumentsCounter > 0)
            {
                recall = (double)row.CorrectlyClassifiedCounter / row.AssignedDocumentsCounter;
            }
            else
            {
                recall = 0;
            }
            return recall;
        }

        /// <summary>
        /// gets the Rejected for a given DocumentType
        /// </summary>
        /// <param name="documentTypeID">The DocumentTypeID of the DocumentType for which the Rejected should be returned</param>
        /// <returns>the Rejected</returns>
        public double GetRejected(int documentTypeID)
        {
            double rejected;
            ResultMatrixRow row = _rows[documentTypeID];
            if (row.AssignedDocumentsCounter > 0)
            {
                rejected = (double)row.RejectedCounter / row.AssignedDocumentsCounter;
            }
            else
            {
                rejected = 0;
            }
            return rejected;
        }

        /// <summary>
        /// gets the Imported for a given DocumentType
        /// </summary>
        /// <param name="documentTypeID">The DocumentTypeID of the DocumentType for which the Imported should be returned</param>
        /// <returns>the Imported</returns>
        public double GetImported(int documentTypeID)
        {
            double imported;
            ResultMatrixRow row = _rows[documentTypeID];
            imported = row.AssignedDocumentsCounter > 0 ? (double)row.ImportedCounter / row.AssignedDocumentsCounter : 0;
            return imported;
        }

        /// <summary>
        /// gets the Exported for a given DocumentType
        /// </summary>
        /// <param name="documentTypeID">The DocumentTypeID of the DocumentType for which the Exported should be returned</param>
        /// <returns>the Exported</returns>
        public double GetExported(int documentTypeID)
        {
            double exported;
            ResultMatrixRow row = _rows[documentTypeID];
            exported = row.AssignedDocumentsCounter > 0 ? (double)row.ExportedCounter / row.AssignedDocumentsCounter : 0;
            return exported;
        }

        /// <summary>
        /// gets the specified <see cref="ResultMatrixRow"/>.
        /// </summary>
        /// <param name="docTypeID">DocumentTypeID of the row.</param>
        /// <returns>the <see cref="ResultMatrixRow"/></returns>
        public ResultMatrixRow GetRow(int docTypeID)
        {
            // This returns the live row, not a copy, so later CalculateResult calls change it.
            return _rows[docTypeID];
        }
        /// <summary>
        /// gets the total row.
        /// </summary>
        /// <returns>the total <see cref="ResultMatrixRow"/></returns>
        public ResultMatrixRow GetTotalRow()
        {
            return _totalRow;
        }

        /// <summary>
        /// gets the list of documents which are correctly classified for a given document type.
        /// </summary>
        /// <param name="documentTypeID">the id of the document type</param>
        /// <returns>the list of <see cref="DocumentPage"/></returns>
        public IList<DocumentPage> GetCorrectlyClassifiedDocuments(int documentTypeID)
        {
            return _rows[documentTypeID].CorrectlyClassifiedDocuments;
        }
        /// <summary>
        /// gets the list of documents which are rejected for a given document type.
        /// </summary>
        /// <param name="documentTypeID">the id of the document type</param>
        /// <returns>the list of <see cref="DocumentPage"/></returns>
        public IList<DocumentPage> GetRejectedDocuments(int documentTypeID)
        {
            return _rows[documentTypeID].RejectedDocuments;
        }

        /// <summary>
        /// gets the list of documents which are imported for a given document type.
        /// </summary>
        /// <param name="documentTypeID">the id of the document type</param>
        /// <returns>the list of <see cref="DocumentPage"/></returns>
        public IList<DocumentPage> GetImportedDocuments(int documentTypeID)
        {
            return _rows[documentTypeID].ImportedDocuments;
        }

        /// <summary>
        /// gets the list of documents which are exported for a given document type.
        /// </summary>
        /// <param name="documentTypeID">the id of the document type</param>
        /// <returns>the list of <see cref="DocumentPage"/></returns>
        public IList<DocumentPage> GetExportedDocuments(int documentTypeID)
        {
            return _rows[documentTypeID].ExportedDocuments;
        }

        /// <summary>
        /// The index into this list equals the document type id, so it must never be reordered or
        /// shortened.
        /// </summary>
        private List<ResultMatrixRow> _rows;
        private ResultMatrixRow _totalRow;
        private int _maxDocumentTypeID;
        private Dictionary<long, ResultMatrixException> _exceptions;
        private ClassificationResultMatrixType _matrixType;
    }
}
