using System.Collections.Generic;
using Alnonex.Taldetro.ImageProcessing;

namespace Alnonex.Taldetro.Classification.Layout
{
    public partial class LayoutClassifier
    {
        /// <summary>
        /// Adds the first pages of the documents of one set to the trained dataset and takes those of the other out.
        /// </summary>
        public void IncrementalTraining(DocumentSet addTrainingSet, DocumentSet removeTrainingSet)
        {
            // A null set counts as empty. All additions run before any removal.
            foreach (Document doc in addTrainingSet != null ? addTrainingSet.GetAllDocuments() : new List<Document>())
            {
                IncrementalTraining(doc);
            }
            foreach (Document doc in removeTrainingSet != null ? removeTrainingSet.GetAllDocuments() : new List<Document>())
            {
                DecrementalTraining(doc);
            }
        }

        /// <summary>
        /// Takes the first page of the given document out of the cluster of its document type it matches; a cluster
        /// left without pages is removed.
        /// </summary>
        public void DecrementalTraining(Document removeDocument)
        {
            // The license is checked before the document is loaded.
            _licHelper.VerifyLicense();

            // A document loaded here is unloaded again at the end.
            bool unload = !removeDocument.IsLoaded;
            if (unload)
            {
                removeDocument.Load();
            }

            Page page = removeDocument.Pages[0];
            Taldetro.Image pageImage = page.HasBitonalPageImage() ? page.GetBitonalPageImage() : page.GetPageImage();
            List<ClusterTreeNode> clusterList;

            if (pageImage != null && _clusterDictionary.TryGetValue(removeDocument.AssignedDocumentTypeId, out clusterList))
            {
                // The thumbnail must be built the way the clusters were trained, or it will not
                // match them.
                ImageThumbnail largeImageThumbnail = _isTrainedResolutionIndependent == true
                    ? ImageScaling.CreateLargeThumbnailFromImage(pageImage, _normalPageWidth)
                    : ImageScaling.CreateLargeThumbnailFromImage(pageImage);

                if (this.LayoutMode != DocumentLayout.IDCard)
                {
                    largeImageThumbnail.Deskew();
                }

                // No orientation search: trained thumbnails are stored upright.
                ThumbnailSet thumbnailSet = CreateThumbnailSet(largeImageThumbnail, false);
                int shiftX, shiftY;
                ClusterTreeNode node = FindMatchingTrainingCluster(thumbnailSet, clusterList, _minDocTypeClusterThreshold, out shiftX, out shiftY);

                // The shifts are negated exactly as TrainSingleImage negates them when adding. A
                // false result is taken to mean the cluster has no pages left, and the node is
                // removed from both the dictionary list and the tree.
                if (node != null && !node.NodeThumbnail.RemoveImageThumbnail(thumbnailSet.BestThumbnail, -shiftX, -shiftY))
                {
                    clusterList.Remove(node);
                    node.Parent.Children.Remove(node);
                }
            }

            if (unload)
            {
                removeDocument.Unload();
            }
        }
    }
}
