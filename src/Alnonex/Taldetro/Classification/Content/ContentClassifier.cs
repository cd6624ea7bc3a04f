/*
 * Wraps a classifier from the TextProcessing namespace behind IClassifier, forwarding most calls
 * and the DocumentTrained event to it. A static constructor hooks AssemblyResolve once, so
 * requests for the text-processing assembly are served from an x64 or x86 folder beside the entry
 * executable, and each loaded assembly is cached. AutoOptimize tunes MinFeatureEntropy and
 * MaxFeaturesPerDocType by cross-validation. It clones the inner classifier once per train/test
 * split and wraps each clone in its own Project. The splits then run as parallel tasks that add
 * their results into shared per-setting result matrices. The calling thread polls those tasks,
 * raising DocumentTrained for progress and turning a Cancel reply into a flag that the tasks check
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Alnonex.Taldetro.Classification.TextProcessing;

namespace Alnonex.Taldetro.Classification.Content
{
    /// <summary>
    /// Implements IClassifierOptimization through AutoOptimize alongside IClassifier, and all of
    /// these interfaces operate on the single inner classifier held in _clsImpl.
    /// </summary>
    public class ContentClassifier : IClassifier, IDisposable, IClassifierOptimization
    {
        #region Private Members

        /// <summary>
        /// Created in the constructor and never replaced, only set to null by Dispose; every
        /// forwarding member and typed accessor depends on it.
        /// </summary>
        private IClassifier _clsImpl;
        /// <summary>
        /// Serves both as the key registered with ClassifierFactory and as the module name in the
        /// projects built by CreateClonedProject.
        /// </summary>
        private static string _classifierTypeName;
        /// <summary>
        /// Cache of assemblies loaded by the resolve handler, keyed by simple assembly name; it is
        /// also the lock object that serializes concurrent resolve requests. It is null until
        /// Initialize runs.
        /// </summary>
        private static Dictionary<string, Assembly> _assemblyDictionary;

        #endregion
        #region Static Constructors
        
        /// <summary>
        /// Runs once per AppDomain, before the first instance is created or a static member is
        /// used, so the resolve handler is in place before any constructor creates the inner
        /// classifier.
        /// </summary>
        static ContentClassifier()
        {
            _classifierTypeName = "ContentClassifier";
            _assemblyDictionary = null;
            Initialize();
        }

        /// <summary>
        /// The null check makes a second call a no-op, so the handler is attached to
        /// AssemblyResolve only once.
        /// </summary>
        private static void Initialize()
        {
            //Setup custom assembly loader
            if (_assemblyDictionary == null)
            {
                _assemblyDictionary = new Dictionary<string, Assembly>();
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler);
            }
        }

        /// <summary>
        /// Event handler for assembly Resolve event. 
        /// </summary>
        static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            //Get the assembly name without version number and culture
            string requestedAsmFullName = args.Name.Split(',')[0];

            // Everything below runs under this lock, so two threads resolving the same name load
            // the file once and the second thread gets the cached Assembly. The lookup key is the
            // part before the first comma, so "Name, Version=..., Culture=neutral" becomes "Name".
            lock (_assemblyDictionary)
            {
                //Check for existing assembly
                if (_assemblyDictionary.ContainsKey(requestedAsmFullName))
                {
                    // A cache hit returns without touching the file system.
                    return _assemblyDictionary[requestedAsmFullName];
                }

                //Load new assembly from the platform specific native folder
                if (requestedAsmFullName.StartsWith("Taldetro.Classification.TextProcessing"))
                {

                    // Only names with the text-processing prefix reach this branch, and the DLL is
                    // looked for relative to the entry executable's directory, not the current
                    // directory.
                    FileInfo entryAsmInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
                    if (entryAsmInfo.Exists == false)
                    {
                        // Returning null tells the runtime that this handler could not resolve the
                        // name.
                        return null;
                    }

                    string baseDir = entryAsmInfo.DirectoryName;
                    string platformSubDir;
                    // The folder follows the pointer size of the running process, not the
                    // operating system, so a 32-bit process on a 64-bit system uses x86.
                    if (Is64BitProcess())
                    {
                        platformSubDir = "x64";
                    }
                    else
                    {
                        platformSubDir = "x86";
                    }
                    
                    // For a 64-bit process this yields <entry dir>\x64\<requested name>.dll.
                    string newAsmPath = Path.Combine(baseDir, Path.Combine(platformSubDir, requestedAsmFullName + ".dll"));

                    Assembly newlyLoadedAsm = Assembly.LoadFile(newAsmPath);

                    // The cache entry is written only after LoadFile returns, so if loading
                    // throws, nothing is cached and the next request tries the file again.
                    _assemblyDictionary[requestedAsmFullName] = newlyLoadedAsm;

                    return newlyLoadedAsm;
                }

                // Any other name is left to the runtime and to other handlers.
                return null;
            }
        }

        /// <summary>
        /// Checks for 64bit process.
        /// </summary>
        static bool Is64BitProcess()
        {
            // IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one; any other size throws.
            if (IntPtr.Size == 8)
            {
                return true;
            }
            else if (IntPtr.Size == 4)
            {
                return false;
            }
            else
            {
                //should never happen
                throw new InvalidOperationException("Unexpected result for Is64BitProcess");
            }
        }
        
        #endregion

        #region Constructor

        /// <summary>
        /// The inner classifier's DocumentTrained event is subscribed here so that its progress
        /// reaches this class's subscribers.
        /// </summary>
        public ContentClassifier()
        {
            _clsImpl = CreateTextProcessing();
            _clsImpl.DocumentTrained += new EventHandler<ClassifierTrainedEventArgs>(_clsImpl_DocumentTrained);
        }

        /// <summary>
        /// Passes the inner classifier's sender through unchanged, so handlers see the inner
        /// object; AutoOptimize progress instead uses this wrapper as the sender.
        /// </summary>
        void _clsImpl_DocumentTrained(object sender, ClassifierTrainedEventArgs e)
        {
            if (DocumentTrained != null)
            {
                DocumentTrained(sender, e);
            }
        }

        private static IClassifier CreateTextProcessing()
        {
            return new TextProcessing.ContentClassifier();
        }

        #endregion Constructor

        #region IClassifier Members

        /// <summary>
        /// Activates the classifier license.
        /// </summary>
        public bool ActivateClassifierLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            return _clsImpl.ActivateClassifierLicense(username, company, expirationDate, checksum1, checksum2);
        }

        public void BatchTraining(DocumentSet trainingSet)
        {
            _clsImpl.BatchTraining(trainingSet);
        }

        public void BatchTraining(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            _clsImpl.BatchTraining(trainingSet, trainingSettings, contentFilter);
        }

        public string ClassifierDisplayName
        {
            get { return _clsImpl.ClassifierDisplayName; }
        }

        public string ClassifierType
        {
            get { return _clsImpl.ClassifierType; }
        }

        public GeneralClassifierType GeneralClassifierType
        {
            // Fixed to Content rather than forwarded, unlike the other descriptive properties.
            get { return GeneralClassifierType.Content; }
        }

        public string FeatureHighlightingKey
        {
            get { return _clsImpl.FeatureHighlightingKey; }
        }

        public ClassificationResult ClassifyPage(Document doc, int pageIndex)
        {
            return _clsImpl.ClassifyPage(doc, pageIndex);
        }

        public void Clear()
        {
            _clsImpl.Clear();
        }

        public void DecrementalTraining(Document removeDocument)
        {
            _clsImpl.DecrementalTraining(removeDocument);
        }

        public int GetLicenseID()
        {
            return _clsImpl.GetLicenseID();
        }

        public void IncrementalTraining(Document addDocument)
        {
            _clsImpl.IncrementalTraining(addDocument);
        }

        public void IncrementalTraining(DocumentSet addTrainingSet, DocumentSet removeTrainingSet)
        {
            _clsImpl.IncrementalTraining(addTrainingSet, removeTrainingSet);
        }

        public string InstanceName
        {
            get
            {
                return _clsImpl.InstanceName;
            }
            set
            {
                _clsImpl.InstanceName = value;
            }
        }

        /// <summary>
        /// The copy gets its own newly constructed inner classifier and only the eight tuning
        /// settings below. Trained data, InstanceName and event subscribers are not carried over.
        /// </summary>
        public IClassifier Clone()
        {
           
            ContentClassifier newClassifier = new ContentClassifier();

            newClassifier.MaxFeatureLength = MaxFeatureLength;
            newClassifier.MaxFeaturesPerDocType = MaxFeaturesPerDocType;
            newClassifier.MaxSavedFeatureStringsPerDocType = MaxSavedFeatureStringsPerDocType;
            newClassifier.MaxWordsPerFeature = MaxWordsPerFeature;
            newClassifier.MinFeatureEntropy = MinFeatureEntropy;
            newClassifier.MinFeatureLength = MinFeatureLength;
            newClassifier.SaveFeatureHighlighting = SaveFeatureHighlighting;
            newClassifier.SaveFeatureStrings = SaveFeatureStrings;

            return newClassifier;
        }

        public void Load(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            _clsImpl.Load(xmlPropertyStream, binaryDataStream);
        }

        public bool RemoveDocumentType(int DocumentTypeID)
        {
            return _clsImpl.RemoveDocumentType(DocumentTypeID);
        }

        public bool RequiresImageRepresentation()
        {
            return _clsImpl.RequiresImageRepresentation();
        }

        public bool RequiresLicenseActivation()
        {
            return _clsImpl.RequiresLicenseActivation();
        }

        public bool RequiresTextRepresentation()
        {
            return _clsImpl.RequiresTextRepresentation();
        }

        public bool RequiresWordCoordinates()
        {
            return _clsImpl.RequiresWordCoordinates();
        }

        public void Save(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            _clsImpl.Save(xmlPropertyStream, binaryDataStream);
        }

        public bool SupportsBatchTraining()
        {
            return _clsImpl.SupportsBatchTraining();
        }

        public bool SupportsDecrementalTraining()
        {
            return _clsImpl.SupportsDecrementalTraining();
        }

        public bool SupportsIncrementalTraining()
        {
            return _clsImpl.SupportsIncrementalTraining();
        }

        public bool SupportsUnload()
        {
            return _clsImpl.SupportsUnload();
        }

        public void Unload()
        {
            _clsImpl.Unload();
        }

        public bool VerifyLicenseActivation()
        {
            return _clsImpl.VerifyLicenseActivation();
        }

        #endregion IClassifier Members

        /// <summary>
        /// This method should be called by the host application in order to register the ContentClassifier 
        /// class with the ClassifierFactory
        /// </summary>
        public static void Register()
        {
            // Registering both classifiers here means a host that calls only this method also gets
            // TextRuleClassifier, whose own Register method is internal.
            ClassifierFactory.RegisterClassifierFactory(_classifierTypeName, new CreateClassifierHandler(ClassificationModuleFactory));
            TextRuleClassifier.Register();
        }

        /// <summary>
        /// This is the factory method used by the ClassifierFactory to create instances of ContentClassifier
        /// </summary>
        public static IClassifier ClassificationModuleFactory()
        {
            //Return classifier 
            return new ContentClassifier();
        }

        #region Private Properties and Methods

        #region Property Accessors

        /// <summary>
        /// Gets or sets the minimum length of a feature. If the length of a feature is
        /// less than this value, the feature is dismissed.
        /// </summary>
        /// <value>The minimum length of a feature.</value>
        public Int32 MinFeatureLength
        {
            get
            {
                // The cast succeeds because the constructor always stores a
                // TextProcessing.ContentClassifier in _clsImpl; the same holds for every typed
                // accessor and feature method below.
                return ((TextProcessing.ContentClassifier)_clsImpl).MinFeatureLength;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).MinFeatureLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum length of features.
        /// </summary>
        /// <value>The maximum length of features.</value>
        public Int32 MaxFeatureLength
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).MaxFeatureLength;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).MaxFeatureLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum words per feature.
        /// </summary>
        /// <value>The maximum words per feature.</value>
        public Int32 MaxWordsPerFeature
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).MaxWordsPerFeature;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).MaxWordsPerFeature = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of features per document type.
        /// </summary>
        /// <value>The maximum number of features per doc type.</value>
        public Int32 MaxFeaturesPerDocType
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).MaxFeaturesPerDocType;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).MaxFeaturesPerDocType = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum feature entropy threshold. If a feature's entropy value is
        /// less than this value, the feature is dismissed.
        /// </summary>
        /// <value>The minimum feature entropy.</value>
        public double MinFeatureEntropy
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).MinFeatureEntropy;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).MinFeatureEntropy = value;
            }
        }

        public bool SaveFeatureHighlighting
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).SaveFeatureHighlighting;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).SaveFeatureHighlighting = value;
            }
        }

        public bool SaveFeatureStrings
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).SaveFeatureStrings;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).SaveFeatureStrings = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of feature strings per doc type.
        /// </summary>
        /// <value>The maximum number of feature strings per doc type.</value>
        public int MaxSavedFeatureStringsPerDocType
        {
            get
            {
                return ((TextProcessing.ContentClassifier)_clsImpl).MaxSavedFeatureStringsPerDocType;
            }
            set
            {
                ((TextProcessing.ContentClassifier)_clsImpl).MaxSavedFeatureStringsPerDocType = value;
            }
        }

        #endregion Property Accessors

        #region Feature Access Methods
        /// <summary>
        /// Gets the number of trained features.
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        public int GetFeatureCount(int documentTypeID)
        {
            // Like the other feature members, this dereferences _clsImpl, so it requires that
            // Dispose has not yet cleared it.
            return ((TextProcessing.ContentClassifier)_clsImpl).GetFeatureCount(documentTypeID);
        }

        /// <summary>
        /// Gets the feature with the given document type ID and index.
        /// </summary>
        /// <param name="documentTypeID">The document type ID</param>
        /// <param name="index">The index.</param>
        public ClassifierFeature GetFeature(int documentTypeID, int index)
        {
            ClassifierFeature feature = null;
            // The internal feature is copied field by field into a public ClassifierFeature, so
            // callers never hold the internal type; a null from the inner classifier is returned
            // as null.
            TextProcessing.ClassifierFeature internalFeature = ((TextProcessing.ContentClassifier)_clsImpl).GetFeature(documentTypeID, index);

            if (internalFeature != null)
            {
                feature = new ClassifierFeature
                {
                    FeatureString = internalFeature.FeatureString,
                    HashValue = internalFeature.HashValue,
                    FeatureWeight = internalFeature.FeatureWeight
                };
            }

            return feature;
        }

        /// <summary>
        /// Gets the number of disabled features.
        /// </summary>
        public int GetDisabledFeatureCount()
        {
            return ((TextProcessing.ContentClassifier)_clsImpl).GetDisabledFeatureCount();
        }

        /// <summary>
        /// Gets the disabled feature with the given index.
        /// </summary>
        /// <param name="index">The index.</param>
        public ClassifierFeature GetDisabledFeature(int index)
        {
            ClassifierFeature feature = null;
            // Uses the same conversion as GetFeature, but indexes the disabled list alone rather
            // than a per-document-type list.
            TextProcessing.ClassifierFeature internalFeature = ((TextProcessing.ContentClassifier)_clsImpl).GetDisabledFeature(index);

            if (internalFeature != null)
            {
                feature = new ClassifierFeature
                {
                    FeatureString = internalFeature.FeatureString,
                    HashValue = internalFeature.HashValue,
                    FeatureWeight = internalFeature.FeatureWeight
                };
            }

            return feature;
        }

        /// <summary>
        /// Determines whether the specified feature is disabled.
        /// </summary>
        /// <param name="hashValue">The feature's hash value.</param>
        public bool IsFeatureDisabled(int hashValue)
        {
            return ((TextProcessing.ContentClassifier)_clsImpl).IsFeatureDisabled(hashValue);
        }

        /// <summary>
        /// Disables the feature with the specified hash value.
        /// </summary>
        /// <param name="hashValue">The feature's hash value.</param>
        public void DisableFeature(int hashValue)
        {
            ((TextProcessing.ContentClassifier)_clsImpl).DisableFeature(hashValue);
        }

        /// <summary>
        /// Disables the specified feature.
        /// </summary>
        /// <param name="hashValue">The feature's hash value.</param>
        /// <param name="featureString">The feature string.</param>
        public void DisableFeature(int hashValue, string featureString)
        {
            ((TextProcessing.ContentClassifier)_clsImpl).DisableFeature(hashValue, featureString);
        }
        
        /// <summary>
        /// Enables the specified feature.
        /// </summary>
        /// <param name="hashValue">The feature's hash value.</param>
        public void EnableFeature(int hashValue)
        {
            ((TextProcessing.ContentClassifier)_clsImpl).EnableFeature(hashValue);
        }

        /// <summary>
        /// Resets all disabled features.
        /// </summary>
        public void ResetDisabledFeatures()
        {
            ((TextProcessing.ContentClassifier)_clsImpl).ResetDisabledFeatures();
        }

        #endregion Feature Access Methods

        #endregion Private Properties and Methods

        #region IClassifierOptimization

        /// <summary>
        /// Both fields are shared between the polling thread and the background tasks. Tasks raise
        /// _currentTaskStep with Interlocked.Increment, and the poller reads it for progress. The
        /// poller sets the cancel flag, and tasks read it between steps. RunTestLoop resets both at
        /// its start.
        /// </summary>
        private int _currentTaskStep = 0;
        private bool _cancelBackgroundTasks = false;

        /// <summary>
        /// Automatically optimizes the classifier parameters with the given training data.
        /// </summary>
        /// <param name="trainingSet">The training data.</param>
        /// <param name="trainingSettings">The training settings. This should use a training source which supports text zones.</param>
        /// <param name="contentFilter">Optional content filter to apply in training.</param>
        /// <param name="splitRatio">The training/test set split ratio.</param>
        /// <param name="startPageCount">The first page of each test document to be used.</param>
        /// <param name="endPageCount">The last page of each test document to be used. Use 0 to use the last page of each test document.</param>
        public bool AutoOptimize(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter, TestTrainSplitRatios splitRatio, Int32 startPageCount, Int32 endPageCount)
        {
            // This is a fixed search grid: entropies start at 0.2 and rise by 0.1 per test. The
            // cloned projects classify with an absolute threshold of 0.2 and a relative threshold
            // of 0.05, independent of any project the caller uses.
            double entropyStartValue = 0.2;
            double entropyStepSize = 0.1;
            double minAbsThreshold = 0.2;
            double minRelThreshold = 0.05;

            // Enumerable.Max throws on an empty sequence, so the training set must contain at
            // least one document type.
            int maxDocTypeID = trainingSet.AllDocumentTypeIDs.Max();

            List<TextProcessing.ContentClassifier> clonedClassifiers = new List<TextProcessing.ContentClassifier>();
            List<ClassificationResultMatrix> resultMatrices = new List<ClassificationResultMatrix>();
            List<Project> clonedProjects = new List<Project>();
            
            TrainingSetSplitter splitter = new TrainingSetSplitter(trainingSet, splitRatio);

            // Each split iteration gets its own clone of the inner classifier and its own Project,
            // so parallel tasks never train the same classifier instance.
            for (int i = 0; i < splitter.IterationCount; ++i)
            {
                clonedClassifiers.Add(this._clsImpl.Clone() as TextProcessing.ContentClassifier);
                clonedProjects.Add(CreateClonedProject(clonedClassifiers[i], minAbsThreshold, minRelThreshold, maxDocTypeID));
            }

            // Optimization classification result matrix

            resultMatrices.Add(new ClassificationResultMatrix(maxDocTypeID, ClassificationResultMatrixType.Document));

            // Progress calculation
            int maxSteps = splitter.IterationCount * 7;
            string progressMsg = "Loading test documents in memory";

            // Load documents in memory first
            for (int i = 0; i < splitter.IterationCount; ++i)
            {
                // Progress while loading counts splits. A Cancel reply here returns false before
                // any training, leaving the settings untouched.
                if (DocumentTrained != null)
                {
                    ClassifierTrainedEventArgs progressArgs = new ClassifierTrainedEventArgs(progressMsg, i, splitter.IterationCount);
                    DocumentTrained(this, progressArgs);
                    if (progressArgs.Cancel)
                    {
                        return false;
                    }
                }
                
                // Documents are loaded on this thread before any task starts; already loaded
                // documents are skipped, so a document that appears in several splits is loaded
                // once.
                DocumentSet iterationTestSet = splitter.GetTestSet(i);
                LoadDocumentSetInMemory(iterationTestSet);
                LoadTrainingSetInMemory(splitter.GetTrainingSet(i));
            }

            // Test initial classifier with given parameters
            progressMsg = "Measure initial classification quality";
            
            // This is the baseline run: one entropy test per split with the current
            // MinFeatureEntropy and MaxFeaturesPerDocType, with all splits adding into
            // resultMatrices[0]. maxSteps equals IterationCount because each split does one step.
            RunTestLoop(trainingSettings, contentFilter, clonedClassifiers, resultMatrices, clonedProjects, splitter, 1,
                MinFeatureEntropy, entropyStepSize, splitter.IterationCount, MaxFeaturesPerDocType, progressMsg);

            // A cancel during the baseline returns false before any setting changes.
            if (_cancelBackgroundTasks)
            {
                return false;
            }

            double initialF1Score = resultMatrices[0].TotalF1Score;

            // A perfect baseline leaves nothing to beat, because OptimizeParameters accepts only
            // strictly higher scores.
            if (initialF1Score == 1.0)
            {
                // current parameters are optimal, bail out
                return false;
            }

            // The feature-count search starts from the largest count any trained clone produced,
            // capped at 10000 and rounded up to a multiple of 1000. For example, 4321 becomes
            // 5000, 10000 stays 10000, and 0 stays 0.
            int maxFeatureCount = System.Math.Min(GetMaxObservedFeatureCount(clonedClassifiers), 10000);
            resultMatrices[0] = new ClassificationResultMatrix(maxDocTypeID, ClassificationResultMatrixType.Document);

            int roundedMaxFeatureCount = ((maxFeatureCount + 999) / 1000) * 1000;

            // These start as the current values in case no candidate wins; they are written back
            // only when OptimizeParameters returns true.
            double optimalEntropy = MinFeatureEntropy;
            Int32 optimalMaxFeatures = MaxFeaturesPerDocType;

            // maxSteps, computed above as IterationCount * 7, covers one feature-count round with
            // 7 entropy tests per split. For example, 5 splits give 35 steps, and the counter
            // restarts each round.
            bool bResult = OptimizeParameters(trainingSettings, contentFilter, clonedClassifiers, clonedProjects, splitter,
                initialF1Score, 7, entropyStartValue, entropyStepSize, progressMsg, maxSteps, roundedMaxFeatureCount, ref optimalEntropy,
                ref optimalMaxFeatures);


            // After a cancel, bResult can still be true from rounds that completed, and the best
            // pair found so far is then applied.
            if (bResult)
            {
                MinFeatureEntropy = optimalEntropy;
                MaxFeaturesPerDocType = optimalMaxFeatures;
            }

            return (bResult);
        }

        /// <summary>
        /// Performs a grid search over feature count and entropy while tracking the best
        /// TotalF1Score seen. It returns true only if some candidate beat initialF1Score, and the
        /// ref parameters then hold that candidate's settings.
        /// </summary>
        private bool OptimizeParameters(ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter, List<TextProcessing.ContentClassifier> clonedClassifiers, List<Project> clonedProjects, TrainingSetSplitter splitter, double initialF1Score, int numEntropyTests, double entropyStartValue, double entropyStepSize, string progressMsg, int maxSteps, int maxFeatureCount, ref double optimalMinEntropy, ref Int32 optimalMaxFeatures)
        {
            bool bResult = false;
            // The loop steps down by 1000 to this bound, so a maxFeatureCount of 5000 runs rounds
            // for 5000, 4000, 3000, 2000 and 1000. With 0 the bound is also 0, and a single round
            // runs with 0.
            int featureReductionStepSize = System.Math.Min(1000, maxFeatureCount); // lower bound of the feature count loop

            double currentOptimalResult = initialF1Score;
            // Every cloned project was built with the same maxDocTypeID, so the first one stands
            // for all of them; at least one split is required.
            int maxDocTypeID = clonedProjects[0].MaxDocumentTypeID;

            for (int currentFeatureCount = maxFeatureCount; currentFeatureCount >= featureReductionStepSize; currentFeatureCount -= 1000)
            {
                // Optimization classification result matrix
                List<ClassificationResultMatrix> resultMatrices = new List<ClassificationResultMatrix>();
                // A fresh matrix per entropy test each round keeps scores from mixing across
                // feature counts. The count must equal numEntropyTests because
                // OptimizeEntropyRange indexes the list by step.
                for (int i = 0; i < numEntropyTests; ++i)
                {
                    resultMatrices.Add(new ClassificationResultMatrix(maxDocTypeID, ClassificationResultMatrixType.Document));
                }

                progressMsg = "Optimizing feature selectivity (max. feature count = " + currentFeatureCount + ")";

                RunTestLoop(trainingSettings, contentFilter, clonedClassifiers, resultMatrices, clonedProjects, splitter,
                    numEntropyTests, entropyStartValue, entropyStepSize, maxSteps, currentFeatureCount, progressMsg);

                // A cancelled round is discarded without being scanned; only results from
                // completed rounds count.
                if (_cancelBackgroundTasks)
                {
                    return bResult;
                }


                // Rebuilds the entropy sequence used by OptimizeEntropyRange, so matrix i belongs
                // to entropy start + i * step. With 7 tests this runs from 0.2 through 0.8.
                double entropy = entropyStartValue;

                for (int i = 0; i < resultMatrices.Count; ++i)
                {
                    // The comparison is strict, so on ties the earlier candidate is kept: the
                    // larger feature count, or the lower entropy within a round.
                    if (resultMatrices[i].TotalF1Score > currentOptimalResult)
                    {
                        currentOptimalResult = resultMatrices[i].TotalF1Score;
                        optimalMinEntropy = entropy;
                        optimalMaxFeatures = currentFeatureCount;
                        bResult = true;
                    }

                    entropy += entropyStepSize;
                }
            }
            return bResult;
        }

        private Int32 GetMaxObservedFeatureCount(List<TextProcessing.ContentClassifier> classifiers)
        {
            // Returns 0 for an empty list or when no clone reports any features.
            int maxCount = 0;
            foreach (TextProcessing.ContentClassifier cc in classifiers)
            {
                maxCount = Math.Max(maxCount, cc.GetMaxObservedFeatureCount());
            }
            return maxCount;
        }

        private void RunTestLoop(ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter,
            List<TextProcessing.ContentClassifier> clonedClassifiers, List<ClassificationResultMatrix> resultMatrices, 
            List<Project> clonedProjects, TrainingSetSplitter splitter, int numEntropyTests,
            double entropyStartValue, double entropyStepSize, int maxSteps, int maxFeatureCount, string progressMsg)
        {
            // One task runs per split, and all of them write into the same resultMatrices, so each
            // matrix sums every split's result for one entropy step.
            Task[] tasks = new Task[splitter.IterationCount];

            // Both fields are reset for each run, so a cancel from an earlier run does not carry
            // over and progress counts from zero.
            _currentTaskStep = 0;
            _cancelBackgroundTasks = false;

            for (int i = 0; i < splitter.IterationCount; ++i)
            {
                TaggedTrainingSet iterationTrainingSet = splitter.GetTrainingSet(i);
                DocumentSet iterationTestSet = splitter.GetTestSet(i);
                // This copies the loop variable for the closure, because capturing i itself would
                // let the tasks see its value after the loop has advanced. The split's sets are
                // fetched here on the calling thread for the same reason.
                int iter = i;
                Task t = new Task(() =>
                    {
                        OptimizeEntropyRange(clonedProjects[iter], clonedClassifiers[iter], iterationTrainingSet, iterationTestSet, trainingSettings, contentFilter, entropyStartValue, entropyStepSize, numEntropyTests, maxFeatureCount, resultMatrices);
                    });
                t.Start();
                tasks[i] = t;
            }

            // Polls every 100 ms instead of blocking, so progress events and cancel checks run on
            // the calling thread while the tasks work. After a cancel, the loop keeps waiting
            // until every task has returned. If a task throws, WaitAll rethrows the error wrapped
            // in an AggregateException.
            while (Task.WaitAll(tasks, 100) == false)
            {
                //report progress    
                //check for cancel requested 
                if (DocumentTrained != null)
                {
                    ClassifierTrainedEventArgs progressArgs = new ClassifierTrainedEventArgs(progressMsg, _currentTaskStep, maxSteps);
                    DocumentTrained(this, progressArgs);
                    if (progressArgs.Cancel)
                    {
                        _cancelBackgroundTasks = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a background task for one split: it trains the split's clone at each entropy
        /// step, classifies the split's test set through its project, and adds the outcome into
        /// that step's matrix.
        /// </summary>
        private void OptimizeEntropyRange(Project testProject, TextProcessing.ContentClassifier testClassifier, TaggedTrainingSet iterationTrainingSet, DocumentSet iterationTestSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter, double entropyStartValue, double entropyStepSize, int numEntropyTests, int maxFeatureCount, List<ClassificationResultMatrix> resultMatrices)
        {
            // Optimize minimum required entropy
            double entropy = entropyStartValue;

            for (int optimStep = 0; optimStep < numEntropyTests; ++optimStep)
            {
                // Step 0 sets both the entropy and the feature limit and then batch-trains. Later
                // steps pass only the new entropy to RetrainWithEntropy and do not set
                // MaxFeaturesPerDocType again.
                if (optimStep == 0)
                {
                    testClassifier.MinFeatureEntropy = entropy;
                    testClassifier.MaxFeaturesPerDocType = maxFeatureCount;
                    testClassifier.BatchTraining(iterationTrainingSet, trainingSettings, contentFilter);
                }
                else
                {
                    testClassifier.RetrainWithEntropy(iterationTrainingSet, entropy, trainingSettings, contentFilter);
                }

                // Checked right after training, so a cancel is noticed before the test set is
                // classified.
                if (_cancelBackgroundTasks)
                {
                    return;
                }

                // The project holds this same classifier, added in CreateClonedProject, so
                // classification uses the training just done.
                testProject.ClassifyDocumentSet(iterationTestSet);

                // Other splits' tasks write this step's matrix concurrently, which is why each
                // matrix has its own lock rather than one lock for all.
                lock (resultMatrices[optimStep])
                {
                    resultMatrices[optimStep].CalculateResult(iterationTestSet);
                }

                // Counts finished steps across all tasks for the poller's progress report.
                Interlocked.Increment(ref _currentTaskStep);

                if (_cancelBackgroundTasks)
                {
                    return;
                }

                // The entropy accumulates by addition, so step k uses start + k * step, up to
                // floating-point rounding.
                entropy += entropyStepSize;
            }
        }

        /// <summary>
        /// Walks each document type's documents and loads only those that are not yet loaded.
        /// </summary>
        private void LoadDocumentSetInMemory(DocumentSet docSet)
        {
            foreach (int documentTypeID in docSet.GetAllDocumentTypeIDs())
            {
                foreach (Document doc in docSet.GetDocumentsByDocumentTypeID(documentTypeID))
                {
                    if (doc.IsLoaded == false)
                    {
                        doc.Load();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the original document behind each tagged training document, skipping any already
        /// loaded.
        /// </summary>
        private void LoadTrainingSetInMemory(TaggedTrainingSet docSet)
        {
            foreach (Int32 documentTypeId in docSet.AllDocumentTypeIDs)
            {
                foreach (TaggedTrainingDocument doc in docSet.GetTrainingDocuments(documentTypeId))
                {
                    if (doc.OriginalDocument.IsLoaded == false)
                    {
                        doc.OriginalDocument.Load();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a separate Project with a single simple module that holds the given clone, so
        /// test documents are classified with the chosen thresholds.
        /// </summary>
        private Project CreateClonedProject(TextProcessing.ContentClassifier contentClassifier, double absThreshold, double relThreshold, int maxDocTypeID)
        {
            Project proj = new Project();
            string moduleName = ContentClassifier._classifierTypeName;
            IClassificationModule module = proj.AddClassificationModule(moduleName, ClassificationModuleType.SimpleClassificationModule);
            module.AbsoluteThreshold = absThreshold;
            module.RelativeThreshold = relThreshold;
            module.AddClassifier(contentClassifier);

            // Adds maxDocTypeID document types named DocType0 through DocType{maxDocTypeID-1}; for
            // example, maxDocTypeID 3 gives DocType0, DocType1 and DocType2.
            for (int i = 0; i < maxDocTypeID; ++i)
            {
                proj.AddDocumentType(String.Format("DocType{0}", i), null);
            }

            return proj;
        }

        #endregion IClassifierOptimization

        #region IDispose

        /// <summary>
        /// Releases all resources used by the classifier.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path does any work, and a second Dispose finds _clsImpl null and
            // returns.
            if (disposing)
            {
                if (_clsImpl != null)
                {
                    // Make sure we dispose the internal classifier in case it supports IDisposable
                    TextProcessing.ContentClassifier classifier = _clsImpl as TextProcessing.ContentClassifier;
                    if (classifier != null)
                    {
                        classifier.Dispose();
                    }
                    // After this, forwarding members and typed accessors throw
                    // NullReferenceException instead of reaching a disposed object.
                    _clsImpl = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Raised both by forwarding the inner classifier's events and by AutoOptimize progress.
        /// Handlers can set Cancel on the args to stop AutoOptimize.
        /// </summary>
        public event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;
    }
}
