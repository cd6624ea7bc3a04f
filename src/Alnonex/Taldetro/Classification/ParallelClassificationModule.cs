#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.ProjectDLL.Properties;
using Alnonex.Taldetro.Document;
#endregion

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// A classification module that works by feeding all pages to all contained subclassifiers, and then merging the results.
    /// </summary>
    public class ParallelClassificationModule : IClassificationModule
    {
        #region Private member variables
        /// <summary>
        /// Internal name of the module.
        /// </summary>
        private string _moduleName;

        /// <summary>
        /// Internal description of the module.
        /// </summary>
        private string _moduleDescription;

        /// <summary>
        /// Internal holder of the module mapping items, <c>null</c> if no mapping list has been set.
        /// </summary>
        private Collection<IdMappingItem> _moduleMappingItems;

        /// <summary>
        /// The actual classifiers contained in this module (can be empty).
        /// </summary>
        private ObservableCollection<IClassifier> _classifierList;

        /// <summary>
        /// The read-only view of the <see cref="_classifierList"/>.
        /// </summary>
        private ReadOnlyObservableCollection<IClassifier> _readOnlyClassifierList;

        /// <summary>
        /// A reference to the "external" callback interface (usually a project).
        /// </summary>
        private IClassificationModuleCallback _projectCallback;

        /// <summary>
        /// A dictionary of subtree classifiers, indexed by the internal doc type index.
        /// </summary>
        private Dictionary<int, IClassifier> _subtreeClassifiers;

        /// <summary>
        /// A dictionary of separation classifiers, indexed by the internal doc type index.
        /// </summary>
        private Dictionary<int, IClassifier> _separationClassifiers;

        /// <summary>
        /// Specifies an absolute threshold.
        /// </summary>
        /// <remarks>
        /// If all classifiers of this module do not reach at least this threshold, then the "unclassified" document type is assumed.
        /// </remarks>
        private double _absoluteThreshold;

        /// <summary>
        /// Specifies a relative threshold.
        /// </summary>
        /// <remarks>
        /// If the second-best classification result is within this threshold compared to the best result,
        /// then the page is assumed to still be unclassified.
        /// </remarks>
        private double _relativeThreshold;

        /// <summary>
        /// Specifies the default ID mapping mode for the results of this classifier.
        /// </summary>
        private IDMappingType _IDMapping;
        #endregion

        #region Private static member variables
        /// <summary>
        /// Internal name of this module.
        /// </summary>
        private const string _moduleTypeName = "ParallelClassificationModule";

        /// <summary>
        /// The name format for XML classifier properties when storing a project to an STP.
        /// </summary>
        private const string _xmlClassifierPropertiesFile = "clsProperties{0}.xml";

        /// <summary>
        /// The name format for XML classifier data when storing a project to an STP.
        /// </summary>
        private const string _xmlClassifierDataFile = "clsData{0}.bin";

        /// <summary>
        /// The name format for XML subtree classifier properties when storing a project to an STP.
        /// </summary>
        private const string _xmlSubtreeClassifierPropertiesFile = "subtreeProperties{0}.xml";

        /// <summary>
        /// The name format for XML subtree classifier data when storing a project to an STP.
        /// </summary>
        private const string _xmlSubTreeClassifierDataFile = "subtreeData{0}.bin";

        /// <summary>
        /// The name format for XML separation classifier properties when storing a project to an STP.
        /// </summary>
        private const string _xmlSeparationClassifierPropertiesFile = "sepClsProperties{0}.xml";

        /// <summary>
        /// The name format for XML separation classifier data when storing a project to an STP.
        /// </summary>
        private const string _xmlSeparationClassifierDataFile = "sepClsData{0}.bin";

        /// <summary>
        /// Page type id for first page.
        /// </summary>
        private const int _FirstPageID = 1;

        /// <summary>
        /// Page type id for middle pages.
        /// </summary>
        private const int _MiddlePageID = 2;

        /// <summary>
        /// Page type id for end pages.
        /// </summary>
        private const int _EndPageID = 3;

        /// <summary>
        /// Page type id for single page.
        /// </summary>
        private const int _SinglePageID = 4;

        /// <summary>
        /// The classification status flags that are taken over from the most probable result when merging.
        /// </summary>
        private const ClassificationStatus _CustomStatus = (ClassificationStatus)0x10001C;

        /// <summary>
        /// A serializer used for serializing module properties.
        /// </summary>
        private static XmlSerializer _parallelClsModuleDataSerializer = null;
        #endregion

        #region "Interface" methods that are internal
        /// <summary>
        /// Initializes a new instance of the <see cref="ParallelClassificationModule"/> class using the specified project callback interface Project.
        /// </summary>
        /// <param name="projectCallback">The project callback.</param>
        internal ParallelClassificationModule(IClassificationModuleCallback projectCallback)
        {
            _classifierList = new ObservableCollection<IClassifier>();
            _readOnlyClassifierList = new ReadOnlyObservableCollection<IClassifier>(_classifierList);
            _subtreeClassifiers = new Dictionary<int, IClassifier>();
            _separationClassifiers = new Dictionary<int, IClassifier>();
            _projectCallback = projectCallback;
            // The mode stays OriginalDocumentTypeIDs until ApplyXmlData or the IDMapping setter
            // changes it.
            _IDMapping = IDMappingType.OriginalDocumentTypeIDs;
        }

        /// <summary>
        /// Gets everything from this module that should go into an XML file.
        /// </summary>
        /// <returns>An XML configuration that can be used for serialization.</returns>
        private _ParallelClsModuleData GetXmlData()
        {
            _ParallelClsModuleData clsModuleData = new _ParallelClsModuleData();
            clsModuleData.AbsThreshold = AbsoluteThreshold;
            clsModuleData.RelThreshold = RelativeThreshold;
            clsModuleData.Name = Name;
            clsModuleData.Description = Description;
            clsModuleData.MappingList = _moduleMappingItems;
            clsModuleData.ClassifierTypeNames = new List<string>(_classifierList.Count);
            clsModuleData.IDMapping = IDMapping;

            foreach (IClassifier subClassifier in _classifierList)
            {
                if (subClassifier != null)
                {
                    clsModuleData.ClassifierTypeNames.Add(subClassifier.ClassifierType);
                }
                else
                {
                    // The empty placeholder keeps each later type name at the same position as its
                    // clsProperties{i} and clsData{i} files.
                    clsModuleData.ClassifierTypeNames.Add(string.Empty);
                }
            }

            if (_subtreeClassifiers.Count > 0)
            {
                // Only the first subtree classifier's type is stored. Loading recreates every
                // subtree classifier from that one name, so they are all expected to share a type.
                clsModuleData.SubtreeClassifierTypename = _subtreeClassifiers.First().Value.ClassifierType;
                clsModuleData.SubtreeClassifierIDs = new List<int>(_subtreeClassifiers.Count); 
                foreach (KeyValuePair<int, IClassifier> p in _subtreeClassifiers)
                {
                    clsModuleData.SubtreeClassifierIDs.Add(p.Key);
                }
            }

            if (_separationClassifiers.Count > 0)
            {
                // As with subtree classifiers, a single type name stands for every separation
                // classifier.
                clsModuleData.SeparationClassifierTypename = _separationClassifiers.First().Value.ClassifierType;
                clsModuleData.SeparationClassifierIDs = new List<int>(_separationClassifiers.Count);
                foreach (KeyValuePair<int, IClassifier> p in _separationClassifiers)
                {
                    clsModuleData.SeparationClassifierIDs.Add(p.Key);
                }
            }

            return clsModuleData;
        }

        /// <summary>
        /// Applies the given XML configuration to the module, but does not create any classifiers.
        /// </summary>
        /// <param name="clsModuleData">The configuration to use for this classifier module.</param>
        private void ApplyXmlData(_ParallelClsModuleData clsModuleData)
        {
            AbsoluteThreshold = clsModuleData.AbsThreshold;
            RelativeThreshold = clsModuleData.RelThreshold;
            Name = clsModuleData.Name;
            Description = clsModuleData.Description;
            _moduleMappingItems = clsModuleData.MappingList;
            // An explicit IDMapping value from the XML always wins, even if it does not fit the
            // mapping list. Without one, the mode follows from whether mapping items are present.
            if (clsModuleData.IDMapping != null)
            {
                _IDMapping = clsModuleData.IDMapping.Value;
            }
            else
            {
                // Set default value if mapping items exist 
                if (_moduleMappingItems != null && _moduleMappingItems.Count > 0)
                {
                    _IDMapping = IDMappingType.ExternalDocumentTypeIDs;
                }
                else
                {
                    _IDMapping = IDMappingType.OriginalDocumentTypeIDs;
                }
            }
        }
        #endregion "Interface"

        #region "Interface" that is visible to all assemblies
        /// <summary>
        /// Gets the internal name of this classification module.
        /// </summary>
        public string Name
        {
            get
            {
                return _moduleName;
            }

            set
            {
                _moduleName = value;
            }
        }

        /// <summary>
        /// Gets the internal name of this classification module type.
        /// </summary>
        public string ModuleTypeName
        {
            get
            {
                return _moduleTypeName;
            }
        }

        /// <summary>
        /// Gets the description of this classification module.
        /// </summary>
        public string Description
        {
            get
            {
                return _moduleDescription;
            }

            set
            {
                _moduleDescription = value;
            }
        }

        /// <summary>
        /// Gets the type of all classifiers in this module.
        /// </summary>
        /// <remarks>
        /// Unless there are no classifiers in this module, the <see cref="GeneralClassifierType"/> will always be defined.
        /// However, it does not necessarily have to apply to all of the classifiers in this module.
        /// </remarks>
        public GeneralClassifierType ClassifierType
        {
            get
            {
                // The type is taken from the first classifier only.
                return _classifierList.Count > 0 ? _classifierList[0].GeneralClassifierType : GeneralClassifierType.Unknown;
            }
        }

        /// <summary>
        /// Gets the collection of classifiers contained in this module (can be empty).
        /// </summary>
        public ReadOnlyObservableCollection<IClassifier> Classifiers
        {
            get { return _readOnlyClassifierList; }
        }

        /// <summary>
        /// Gets or sets the absolute threshold of the result.
        /// </summary>
        /// <remarks>
        /// If all classifiers of this module do not reach at least this threshold, then the "unclassified" document type is assumed.
        /// </remarks>
        public double AbsoluteThreshold
        {
            get
            {
                return _absoluteThreshold;
            }

            set
            {
                _absoluteThreshold = value;
            }
        }

        /// <summary>
        /// Gets or sets the relative threshold of the result.
        /// </summary>
        /// <remarks>
        /// If the second-best classification result is within this threshold compared to the best result,
        /// then the page is assumed to still be unclassified.
        /// </remarks>
        public double RelativeThreshold
        {
            get
            {
                return _relativeThreshold;
            }

            set
            {
                _relativeThreshold = value;
            }
        }

        /// <summary>
        /// Gets or sets the default mapping mode for ID mapping list. This will be automatically set to 
        /// <see cref="IDMappingType.ExternalDocumentTypeIDs"/> if mapping list is loaded from a file.
        /// </summary>
        public IDMappingType IDMapping
        {
            get
            {
                return _IDMapping;
            }

            set
            {
                _IDMapping = value;
            }
        }

        /// <summary>
        /// Gets an IDMapping list that can optionally be set for this particular classifier module.
        /// </summary>
        /// <remarks>When added to a project, the project will use its mapping list if the list here is empty.</remarks>
        public IList<IdMappingItem> IdMappingList
        {
            get
            {
                return _moduleMappingItems;
            }
        }

        /// <summary>
        /// Adds a classifier to the module.
        /// </summary>
        /// <remarks>Adding one or more classifiers is required before classification can happen.</remarks>
        /// <param name="newClassifier">The new classifier to add.</param>
        public void AddClassifier(IClassifier newClassifier)
        {
            if (newClassifier == null)
            {
                throw new ArgumentException("A classifier must not be null.");
            }

            _classifierList.Add(newClassifier);
            // The callback sees the classifier already in the list.
            _projectCallback.AfterClassifierAdded(this, newClassifier);
        }

        /// <summary>
        /// Removes the classifier at the specified index from the module.
        /// </summary>
        /// <param name="index">The index of the classifier to be removed.</param>
        /// <exception cref="ArgumentException">Thrown when the index is invalid.</exception>
        public void RemoveClassifierAt(int index)
        {
            if ((index < 0) || (index >= _classifierList.Count))
            {
                throw new ArgumentException(String.Format("Invalid index {0} specified.", index));
            }

            // The callback runs while the classifier is still in the list and before Unload.
            _projectCallback.BeforeClassifierRemoved(this, _classifierList[index]);

            if (_classifierList[index].SupportsUnload())
            {
                _classifierList[index].Unload();
            }

            _classifierList.RemoveAt(index);
        }

        /// <summary>
        /// Removes the first occurrence of the specified classifier (from the module).
        /// </summary>
        /// <remarks>
        /// This method does not in any way dipose the specified object.</remarks>
        /// <remarks>
        /// This method calls the <see cref="IClassifier.Unload"/> method of the removed instance if it exists. 
        /// This is done in order to release unmanaged resources allocated by the classifier.</remarks>
        /// <param name="classifier">The classifier to be removed.</param>
        /// <exception cref="ArgumentNullException">Thrown when the specified classifier is null (<c>Nothing</c> in VB).</exception>
        /// <exception cref="ArgumentException">Thrown when the specified classifier is not contained in this module.</exception>
        public void RemoveClassifier(IClassifier classifier)
        {
            if (classifier == null)
            {
                throw new ArgumentNullException("classifier");
            }

            if (!_classifierList.Contains(classifier))
            {
                throw new ArgumentException(Resources.Global_ClassifierNotContainedInClassificationModule);
            }

            _projectCallback.BeforeClassifierRemoved(this, classifier);

            if (classifier.SupportsUnload())
            {
                classifier.Unload();
            }

            // Remove drops only the first occurrence. An instance added twice stays in the list
            // once.
            _classifierList.Remove(classifier);
        }

        /// <summary>
        /// Removes all classifiers from this module.
        /// </summary>
        /// <remarks>
        /// This method also removes all separation classifiers that may exist in the module.
        /// This method calls the <see cref="IClassifier.Unload"/> method of all classifiers on this module,
        /// before removing them from the module's internal collections.
        /// </remarks>
        public void Clear()
        {
            for (int i = 0; i < _classifierList.Count; i++)
            {
                if (_classifierList[i].SupportsUnload())
                {
                    _classifierList[i].Unload();
                }

                _classifierList[i].Clear();

                // Setting each slot to null raises a Replace notification on the observable list
                // for every classifier, before the single Reset from Clear below.
                _classifierList[i] = null;
            }

            _classifierList.Clear();

            ResetSeparationClassifiers();
        }

        /// <summary>
        /// Removes all separation classifiers from this classifier module.
        /// </summary>
        /// <remarks>
        /// This method calls the <see cref="IClassifier.Unload"/> methods of all currently contained classifiers (if they exist), and
        /// removes all separation classifiers from the module's internal collections.
        /// </remarks>
        public void ResetSeparationClassifiers()
        {
            foreach (KeyValuePair<int, IClassifier> pair in _separationClassifiers)
            {
                if (pair.Value.SupportsUnload())
                {
                    pair.Value.Unload();
                }

                // Here the callback runs after Unload, which is the reverse of the order in
                // RemoveClassifierAt.
                _projectCallback.BeforeClassifierRemoved(this, pair.Value);
            }

            // A new dictionary is assigned instead of clearing the old one. A reference obtained
            // earlier from SeparationClassifiers therefore keeps the removed entries.
            _separationClassifiers = new Dictionary<int, IClassifier>();
        }

        /// <summary>
        /// Add a separation classifier to the module.
        /// </summary>
        /// <remarks>
        /// Before any document separation can take place, new specialized separation classifiers
        /// must be added which are capable of detecting the difference between all page types supported by the model.
        /// </remarks>
        /// <param name="docTypeID">The ID of the business document type (from the project, not the external domain mapping) for which the module provides a separation classifier.</param>
        /// <param name="separationClassifier">The classifier to use for separation.</param>
        public void AddSeparationClassifier(int docTypeID, IClassifier separationClassifier)
        {
            // Dictionary.Add throws on a duplicate docTypeID. The callback is then not called and
            // the existing classifier stays.
            _separationClassifiers.Add(docTypeID, separationClassifier);
            _projectCallback.AfterClassifierAdded(this, separationClassifier);
        }

        /// <summary>
        /// Gets the dictionary containing all separation classifiers.
        /// </summary>
        public Dictionary<int, IClassifier> SeparationClassifiers
        {
            get
            {
                return _separationClassifiers;
            }
        }

        /// <summary>
        /// Force unload of engines in every classifier in the module.
        /// </summary>
        /// <remarks>This method will call the <see cref="IClassifier.Unload"/> method of all classifiers within this module that support it.</remarks>
        public void UnloadEngines()
        {
            foreach (IClassifier subClassifier in _classifierList)
            {
                if (subClassifier.SupportsUnload())
                {
                    subClassifier.Unload();
                }
            }
        }

        /// <summary>
        /// Classifies one single page using all underlying classifiers.
        /// </summary>
        /// <remarks>
        /// This method internally performs the merge if there is more than 1 classifier in the module.
        /// It also runs the subtree classifiers and converts the results to internal IDs if a mapping list exists.
        /// <seealso cref="Clear"/></remarks>
        /// <param name="doc">The document to classify.</param>
        /// <param name="pageIndex">The index of the page to classify.</param>
        /// <param name="subtreeResults">A dictionary that this method will add results to, using the DocTypeID (from the document) as key.</param>
        /// <returns>The final (most probable) classification, can be null if no module classifier is specified.</returns>
        public ClassificationResult ClassifyPage(Document doc, int pageIndex, Dictionary<int, ClassificationResult> subtreeResults)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            if (subtreeResults == null)
            {
                throw new ArgumentNullException("subtreeResults");
            }

            List<ClassificationResult> partialResults = new List<ClassificationResult>();
            ClassificationResult mergedResult = null;
            for (int i = 0; i < _classifierList.Count; i++)
            {
                ClassificationResult partialResult = _classifierList[i].ClassifyPage(doc, pageIndex);
                if (partialResult != null) // e.g. a layout classifier on a page without image
                    partialResults.Add(partialResult);
            }

            // When every classifier returns null, mergedResult stays null, the mapping step is
            // skipped and null is returned. The subtree classifiers still run.
            if (partialResults.Count > 0)
            {
                mergedResult = MergeClassificationResult(partialResults);
            }

            foreach (KeyValuePair<int, IClassifier> pair in _subtreeClassifiers)
            {
                IClassifier subTree = pair.Value;
                int subclassifierDocTypeID = pair.Key;

                ClassificationResult plausibilityCheckResult = subTree.ClassifyPage(doc, pageIndex);

                if (plausibilityCheckResult != null)
                {
                    // Dictionary.Add throws ArgumentException when subtreeResults already holds
                    // this document type ID. The caller must pass a dictionary without these keys,
                    // for example a fresh one per page.
                    subtreeResults.Add(subclassifierDocTypeID, plausibilityCheckResult);
                }
            }

            // The ToDictionary call below throws when two mapping items share a FromID. Conversion
            // is skipped when no classifier produced a result. Entries added to subtreeResults
            // above are not converted.
            if (_moduleMappingItems != null && _moduleMappingItems.Count > 0 && mergedResult != null)
            {
                // The merged result is currently using the external mapping.
                // We'll convert it to internal IDs now.
                var internalMapping = _moduleMappingItems.ToDictionary(m => m.FromID, m => m.ToID);
                mergedResult = new ClassificationResult(mergedResult, internalMapping);

                foreach (IClassifier subtreeClassifier in _classifierList)
                {
                    // pageIndex must also be a valid index into doc.Pages here. The highlighting
                    // of every main classifier is converted with the same mapping, so its IDs
                    // match the converted merged result.
                    IFeatureHighlighting fh = doc.Pages[pageIndex].GetFeatureHighlighting(subtreeClassifier.FeatureHighlightingKey);

                    if (fh != null)
                    {
                        fh.ConvertDocTypeIds(internalMapping);
                    }
                }
            }

            return mergedResult;
        }

        /// <summary>
        /// Classifies one single page using all underlying classifiers and separation.
        /// </summary>
        /// <remarks>
        /// This method internally performs the merge if there is more than 1 classifier in the module.
        /// It also performs the separation. It does NOT execute external checks for thresholds, keywords and 
        /// document types. It also does NOT perform mappings.
        /// </remarks>
        /// <param name="doc">The document to classify.</param>
        /// <param name="pageIndex">The index of the page to classify.</param>
        /// <returns>The final (most probable) classification, can be null if no module classifier is specified.</returns>
        public ClassificationResult ClassifyPageForSeparation(Document doc, int pageIndex)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }
            
            List<ClassificationResult> partialResults = new List<ClassificationResult>();
            ClassificationResult mergedResult = null;
            for (int i = 0; i < _classifierList.Count; i++)
            {
                ClassificationResult partialResult = _classifierList[i].ClassifyPage(doc, pageIndex);
                if (partialResult != null) // e.g. a layout classifier on a page without image
                    partialResults.Add(partialResult);
            }

            ClassificationResult finalResult = null;
            if (partialResults.Count > 0)
            {
                mergedResult = MergeClassificationResult(partialResults);
            }

            Dictionary<int, ClassificationResult> separationResults = new Dictionary<int, ClassificationResult>();

            foreach (KeyValuePair<int, IClassifier> pair in _separationClassifiers)
            {
                IClassifier separationClassifier = pair.Value;
                int subclassifierDocTypeID = pair.Key;

                ClassificationResult separationResult = separationClassifier.ClassifyPage(doc, pageIndex);

                if (separationResult != null)
                {
                    // A null separator output is left out, so the merge treats that document type
                    // as a single page.
                    separationResults.Add(subclassifierDocTypeID, separationResult);
                }
            }

            // In PageTypeIDs mode the merged result is returned unchanged. Otherwise the
            // document-type confidences are split into page types. Unlike ClassifyPage, no ID
            // mapping is applied here.
            if (mergedResult != null)
            {
                // Classifiers trained on page type IDs (layout, see Project) return page type results already.
                finalResult = _IDMapping == IDMappingType.PageTypeIDs ? mergedResult : MergeSeparationResults(mergedResult, separationResults);
            }

            return finalResult;
        }

        /// <summary>
        /// Merges the result of the single page classification with the result of the separation to derive the page type of the page.
        /// </summary>
        /// <param name="mainResult">Result of the single page classification</param>
        /// <param name="separationResults">Results of the separation (indexed by the doctype)</param>
        /// <returns>The page type classification result (combined with the separation classifier).</returns>
        private static ClassificationResult MergeSeparationResults(ClassificationResult mainResult, Dictionary<int, ClassificationResult> separationResults)
        {
            // note that we ignore the "ClsError" and "ClsLowConfidenceResult" flags, assuming that
            // they are cleared at this point in program flow by additional checks (keywords and doc types)
            var indexedResults = mainResult.GetIndexedResults();
            // The result gets four page-type slots for every document type, leaving out index 0 of
            // the main result, which stays reserved. With a main result of four indexed items
            // (index 0 plus three document types) the capacity is 3 * 4 = 12.
            ClassificationResult finalResult = new ClassificationResult((indexedResults.Count - 1) * 4);

            // Currently, we are using the same page type IDs for each document type. If we support different page types
            // per document type in the future, we'll have to change this code to map the page types differently.
            for (int i = 0; i < indexedResults.Count; i++)
            {
                ClassificationResultItem clsResultItem = indexedResults[i];
                ClassificationResult separatorResult = null;

                // Separation results are looked up by the position i in the main result, so the
                // keys given to AddSeparationClassifier must be the same indexes the main
                // classifiers report. A document type with zero confidence, or with no separator
                // result, goes to its single-page type with its confidence and status unchanged.
                if (clsResultItem.Confidence > 0 && separationResults.TryGetValue(i, out separatorResult))
                {
                    var separatorResults = separatorResult.GetIndexedResults();
                    // With a separator result of one item or fewer, or one whose maximum is not
                    // above 0, nothing is written for this document type, and its page-type slots
                    // keep what the new ClassificationResult starts with.
                    if (separatorResults.Count > 1)
                    {
                        // The maximum runs over all indexed separator items, index 0 included, so
                        // a larger value at index 0 lowers every page-type confidence below the
                        // document confidence.
                        var maxConfidence = separatorResults.Max(clsItem => clsItem.Confidence);

                        if (maxConfidence > 0)
                        {
                            // Each page-type confidence is the document confidence scaled by how
                            // that page type compares with the strongest separator output, so the
                            // best page type keeps the full document confidence. Example: document
                            // confidence 0.8 and separator items 1 to 4 of 0.6, 0.3, 0.1 and 0.2
                            // (maximum 0.6) give first 0.8, middle 0.4, end about 0.13 and single
                            // about 0.27.
                            double firstPageConfidence = clsResultItem.Confidence * separatorResults[1].Confidence / maxConfidence; // Index 0 was "reserved for future use", the actual result starts at index 1!
                            int firstID = Project.InternalMapDocTypeIDToPageTypeID(i, PageType.StartPageType);
                            finalResult.SetIndexedResult(firstID, firstPageConfidence, clsResultItem.ClassificationStatus);

                            // The checks are nested, so a shorter separator result fills only the
                            // leading page types. For example, three items (index 0 plus two) set
                            // first and middle, but not end or single.
                            if (separatorResults.Count > 2)
                            {
                                double middlePageConfidence = clsResultItem.Confidence * separatorResults[2].Confidence / maxConfidence;
                                int middleID = Project.InternalMapDocTypeIDToPageTypeID(i, PageType.MiddlePageType);
                                finalResult.SetIndexedResult(middleID, middlePageConfidence, clsResultItem.ClassificationStatus);

                                if (separatorResults.Count > 3)
                                {
                                    double endPageConfidence = clsResultItem.Confidence * separatorResults[3].Confidence / maxConfidence;
                                    int endID = Project.InternalMapDocTypeIDToPageTypeID(i, PageType.EndPageType);
                                    finalResult.SetIndexedResult(endID, endPageConfidence, clsResultItem.ClassificationStatus);

                                    if (separatorResults.Count > 4)
                                    {
                                        double singlePageConfidence = clsResultItem.Confidence * separatorResults[4].Confidence / maxConfidence;
                                        int singleID = Project.InternalMapDocTypeIDToPageTypeID(i, PageType.SinglePageType);
                                        finalResult.SetIndexedResult(singleID, singlePageConfidence, clsResultItem.ClassificationStatus);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    int singlePageID = Project.InternalMapDocTypeIDToPageTypeID(i, PageType.SinglePageType);
                    finalResult.SetIndexedResult(singlePageID, clsResultItem.Confidence, clsResultItem.ClassificationStatus);
                }
            }

            return finalResult;
        }

        /// <summary>
        /// Merges the results of all classifiers of this module into one result, keeping the highest confidence per index.
        /// </summary>
        /// <param name="results">The list of results to merge.</param>
        /// <returns>The merged classification result.</returns>
        private static ClassificationResult MergeClassificationResult(List<ClassificationResult> results)
        {
            int maxResults = 0;
            List<List<ClassificationResultItem>> allResultsIndexed = new List<List<ClassificationResultItem>>();

            // SortMode is set on the caller's result objects, so they keep the changed mode after
            // the merge.
            for (int i = 0; i < results.Count; i++)
            {
                // Order classification result according to the confidence
                results[i].SortMode = ClsResultSortMode.SortByConfidence;

                List<ClassificationResultItem> resultsIndexed = results[i].GetIndexedResults();

                // The count of the result lists should be all the same
                // because they were created from the same model.
                // Don't count index 0 ("reserved for future use").
                maxResults = Math.Max(maxResults, resultsIndexed.Count - 1);

                allResultsIndexed.Add(resultsIndexed);
            }

            // The loop below writes indexes 0 through maxResults inclusive, so index 0 is merged
            // like the others.
            ClassificationResult mergedResult = new ClassificationResult(maxResults);

            // Merge index by index: index 0 is "reserved for future use" and will get a 0% confidence!
            for (int idx = 0; idx <= maxResults; idx++)
            {
                double maxProbability = 0.0;
                bool merge = false;
                ClassificationStatus mergedClassificationStat = 0;
                ClassificationStatus winningClassificationStat = 0;

                for (int pos = 0; pos < allResultsIndexed.Count; pos++)
                {
                    // If at this position of the area list the result still exists.
                    if (idx < allResultsIndexed[pos].Count)
                    {
                        ClassificationResultItem clsResultItem = allResultsIndexed[pos][idx];
                        double confidence = clsResultItem.Confidence;
                        // The comparison is strict. On equal confidence the custom flags of the
                        // earlier classifier in the list are kept. A confidence of 0 never wins,
                        // so the custom flags stay empty when every classifier reports 0.
                        if (confidence > maxProbability)
                        {
                            // Save the extended flags from the classifier that has the highest probability
                            winningClassificationStat = (clsResultItem.ClassificationStatus & _CustomStatus);
                        }

                        maxProbability = Math.Max(maxProbability, confidence);

                        // Accumulate other classification status flags
                        ClassificationStatus classificationStat = clsResultItem.ClassificationStatus;
                        var clsErr = (classificationStat & ClassificationStatus.ClsError) == ClassificationStatus.ClsError;
                        if (clsErr)
                        {
                            // If there is any error in the underlying classifier, the whole merged result for this
                            // page type is invalid.
                            merge = true;
                        }
                        else
                        {
                            mergedClassificationStat = mergedClassificationStat | classificationStat;
                        }
                    }
                }

                if (merge)
                {
                    mergedResult.SetIndexedResult(idx, 0.0, ClassificationStatus.ClsCustom1 | ClassificationStatus.ClsError);
                }
                else
                {
                    // Clear custom flags and replace with custom flags from most probable result
                    mergedClassificationStat = (mergedClassificationStat & ~_CustomStatus) | winningClassificationStat;
                    // The stored status combines flags from different classifiers. Bits outside
                    // _CustomStatus are the OR over every error-free item. Bits inside it come
                    // only from the highest-confidence item.
                    mergedResult.SetIndexedResult(idx, maxProbability, mergedClassificationStat);
                }
            }

            return mergedResult;
        }

        /// <summary>
        /// Determines whether at least one of the underlying classifiers requires a text representation.
        /// </summary>
        /// <returns><c>true</c> if any classifier requires text, <c>false</c> if none does.</returns>
        public bool RequiresTextRepresentation()
        {
            bool requiresText = false;
            foreach (IClassifier subClassifier in _classifierList)
            {
                // The || operator short-circuits, so once one classifier needs text the remaining
                // ones are not asked.
                requiresText = requiresText || subClassifier.RequiresTextRepresentation();
            }

            return requiresText;
        }

        /// <summary>
        /// Determines whether at least one of the underlying classifiers requires an image representation.
        /// </summary>
        /// <returns><c>true</c> if any classifier requires an image, <c>false</c> if none does.</returns>
        public bool RequiresImageRepresentation()
        {
            bool requiresImage = false;
            foreach (IClassifier subClassifier in _classifierList)
            {
                // The || operator short-circuits, so once one classifier needs an image the
                // remaining ones are not asked.
                requiresImage = requiresImage || subClassifier.RequiresImageRepresentation();
            }

            return requiresImage;
        }

        /// <summary>
        /// Returns true because this module type can use hierarchical training.
        /// </summary>
        public bool SupportsHierarchicalTraining
        {
            get
            {
                return true; 
            }
        }

        /// <summary>
        /// Removes all subtree classifiers from this classifier module.
        /// </summary>
        /// <remarks>
        /// This method calls the <see cref="IClassifier.Unload"/> methods of all currently
        /// contained classifiers (if they exist), and removes all subtree classifiers from the module's internal collections.
        /// </remarks>
        public void ResetSubtreeClassifiers()
        {
            foreach (KeyValuePair<int, IClassifier> pair in _subtreeClassifiers)
            {
                if (pair.Value.SupportsUnload())
                {
                    pair.Value.Unload();
                }

                _projectCallback.BeforeClassifierRemoved(this, pair.Value);
            }

            // As with separation classifiers, earlier references from SubtreeClassifiers keep the
            // old entries.
            _subtreeClassifiers = new Dictionary<int, IClassifier>();
        }

        /// <summary>
        /// Add a subtree classifier to the module.
        /// </summary>
        /// <remarks>
        /// Before any document plausibility check can take place, new specialized plausibility classifiers
        /// must be added which are capable of detecting whether a page is connected with a specific document type or not.
        /// </remarks>
        /// <param name="docTypeID">The ID of the business document type (from the project, not the external domain mapping) for which the module provides a subtree classifier.</param>
        /// <param name="subtreeClassifier">The classifier to use for plausibility checks.</param>
        public void AddSubtreeClassifier(int docTypeID, IClassifier subtreeClassifier)
        {
            // Dictionary.Add throws on a duplicate docTypeID. The callback is then not called and
            // the existing classifier stays.
            _subtreeClassifiers.Add(docTypeID, subtreeClassifier);
            _projectCallback.AfterClassifierAdded(this, subtreeClassifier);
        }

        /// <summary>
        /// Gets the dictionary containing all subtree classifiers.
        /// </summary>
        public Dictionary<int, IClassifier> SubtreeClassifiers
        {
            get
            {
                return _subtreeClassifiers;
            }
        }

        /// <summary>
        /// Sets the ID mapping list of this module.
        /// </summary>
        /// <param name="mappingList">The mapping list to use, or <c>null</c> to remove the mapping list.</param>
        public void SetIDMappingList(IList<IdMappingItem> mappingList)
        {
            if (mappingList != null)
            {
                // The list is copied, so later changes by the caller do not reach the module.
                // IdMappingList returns this copy, or null.
                _moduleMappingItems = new Collection<IdMappingItem>(mappingList.ToList());
            }
            else
            {
                _moduleMappingItems = null;
            }
        }
        #endregion "Interface" that is visible to all assemblies

        #region "Interface" that is visible to the infrastructure
        /// <summary>
        /// Sets up a serializer to serialize/deserialize module data to/from XML.
        /// </summary>
        /// <remarks>
        /// It will do this only the first time it is needed, afterwards the serializer will be retrieved from a static storage location.
        /// </remarks>
        /// <returns>The serializer to use.</returns>
        private static XmlSerializer GetParallelClsModuleDataSerializer()
        {
            if (_parallelClsModuleDataSerializer == null)
            {
                // Register the module data class as the root element.
                _parallelClsModuleDataSerializer = XmlSerializer.FromTypes(new Type[1] { typeof(_ParallelClsModuleData) })[0];
            }

            return _parallelClsModuleDataSerializer;
        }

        /// <summary>
        /// Saves the properties of this module to an XML string (usually written to a file).
        /// </summary>
        /// <returns>A string properly formatted with XML and ready to serialize into a file.</returns>
        public string SavePropertiesAsXml()
        {
            _ParallelClsModuleData clsModuleData = GetXmlData();
            XmlSerializer serializer = GetParallelClsModuleDataSerializer();
            string resultXmlData;
            using (StringWriter sw = new StringWriter())
            {
                serializer.Serialize(sw, clsModuleData);
                // StringWriter reports UTF-16, so the XML declaration in the returned string names
                // utf-16 whatever encoding the file is later written in.
                resultXmlData = sw.ToString();
            }

            return resultXmlData;
        }

        /// <summary>
        /// Saves all classifier data that this module manages to the given package.
        /// </summary>
        /// <param name="package">The XML package to save the data to.</param>
        /// <param name="packageBasePath">The base XML path to use when saving to the package.</param>
        public void SaveClassifierData(Package package, string packageBasePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            for (int i = 0; i < _classifierList.Count; i++)
            {
                // Main classifier files are named by list position, so loading must recreate the
                // classifiers in the same order. Subtree and separation files are named by
                // document type ID, so dictionary order does not matter for them.
                string propertiesFilePath = packageBasePath + string.Format(_xmlClassifierPropertiesFile, i);
                string dataFilePath = packageBasePath + string.Format(_xmlClassifierDataFile, i);
                IClassifier classifier = _classifierList[i];

                SaveSingleClassifier(package, propertiesFilePath, dataFilePath, classifier);
            }

            foreach (KeyValuePair<int, IClassifier> pair in _subtreeClassifiers)
            {
                IClassifier subTreeFilter = pair.Value;
                int subclassifierDocTypeID = pair.Key;

                string propertiesFilePath = packageBasePath + string.Format(_xmlSubtreeClassifierPropertiesFile, subclassifierDocTypeID);
                string dataFilePath = packageBasePath + string.Format(_xmlSubTreeClassifierDataFile, subclassifierDocTypeID);

                SaveSingleClassifier(package, propertiesFilePath, dataFilePath, subTreeFilter);
            }

            foreach (KeyValuePair<int, IClassifier> pair in _separationClassifiers)
            {
                IClassifier subTreeFilter = pair.Value;
                int subclassifierDocTypeID = pair.Key;

                string propertiesFilePath = packageBasePath + string.Format(_xmlSeparationClassifierPropertiesFile, subclassifierDocTypeID);
                string dataFilePath = packageBasePath + string.Format(_xmlSeparationClassifierDataFile, subclassifierDocTypeID);

                SaveSingleClassifier(package, propertiesFilePath, dataFilePath, subTreeFilter);
            }
        }

        /// <summary>
        /// Saves a signl classifier to the provided package and file paths.
        /// </summary>
        /// <param name="package">The package to save the classifier to.</param>
        /// <param name="xmlDataPath">The path where XML properties go.</param>
        /// <param name="binaryDataPath">The path where the binary classifier data model goes.</param>
        /// <param name="classifier">The actual classifier to save.</param>
        private static void SaveSingleClassifier(Package package, string xmlDataPath, string binaryDataPath, IClassifier classifier)
        {
            Uri relativeXmlUri = new Uri(xmlDataPath, UriKind.Relative);
            Uri relativeBinaryUri = new Uri(binaryDataPath, UriKind.Relative);

            // Package.CreatePart throws when a part with this name already exists, so the package
            // must not yet hold parts with these names under packageBasePath. Package part names
            // must begin with "/", which the base path has to supply.
            PackagePart packagePart = package.CreatePart(relativeXmlUri, "text/xml", CompressionOption.Normal);
            PackagePart packagePartBinary = package.CreatePart(relativeBinaryUri, "application/zip", CompressionOption.Normal);
            // Both streams stay open while the classifier writes. The data stream is disposed
            // first.
            using (Stream configStream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (Stream dataStream = packagePartBinary.GetStream(FileMode.Create, FileAccess.Write))
                {
                    classifier.Save(configStream, dataStream);
                }
            }
        }

        /// <summary>
        /// Sets up this classification module from an XML string.
        /// </summary>
        /// <param name="xmlData">The XML properties to apply to this module.</param>
        public void InitializePropertiesFromXml(string xmlData)
        {
            StringReader textReader = null;
            try
            {
                _ParallelClsModuleData clsModuleData;
                XmlSerializer serializer = GetParallelClsModuleDataSerializer();
                textReader = new StringReader(xmlData);

                // Create the XmlTextReader object with the StringReader object as input.
                using (XmlTextReader xmlReader = new XmlTextReader(textReader))
                {
                    // With no resolver, DTD and external entity references in the XML are not
                    // fetched.
                    xmlReader.XmlResolver = null;
                    // The XmlTextReader now owns the StringReader and closes it when disposed.
                    // Clearing the local keeps the finally block from disposing it a second time,
                    // so that block only acts when a failure happens before this point.
                    textReader = null;
                    clsModuleData = (_ParallelClsModuleData)serializer.Deserialize(xmlReader);
                }

                ApplyXmlData(clsModuleData);

                // Classifiers are appended to any already present. Index i therefore matches
                // clsProperties{i} in LoadClassifierData only when the module started empty. Each
                // AddClassifier also notifies the project callback.
                for (int i = 0; i < clsModuleData.ClassifierTypeNames.Count; i++)
                {
                    AddClassifier(ClassifierFactory.CreateClassifier(clsModuleData.ClassifierTypeNames[i]));
                }

                // Both the ID list and the type name are needed. If either is missing, the module
                // is left without subtree classifiers.
                if (clsModuleData.SubtreeClassifierIDs != null && !String.IsNullOrEmpty(clsModuleData.SubtreeClassifierTypename))
                {
                    foreach (int docTypeID in clsModuleData.SubtreeClassifierIDs)
                    {
                        IClassifier subtreeClassifier = ClassifierFactory.CreateClassifier(clsModuleData.SubtreeClassifierTypename);
                        AddSubtreeClassifier(docTypeID, subtreeClassifier);
                    }
                }

                if (clsModuleData.SeparationClassifierIDs != null && !String.IsNullOrEmpty(clsModuleData.SeparationClassifierTypename))
                {
                    foreach (int docTypeID in clsModuleData.SeparationClassifierIDs)
                    {
                        IClassifier separationClassifier = ClassifierFactory.CreateClassifier(clsModuleData.SeparationClassifierTypename);
                        AddSeparationClassifier(docTypeID, separationClassifier);
                    }
                }
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads the data of all classifiers of this module from a package file.
        /// </summary>
        /// <param name="package">The XML package to load the data from.</param>
        /// <param name="packageBasePath">The base XML path to use when loading from the package.</param>
        public void LoadClassifierData(Package package, string packageBasePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            for (int i = 0; i < _classifierList.Count; i++)
            {
                string propertiesFilePath = packageBasePath + string.Format(_xmlClassifierPropertiesFile, i);
                string dataFilePath = packageBasePath + string.Format(_xmlClassifierDataFile, i);
                IClassifier classifier = _classifierList[i];

                LoadSingleClassifier(package, propertiesFilePath, dataFilePath, classifier);
            }

            foreach (KeyValuePair<int, IClassifier> pair in _subtreeClassifiers)
            {
                IClassifier subTreeFilter = pair.Value;
                int subclassifierDocTypeID = pair.Key;

                string propertiesFilePath = packageBasePath + string.Format(_xmlSubtreeClassifierPropertiesFile, subclassifierDocTypeID);
                string dataFilePath = packageBasePath + string.Format(_xmlSubTreeClassifierDataFile, subclassifierDocTypeID);

                LoadSingleClassifier(package, propertiesFilePath, dataFilePath, subTreeFilter);
            }

            foreach (KeyValuePair<int, IClassifier> pair in _separationClassifiers)
            {
                IClassifier subTreeFilter = pair.Value;
                int subclassifierDocTypeID = pair.Key;

                string propertiesFilePath = packageBasePath + string.Format(_xmlSeparationClassifierPropertiesFile, subclassifierDocTypeID);
                string dataFilePath = packageBasePath + string.Format(_xmlSeparationClassifierDataFile, subclassifierDocTypeID);

                LoadSingleClassifier(package, propertiesFilePath, dataFilePath, subTreeFilter);
            }
        }

        /// <summary>
        /// Loads a single classifier from the provided package.
        /// </summary>
        /// <param name="package">The package to load from.</param>
        /// <param name="xmlDataPath">The path of the classifier's XML properties.</param>
        /// <param name="binaryDataPath">The path of the classifier's binary data model.</param>
        /// <param name="classifier">The classifier to load into.</param>
        private static void LoadSingleClassifier(Package package, string xmlDataPath, string binaryDataPath, IClassifier classifier)
        {
            Uri relativeXmlUri = new Uri(xmlDataPath, UriKind.Relative);
            Uri relativeBinaryUri = new Uri(binaryDataPath, UriKind.Relative);
            // Package.GetPart throws when the part is missing, so every classifier recreated from
            // the XML needs both of its parts in the package.
            PackagePart packagePart = package.GetPart(relativeXmlUri);
            PackagePart packagePartBinary = package.GetPart(relativeBinaryUri);
            using (Stream configStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                using (Stream dataStream = packagePartBinary.GetStream(FileMode.Open, FileAccess.Read))
                {
                    classifier.Load(configStream, dataStream);
                }
            }
        }

        /// <summary>
        /// Registers the parallel classification module in the project.
        /// </summary>
        /// <remarks>
        /// This operation is mandatory for this classification module to be usable.
        /// </remarks>
        static internal void Register()
        {
            // The factory key is the same constant that ModuleTypeName returns.
            Project.RegisterClassificationModuleFactory(
                _moduleTypeName, new CreateClassificationModuleHandler(ClassificationModuleFactory));
        }

        /// <summary>
        /// Create the module and return the interface.
        /// </summary>
        /// <param name="projectCallback">A reference to the project, being called to for specific reasons.</param>
        /// <returns>A "module" interface to a newly created "ParallelClassificationModule" module.</returns>
        static internal IClassificationModule ClassificationModuleFactory(IClassificationModuleCallback projectCallback)
        {
            return new ParallelClassificationModule(projectCallback);
        }
        #endregion
    }
}
