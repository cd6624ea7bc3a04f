#region Using directives
using System;
using System.Collections.Generic;
#endregion

namespace Alnonex.Taldetro.Classification
{
    #region All document types serialization class
    /// <summary>
    /// Holds all business document types.
    /// </summary>
    /// <remarks>
    /// This document type deliberatly contains all document type data, not just the data that the model will
    /// make available externally.
    /// </remarks>
    [CLSCompliant(false)]
    public struct _AllDocumentTypesData
    {
        /// <summary>
        /// All document types in this project, including child document types.
        /// </summary>
        public List<_DocumentTypeData> AllDocumentTypes { get; set; }
    }
    #endregion 

    #region General classification project serialization class
    /// <summary>
    /// This structure serves as the in-memory version of the XML data stored in the project GPC files.
    /// </summary>
    [CLSCompliant(false)]
    public struct _GeneralProjectData
    {
        /// <summary>
        /// Major version of ITS_AP that was used to train and/or save the project.
        /// </summary>
        public int MajorVersion { get; set; }

        /// <summary>
        /// Minor version of ITS_AP that was used to train and/or save the project.
        /// </summary>
        public int MinorVersion { get; set; }

        /// <summary>
        /// Flag if the project requires training.
        /// </summary>
        public bool RequiresTraining { get; set; }

        /// <summary>
        /// The maximum number of pages that any module of this project will classify.
        /// </summary>
        public int MaxPagesToClassify { get; set; }

        /// <summary>
        /// The list of module types to serialize.
        /// </summary>
        /// <remarks>The list might contain duplicates, and the CLS data files of the project are named the same that they are at the time of serialization.</remarks>
        public List<string> ClsModuleTypes { get; set; }

        /// <summary>
        /// The first pages from the document that will be used for training (overrides the other training pages settings).
        /// </summary>
        public Int32? ContentTrainingStartPages { get; set; }

        /// <summary>
        /// The last pages from the document that will be used for training (overrides the other training pages settings).
        /// </summary>
        public Int32? ContentTrainingEndPages { get; set; }

        /// <summary>
        /// The first pages from the document that will be used for training (overrides the other training pages settings).
        /// </summary>
        public Int32? LayoutTrainingStartPages { get; set; }

        /// <summary>
        /// The last pages from the document that will be used for training (overrides the other training pages settings).
        /// </summary>
        public Int32? LayoutTrainingEndPages { get; set; }

        /// <summary>
        /// The first pages from the document that will be used for classification (overrides the other classification pages settings).
        /// </summary>
        public Int32? ContentStartPagesToClassify { get; set; }

        /// <summary>
        /// The last pages from the document that will be used for classification (overrides the other classification pages settings).
        /// </summary>
        public Int32? ContentEndPagesToClassify { get; set; }

        /// <summary>
        /// If true the text representation of the pages is merged together to a document for classification.
        /// If false all pages will be individually classified. number of pages used depends on the configured ContentStartPages and ContentEndPages
        /// </summary>
        public Boolean? ContentMergePagesText { get; set; }

        /// <summary>
        /// The first pages from the document that will be used for layout classification (overrides the other classification pages settings).
        /// </summary>
        public Int32? LayoutStartPagesToClassify { get; set; }

        /// <summary>
        /// The last pages from the document that will be used for layout classification (overrides the other classification pages settings).
        /// </summary>
        public Int32? LayoutEndPagesToClassify { get; set; }

        /// <summary>
        /// Document for failed classifications. 
        /// Stored in <see cref="_DocumentTypeData.DocTypeID"/> property of <see cref="_DocumentTypeData"/> instance.
        /// </summary>
        public int DefaultClassificationResult { get; set; }

        /// <summary>
        /// Flag if document separation should be enabled (only possible if every document type in the
        /// model has been created for continuous documents).
        /// </summary>
        public bool EnableDocumentSeparation { get; set; }

        /// <summary>
        /// A flag that separation has been performed or not.
        /// </summary>
        public bool IsTrainedWithDocumentSeparation { get; set; }

        /// <summary>
        /// Name of document separation module.
        /// </summary>
        public string DocumentSeparationTypeName { get; set; }
        /// <summary>
        /// The data of all registered properties.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<Integration._PropertyData> Properties { get; set; }

        /// <summary>
        /// Gets or sets the property schema used by predict for property retrieval in JSON format.
        /// </summary>
        public string PropertySchemaJSON { get; set; }

        /// <summary>
        /// Determines whether there is a custom code or not.
        /// </summary>
        /// <remarks>
        /// True indicates that there is a custom code, false indicates that there is no custom code.
        /// </remarks>
        public bool HasCustomCodeDll { get; set;  }

        /// <summary>
        /// Indicates whether this project is scriptable or not.
        /// </summary>
        public bool IsScriptingEnabled { get; set; }

        /// <summary>
        /// True, if the custom code dll should be loaded out of the project folder. False, if it should be loaded from globally installed custom code folder.
        /// </summary>
        public bool LoadCustomDllFromProjectFolder { get; set; }

        /// <summary>
        /// Version of custom code dll file.
        /// </summary>
        public string CustomDllFileVersion { get; set; }

        /// <summary>
        /// Name of custom code dll file.
        /// </summary>
        public string CustomDllFilename { get; set; }

        /// <summary>
        /// Last modification time of custom code dll file.
        /// </summary>
        public DateTime CustomDllModificatioTime { get; set; }

        /// <summary>
        /// Constructor argument string for custom code classifier plug-in.
        /// </summary>
        public string CustomExtensionInitParameter { get; set; }
    }
    #endregion 
}
