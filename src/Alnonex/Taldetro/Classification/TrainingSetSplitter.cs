using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// A simple class to split a labelled training dataset into test- and training datasets for
   /// validation of a trained classification model.
   /// </summary>
   public class TrainingSetSplitter
   {
      /// <summary>
      /// Deep copy of the caller's set, made in the constructor; all splits read from this copy.
      /// </summary>
      TaggedTrainingSet _totalDocumentSet = null;
      DocumentSet _totalTestSet = null;
      String _trainingSetBasePath = null;
      TestTrainSplitRatios _splitRatio;
      int _trainDocScale;
      int _testDocScale;
      int _iterationCount = 0;

      /// <summary>
      /// the number of iterations for the given split ratio
      /// </summary>
      public int IterationCount { get { return _iterationCount; } }

      /// <summary>
      /// the total tagged document set, from which the training sets were built
      /// </summary>
      public TaggedTrainingSet TotalDocumentSet { get { return _totalDocumentSet; } }

      List<DocumentSet> _allTestSets = new List<DocumentSet>();
      List<TaggedTrainingSet> _allTrainingSets = new List<TaggedTrainingSet>();

      /// <summary>
      /// Instantiates the TrainingSetSplitter.
      /// The constructor immediately splits the training set for the given
      ///  amounts and keeps the results in memory.
      ///  Use the methods TrainingSetSplitter.GetTrainingSet() and 
      ///  TrainingSetSplitter.GetTestSet() to access the results of the split.
      /// </summary>
      /// <param name="trainingSet">labelled training set to split</param>
      /// <param name="splitRatio">ration of the split</param>
      public TrainingSetSplitter(TaggedTrainingSet trainingSet, TestTrainSplitRatios splitRatio)
      {
         if (trainingSet == null)
         {
            throw new ArgumentNullException("trainingSet");
         }
         _trainingSetBasePath = trainingSet.BasePath;

         // this actually is a deep copy - using memory streams here to avoid issues with reading from disk...
         using (MemoryStream inMem = new MemoryStream())
         {
            trainingSet.Save(inMem);
            // Rewind after saving. Without it the reader starts at the end of the stream and gets
            // no data.
            inMem.Position = 0;
            _totalDocumentSet = new TaggedTrainingSet(inMem, _trainingSetBasePath);
         }
         
         _totalTestSet = new DocumentSet();
         _splitRatio = splitRatio;
         // Order matters: the iteration count depends on the scales, and doSplit throws when the
         // count is still 0.
         setScale();
         setNumberOfIterations();
         doSplit();
      }

      /// <summary>
      /// Gets the training set for a specific iteration.
      /// </summary>
      /// <param name="iteration"></param>
      /// <returns></returns>
      public TaggedTrainingSet GetTrainingSet(int iteration)
      {
         if (iteration < 0 || iteration >= _allTrainingSets.Count)
         {
            throw new ArgumentException(Resources.Global_InvalidIteration);
         }
         return _allTrainingSets[iteration];
      }

      /// <summary>
      /// returns the test set for the given iteration
      /// </summary>
      /// <param name="iteration"></param>
      /// <returns></returns>
      public DocumentSet GetTestSet(int iteration) 
      {
         if (iteration < 0 || iteration >= _allTestSets.Count)
         {
            throw new ArgumentException(Resources.Global_InvalidIteration);
         }
         return _allTestSets[iteration];
      }

      /// <summary>
      /// the total test set, which is the union of all documents present in all available iterations
      /// </summary>
      public DocumentSet TotalTestSet { get { return _totalTestSet; } }

      void doSplit()
      {
         // The count stays 0 only when the train scale is not a multiple of the test scale. Every
         // ratio in setScale is a multiple.
         if (_iterationCount.Equals(0))
         {
            throw new ArgumentException("Total iteration count is 0.");
         }
         if (_trainDocScale > 0 && _testDocScale > 0)
         {
            // one position per document key (its position in the first type list holding it), so a document listed
            // under several types is split the same way for all of them
            Dictionary<string, int> keyIndex = new Dictionary<string, int>();
            // Type ID -1 is skipped here and in the split loop, so its documents never reach a
            // test or training set.
            foreach (int docId in _totalDocumentSet.AllDocumentTypeIDs.Where(id => id != -1))
            {
               foreach (var x in _totalDocumentSet.GetTrainingDocuments(docId).Select((d, n) => new { d.Key, n }))
               {
                  // First occurrence wins. A document's position is its index in the first type
                  // list that holds it, in AllDocumentTypeIDs order.
                  if (!keyIndex.ContainsKey(x.Key))
                     keyIndex.Add(x.Key, x.n);
               }
            }
            for (int i = 0; i < _iterationCount; i++)
            {
               HashSet<string> testedKeys = new HashSet<string>();
               DocumentSet testSet = new DocumentSet();
               TaggedTrainingSet trainSet = new TaggedTrainingSet(_trainingSetBasePath);
               foreach (int docId in _totalDocumentSet.AllDocumentTypeIDs)
               {
                  if (docId != -1)
                  {
                     List<TaggedTrainingDocument> list = _totalDocumentSet.GetTrainingDocuments(docId).ToList();
                     for (int j = 0; j < list.Count; j++)
                     {
                        int pos = keyIndex[list[j].Key];
                        // Each position is tested in exactly one iteration. With 5 iterations,
                        // positions 0, 5, 10 are tested at i = 0 and positions 4, 9, 14 at i = 1.
                        // Over all iterations, each qualifying document lands in the test sets
                        // once.
                        if ((pos + i) % _iterationCount == 0)
                        {
                           Document doc = list[j].OriginalDocument;
                           // A document with no assigned type takes the type of its first tag. One
                           // with neither a positive type nor tags goes to neither set in its test
                           // iteration.
                           if (doc.AssignedDocumentTypeId == 0 && list[j].Tags.Count > 0)
                              doc.AssignedDocumentTypeId = list[j].Tags[0].DocumentTypeID;
                           // testedKeys keeps a document listed under several types to one entry
                           // per iteration. The fixed position keeps it to one entry in
                           // TotalTestSet.
                           if (doc.AssignedDocumentTypeId > 0 && testedKeys.Add(list[j].Key))
                           {
                              testSet.AddDocument(doc);
                              _totalTestSet.AddDocument(doc);
                           }
                        }
                        else if (!trainSet.ContainsDocumentKey(list[j].Key)) // a document tagged for two types is listed under both
                        {
                           trainSet.AddTrainingDocument(list[j]);
                        }
                     }
                  }
               }
               // Index i in _allTestSets and _allTrainingSets is the same iteration.
               _allTestSets.Add(testSet);
               _allTrainingSets.Add(trainSet);
            }
         }
      }

      void setNumberOfIterations()
      {
         if ((_trainDocScale % _testDocScale).Equals(0))
         {
            // 50/50 gives 2 iterations, 80/20 gives 5 and 90/10 gives 10.
            _iterationCount = 100 / _testDocScale;
         }
      }

      void setScale()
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
               // Any value other than the three ratios throws, including NONE.
               throw new ArgumentException("Split Ratio 'NONE'");
         }
      }
   }
}
