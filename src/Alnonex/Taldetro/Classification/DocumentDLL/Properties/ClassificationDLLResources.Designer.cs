namespace Alnonex.Taldetro.Classification.DocumentDLL.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.CompilerServices;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode, CompilerGenerated]
    public class Resources
    {
        private static ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("Alnonex.Taldetro.Classification.Properties.Resources", typeof(Alnonex.Taldetro.Classification.DocumentDLL.Properties.Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string ClassificationResult_SetIndexedResult_ValueTooHigh
        {
            get
            {
                return ResourceManager.GetString("ClassificationResult_SetIndexedResult_ValueTooHigh", resourceCulture);
            }
        }

        public static string ClassificationResultItem_ClassificationResultItem_InvalidDocTypeID
        {
            get
            {
                return ResourceManager.GetString("ClassificationResultItem_ClassificationResultItem_InvalidDocTypeID", resourceCulture);
            }
        }

        public static string Document_CopyTo_DirectoryDoesntExist
        {
            get
            {
                return ResourceManager.GetString("Document_CopyTo_DirectoryDoesntExist", resourceCulture);
            }
        }

        public static string Document_LoadFromPackageFormat_FailedLoadDocument
        {
            get
            {
                return ResourceManager.GetString("Document_LoadFromPackageFormat_FailedLoadDocument", resourceCulture);
            }
        }

        public static string DocumentHierarchyRoot_AddChild_IDAlreadyUsedInHierarchy
        {
            get
            {
                return ResourceManager.GetString("DocumentHierarchyRoot_AddChild_IDAlreadyUsedInHierarchy", resourceCulture);
            }
        }

        public static string DocumentHierarchyRoot_AddChild_ParentNameNotExistInHierarchy
        {
            get
            {
                return ResourceManager.GetString("DocumentHierarchyRoot_AddChild_ParentNameNotExistInHierarchy", resourceCulture);
            }
        }

        public static string FileSystemStreamProvider_LoadDocumentSet_InvalidPath
        {
            get
            {
                return ResourceManager.GetString("FileSystemStreamProvider_LoadDocumentSet_InvalidPath", resourceCulture);
            }
        }

        public static string Global_CSVRow_Filename
        {
            get
            {
                return ResourceManager.GetString("Global_CSVRow_Filename", resourceCulture);
            }
        }

        public static string Global_InvalidDocTypeID
        {
            get
            {
                return ResourceManager.GetString("Global_InvalidDocTypeID", resourceCulture);
            }
        }

        public static string Global_InvalidIteration
        {
            get
            {
                return ResourceManager.GetString("Global_InvalidIteration", resourceCulture);
            }
        }

        public static string TaggedTrainingDocument_AddTag_TagAlreadyPartOfDocument
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingDocument_AddTag_TagAlreadyPartOfDocument", resourceCulture);
            }
        }

        public static string TaggedTrainingDocument_RemoveTag_TagDoesntExistForDocument
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingDocument_RemoveTag_TagDoesntExistForDocument", resourceCulture);
            }
        }

        public static string TaggedTrainingDocument_ReplaceAllTags_AllNewTagsSameRevisionID
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingDocument_ReplaceAllTags_AllNewTagsSameRevisionID", resourceCulture);
            }
        }

        public static string TaggedTrainingDocument_ReplaceTag_ReplacePossibleInsideSameRevision
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingDocument_ReplaceTag_ReplacePossibleInsideSameRevision", resourceCulture);
            }
        }

        public static string TaggedTrainingSet_AddTrainingDocument_TrainingDocAlreadyExists
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingSet_AddTrainingDocument_TrainingDocAlreadyExists", resourceCulture);
            }
        }

        public static string TaggedTrainingSet_Load_UpgradeTrainingSet
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingSet_Load_UpgradeTrainingSet", resourceCulture);
            }
        }

        public static string TaggedTrainingSet_RemoveTrainingDocument_TrainingDocDoesntExist
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingSet_RemoveTrainingDocument_TrainingDocDoesntExist", resourceCulture);
            }
        }

        public static string TaggedTrainingSet_RevertToRevision_NonexistentRevisionID
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingSet_RevertToRevision_NonexistentRevisionID", resourceCulture);
            }
        }

        public static string TaggedTrainingSet_UpgradeTrainingSet_UnsupportedUpgrading
        {
            get
            {
                return ResourceManager.GetString("TaggedTrainingSet_UpgradeTrainingSet_UnsupportedUpgrading", resourceCulture);
            }
        }

        public static string TrainingSetHelper_DirectoryCopyFiles_SourceDirectoryDoesntExist
        {
            get
            {
                return ResourceManager.GetString("TrainingSetHelper_DirectoryCopyFiles_SourceDirectoryDoesntExist", resourceCulture);
            }
        }

        public static string TrainingSetHelper_ImportTrainingSet_InvalidRootDirectory
        {
            get
            {
                return ResourceManager.GetString("TrainingSetHelper_ImportTrainingSet_InvalidRootDirectory", resourceCulture);
            }
        }
    }
}
