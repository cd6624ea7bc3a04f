using Alnonex.Taldetro.Classification.DocumentDLL.Properties;
using System;
using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// The Document Set Splitter Class used to populate Training and Test Sets based on Test/Train Split Ratios
    /// </summary>
#if SS_INTERNAL
    internal class DocumentSetSplitter
#else
    public class DocumentSetSplitter
#endif
    {
        /// <summary>Contains a total set of the Documents. Used to populate Training and Test Sets</summary>
        private DocumentSet _totalDocumentSet;

        /// <summary>Split Ratio.</summary>
        private TestTrainSplitRatios _splitRatio;

        /// <summary>Training set scaling factor</summary>
        private int _trainDocScale;

        /// <summary>Test set scaling factor</summary>
        private int _testDocScale;

        /// <summary>Iteration counter for the Test-Train splits</summary>
        private int _iterationCount;

        /// <summary>Iteration counter getter</summary>
        public int IterationCount
        {
            get
            {
                return _iterationCount;
            }
        }

        /// <summary>Total document set getter</summary>
        public DocumentSet TotalDocumentSet
        {
            get
            {
                return _totalDocumentSet;
            }
        }

        /// <summary>
        /// List of all Test Sets, each with one ore more doc types
        /// </summary>
        private List<DocumentSet> _allTestSets = new List<DocumentSet>();

        /// <summary>
        /// List of all Train Sets, each with one ore more doc types. Hold the (all) document set minus the test set at that iteration
        /// </summary>
        private List<DocumentSet> _allTrainingSets = new List<DocumentSet>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="documentSetAll">The complete collection of the documents to split</param>
        /// <param name="splitRatio">Test and Training Split Ratio</param>
        public DocumentSetSplitter(DocumentSet documentSetAll, TestTrainSplitRatios splitRatio)
        {
            _totalDocumentSet = documentSetAll;

            _splitRatio = splitRatio;

            setScale();

            setNumberOfIterations();

            doSplit();
        }

        /// <summary>
        /// Gets the Training Set for the iteration specified
        /// </summary>
        /// <param name="iteration">Specified Iteration</param>
        /// <returns>One of the training sets, holds a complete training set at the specification of the iteration</returns>
#if SS_INTERNAL
        internal DocumentSet GetTrainingSet(int iteration)
#else
        public DocumentSet GetTrainingSet(int iteration)
#endif
        {
            if (iteration < 0 || iteration >= _allTrainingSets.Count)
            {
                throw new ArgumentException(Resources.Global_InvalidIteration);
            }

            return _allTrainingSets[iteration];
        }

        /// <summary>
        /// Gets the One of the Test Sets at the specification of the specified iteration
        /// </summary>
        /// <param name="iteration">Specified Iteration</param>
        /// <returns>One of the Training sets at particular iteration</returns>
#if SS_INTERNAL
        internal DocumentSet GetTestSet(int iteration)
#else
        public DocumentSet GetTestSet(int iteration)
#endif
        {
            if (iteration < 0 || iteration >= _allTestSets.Count)
            {
                throw new ArgumentException(Resources.Global_InvalidIteration);
            }

            return _allTestSets[iteration];
        }

        /// <summary>
        /// Perform actual Split
        /// </summary>
        private void doSplit()
        {
            // Handle Bad Values
            if (_iterationCount.Equals(0))
            {
                throw new ArgumentException("Total iteration count is 0.");
            }

            // Go through all doc Types in the Total Document Set
            if (_trainDocScale > 0 && _testDocScale > 0)
            {
                List<int> allDocumentIDList = _totalDocumentSet.GetAllDocumentTypeIDs();

                // Iterate Once for each Training-Test Set
                for (int index = 0; index < _iterationCount; index++)
                {
                    DocumentSet iterationTestDocSet = new DocumentSet();
                    DocumentSet iterationTrainingDocSet = new DocumentSet();

                    // Iterate through all Document Types
                    foreach (int documentID in allDocumentIDList)
                    {
                        // Get Doc Files of the Doc Type
                        List<Document> iterationDocumentList = _totalDocumentSet.GetDocumentsByDocumentTypeID(documentID);

                        // Add to Test Set
                        for (int ctr = 0; ctr < iterationDocumentList.Count; ctr++)
                        {
                            if (((ctr + index) % _iterationCount) == 0)
                            {
                                iterationTestDocSet.AddDocument(iterationDocumentList[ctr]);
                            }
                            else
                            {
                                iterationTrainingDocSet.AddDocument(iterationDocumentList[ctr]);
                            }
                        }
                    }

                    _allTrainingSets.Add(iterationTrainingDocSet);
                    _allTestSets.Add(iterationTestDocSet);
                }
            }
        }

        /// <summary>
        /// Compute the number of 'iteration' count. This is to repeat the test-train set
        /// </summary>
        private void setNumberOfIterations()
        {
            if ((_trainDocScale % _testDocScale).Equals(0))
            {
                _iterationCount = (100 / _testDocScale);
            }
        }

        /// <summary>
        /// Calculates the Training and Test set Scale respectively  
        /// </summary>
        private void setScale()
        {
            switch (_splitRatio)
            {
                case TestTrainSplitRatios.SPLIT_RATIO_50_50:
                    _trainDocScale = 50;
                    _testDocScale = 50;
                    break;
                case TestTrainSplitRatios.SPLIT_RATIO_80_20:
                    _trainDocScale = 80;
                    _testDocScale = 20;
                    break;
                case TestTrainSplitRatios.SPLIT_RATIO_90_10:
                    _trainDocScale = 90;
                    _testDocScale = 10;
                    break;
                default:
                    throw new ArgumentException("Split Ratio 'NONE'");
            }
        }
    }
}
