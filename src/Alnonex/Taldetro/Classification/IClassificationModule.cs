using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Packaging;

namespace Alnonex.Taldetro.Classification {
    
    /// <summary>
    /// The Interface <see cref="IClassificationModule"/> must be implemented by classification modules.
    /// </summary>
    public interface IClassificationModule {

        /// <summary>
        /// The name of this module.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Multiple classification modules with the same name can exist in one 
        /// project.
        /// </para>
        /// <para>
        /// However, this is strongly discouraged as it can and does create confusion.
        /// Each module should have a unique name, that matches the purpose of the module.
        /// </para>
        /// </remarks>
        string Name { get; set; }

        /// <summary>
        /// The type of this module expressed in a human readable form.
        /// </summary>
        /// <remarks>
        /// A classification module will always return its type (such as "Alnonex.Neural" 
        /// or "Alnonex.Scripted"), 
        /// while a Names can be optionally be overwritten by the tools users.
        /// </remarks>
        string ModuleTypeName { get; }

        /// <summary>
        /// Short description about module and/or its classifier training.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// The classifier type indicating if only the pages text can be classified or
        /// also the pages image data.
        /// </summary>
        GeneralClassifierType ClassifierType { get; }

        /// <summary>
        /// Returns trainers collection
        /// </summary>
        ReadOnlyObservableCollection<IClassifier> Classifiers { get; }

        double AbsoluteThreshold { get; set; }

        double RelativeThreshold { get; set; }

        IDMappingType IDMapping { get; set; }

        /// <summary>
        /// Classifiers is a read-only collection, so classifiers are added and removed only through
        /// these members and never through the collection itself.
        /// </summary>
        void AddClassifier(IClassifier newClassifier);

        void RemoveClassifierAt(int index);

        void RemoveClassifier(IClassifier classifier);

        void Clear();

        void UnloadEngines();

        bool RequiresTextRepresentation();

        bool RequiresImageRepresentation();

        bool SupportsHierarchicalTraining { get; }

        /// <summary>
        /// This overload receives results already gathered for subtrees, keyed by int like
        /// SubtreeClassifiers. The separation variant classifies the page without any such input.
        /// </summary>
        ClassificationResult ClassifyPage(Document doc, int pageIndex, Dictionary<int, ClassificationResult> subtreeResults);

        ClassificationResult ClassifyPageForSeparation(Document doc, int pageIndex);

        /// <summary>
        /// SavePropertiesAsXml pairs with InitializePropertiesFromXml, and SaveClassifierData pairs
        /// with LoadClassifierData. Each load is given the same package base path that the matching
        /// save used.
        /// </summary>
        string SavePropertiesAsXml();

        void SaveClassifierData(Package package, string packageBasePath);

        void InitializePropertiesFromXml(string xmlData);

        void LoadClassifierData(Package package, string packageBasePath);

        void ResetSubtreeClassifiers();

        /// <summary>
        /// Adds new classifier for hierarchical subtree classification. Replaces previous one, if any.
        /// It is caller responsibility to reject classifiers where trained root in not the same.
        /// </summary>
        void AddSubtreeClassifier(int docTypeID, IClassifier subtreeClassifier);
        /// <summary>
        /// Gets collection of subtree child classifiers for advanced classification
        /// </summary>
        Dictionary<int, IClassifier> SubtreeClassifiers { get;}

        void SetIDMappingList(IList<IdMappingItem> mappingList);

        IList<IdMappingItem> IdMappingList { get; }

        void ResetSeparationClassifiers();

        /// <summary>
        /// This takes a docTypeID as AddSubtreeClassifier does, and SeparationClassifiers uses the
        /// same int key type.
        /// </summary>
        void AddSeparationClassifier(int docTypeID, IClassifier separationClassifier);

        Dictionary<int, IClassifier> SeparationClassifiers { get; }
    }

}
