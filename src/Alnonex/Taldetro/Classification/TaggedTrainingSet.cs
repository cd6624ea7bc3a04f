#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// The TaggedTrainingSet class represents a collection of TaggedTrainingDocument objects.
	/// </summary>
#if SS_INTERNAL
	internal class TaggedTrainingSet 
#else
	public class TaggedTrainingSet 
#endif
    {
		#region Private Members
		/// <summary>XmlTag for the TaggedTrainingSet xml root element.</summary>
		private const string _xmlTag = "taggedTrainingSet";

		/// <summary>XmlTag for the TaggedTrainingSet xml root element version attribute.</summary>
		private const string _xmlVersion = "Version";

		/// <summary>Dictionary of nonversion checked training documents.</summary>
		private Dictionary<string, TaggedTrainingDocument> _allTrainingDocuments;

		/// <summary>Dictionary of training documents that are orderable or known by document type id.</summary>
		private Dictionary<int, Dictionary<string, TaggedTrainingDocument>> _sortedTrainingDocuments;

		/// <summary>Dictionary of revisions in the training set.</summary>
		private Dictionary<int, TaggedRevision> _revisions;

		/// <summary>The base pathe of this training set.</summary>
		private string _basePath;

		/// <summary>The version to look for when loading the training set.</summary>
		private int _loadedXmlVersion;
		#endregion Private Members

		#region Constructor
		/// <summary>Default constructor.</summary>
		public TaggedTrainingSet()
		{
			_allTrainingDocuments = new Dictionary<string, TaggedTrainingDocument>();
			_sortedTrainingDocuments = new Dictionary<int, Dictionary<string, TaggedTrainingDocument>>();
			_revisions = new Dictionary<int, TaggedRevision>();
			_loadedXmlVersion = CurrentXmlVersion;
		}

		/// <summary>Constructor.</summary>
		/// <param name="basePath">the base path for the training documents (on local drive)</param>
		public TaggedTrainingSet(string basePath)
			: this()
		{
			_basePath = basePath;
		}

		/// <summary>Constructor.</summary>
		/// <param name="stream">the stream to load the training set from</param>
		/// <param name="basePath">the base path for the training documents (on local drive)</param>
		public TaggedTrainingSet(Stream stream, string basePath)
			: this(basePath)
		{
			Load(stream);
		}
		#endregion Constructor

		#region Public Properties

		/// <summary>Gets the version of the file while loading if it has any.</summary>
		public int LoadedVersion
		{
			get { return _loadedXmlVersion; }
		}

		/// <summary>Gets the base path of the training set.</summary>
		public string BasePath
		{
			get { return _basePath; }
		}

		/// <summary>Gets the read-only list of document type ids in the training set.</summary>
		public IList<int> AllDocumentTypeIDs
		{
			get
			{
				List<int> keysCopy = _sortedTrainingDocuments.Keys.ToList();
				return keysCopy.AsReadOnly();
			}
		}
		#endregion Public Properties

		#region Public Methods
		/// <summary>Adds TrainingDocument to the train set.</summary>
		/// <param name="trainingDoc">document to add to the set</param>
		public void AddTrainingDocument(TaggedTrainingDocument trainingDoc)
		{
			if (trainingDoc == null)
			{
				throw new ArgumentNullException("trainingDoc");
			}

			InternalAddTrainingDocument(trainingDoc, trainingDoc.Key);
		}

		/// <summary>Checks if the training set already contains an entry for the specified key.</summary>
		/// <param name="key">the key to lookup</param>
		/// <returns>True if the training document already exists with the specified key and false otherwise.</returns>
		public bool ContainsDocumentKey(string key)
		{
			return _allTrainingDocuments.ContainsKey(key);
		}
		#endregion Public Methods

		#region Private Methods
		/// <summary>Adds TrainingDocument to the train set.</summary>
		/// <param name="trainingDoc">document to add to the set</param>
		/// <param name="key">the key to lookup</param>
		private void InternalAddTrainingDocument(TaggedTrainingDocument trainingDoc, string key)
		{
			if (_allTrainingDocuments.Keys.Contains(key))
			{
				throw new ArgumentException(String.Format(Resources.TaggedTrainingSet_AddTrainingDocument_TrainingDocAlreadyExists, key));
			}

			// add to all training list
			_allTrainingDocuments.Add(key, trainingDoc);

			// add to specific document type lists
			int[] docIDs = trainingDoc.AllDistinctDocumentIDs();
			foreach (int docID in docIDs)
			{
				Dictionary<string, TaggedTrainingDocument> assignedDocs = getOrCreateDocTypeDictionary(docID);
				if (!assignedDocs.Keys.Contains(key))
				{
					assignedDocs.Add(key, trainingDoc);
				}
			}

			// listen for events for add/remove assignments
			trainingDoc.AssignmentAdded += new EventHandler<DocTypeAssignmentChangedEventArgs>(trainingDoc_AssignmentAdded);
			trainingDoc.AssignmentRemoved += new EventHandler<DocTypeAssignmentChangedEventArgs>(trainingDoc_AssignmentRemoved);
			trainingDoc.RevisionTouched += new EventHandler<RevisionTouchedEventArgs>(trainingDoc_RevisionTouched);
			trainingDoc.DocumentMoved += new EventHandler<TrainingDocumentMovedEventArgs>(trainingDoc_DocumentMoved);
		}

		/// <summary>Attaches TrainingDocument to the train set.</summary>
		/// <param name="trainingDoc">document to attach to the set</param>
		/// <param name="docTypeID">the specified training training document is associated with</param>
		public void AttachTrainingDocument(TaggedTrainingDocument trainingDoc, int docTypeID)
		{
			if (trainingDoc == null)
			{
				throw new ArgumentNullException("trainingDoc");
			}

			if (docTypeID <= 0)
			{
				throw new ArgumentOutOfRangeException("docTypeID", "The document type ID must greater than 0.");
			}

			if (_allTrainingDocuments.Keys.Contains(trainingDoc.Key))
			{
				throw new ArgumentException(String.Format(Resources.TaggedTrainingSet_AddTrainingDocument_TrainingDocAlreadyExists, trainingDoc.Key));
			}

			// add to all training list
			_allTrainingDocuments.Add(trainingDoc.Key, trainingDoc);

			// add to specific document type lists
			Dictionary<string, TaggedTrainingDocument> assignedDocs = getOrCreateDocTypeDictionary(docTypeID);
			if (!assignedDocs.Keys.Contains(trainingDoc.Key))
			{
				assignedDocs.Add(trainingDoc.Key, trainingDoc);
			}
		}

		/// <summary>Handles the TrainingDocumentChanged event.</summary>
		private void trainingDoc_DocumentMoved(object sender, TrainingDocumentMovedEventArgs e)
		{
			TaggedTrainingDocument doc = sender as TaggedTrainingDocument;
			// remove the doc from the set with the old key
			InternalRemoveTrainingDocument(doc, e.OldKey);

			// re-add the doc to the set with the new key
			InternalAddTrainingDocument(doc, e.NewKey);
		}

		/// <summary>Handles the AssignmentRemoved event.</summary>
		private void trainingDoc_AssignmentRemoved(object sender, DocTypeAssignmentChangedEventArgs e)
		{
			// remove training doc under document type;
			TaggedTrainingDocument doc = sender as TaggedTrainingDocument;
			Dictionary<string, TaggedTrainingDocument> assignedDocs = getOrCreateDocTypeDictionary(e.DocumentTypeID);
			if (assignedDocs.Keys.Contains(doc.Key))
			{
				assignedDocs.Remove(doc.Key);
			}
		}

		/// <summary>Handles the AssignmentAdded event.</summary>
		private void trainingDoc_AssignmentAdded(object sender, DocTypeAssignmentChangedEventArgs e)
		{
			// add training doc under document type;
			TaggedTrainingDocument doc = sender as TaggedTrainingDocument;
			Dictionary<string, TaggedTrainingDocument> assignedDocs = getOrCreateDocTypeDictionary(e.DocumentTypeID);
			if (!assignedDocs.Keys.Contains(doc.Key))
			{
				assignedDocs.Add(doc.Key, doc);
			}
		}

		/// <summary>Handles the RevisionTouched event.</summary>
		private void trainingDoc_RevisionTouched(object sender, RevisionTouchedEventArgs e)
		{
			if (_revisions.Keys.Contains(e.RevisionID))
			{
				_revisions[e.RevisionID].ForceSave = true;
			}
		}

		/// <summary>Gets the training document by key from the training set.</summary>
		/// <param name="key">the key to lookup</param>
		/// <returns>training document found by key from the set</returns>
		public TaggedTrainingDocument GetTrainingDocument(string key)
		{
			if (String.IsNullOrEmpty(key))
			{
				throw new ArgumentNullException("key");
			}

			if (!_allTrainingDocuments.Keys.Contains(key))
			{
				throw new ArgumentException(Resources.TaggedTrainingSet_RemoveTrainingDocument_TrainingDocDoesntExist);
			}

			TaggedTrainingDocument taggedDocument = _allTrainingDocuments[key];
			return taggedDocument;
		}

		/// <summary>Gets the training document dictionary for the specified document type, in new if doesn't exist.</summary>
		/// <param name="docTypeID">the document type of the set to get</param>
		/// <returns>the template set for the specified document type id</returns>
		private Dictionary<string, TaggedTrainingDocument> getOrCreateDocTypeDictionary(int docTypeID)
		{
			Dictionary<string, TaggedTrainingDocument> templateSet;
			if (!_sortedTrainingDocuments.Keys.Contains(docTypeID))
			{
				templateSet = new Dictionary<string, TaggedTrainingDocument>();
				_sortedTrainingDocuments.Add(docTypeID, templateSet);
			}
			else
			{
				templateSet = _sortedTrainingDocuments[docTypeID];
			}

			return templateSet;
		}

		/// <summary>Removes the specified TrainingDocument from the train set.</summary>
		/// <param name="trainingDoc">training document to add to the set</param>
		public void RemoveTrainingDocument(TaggedTrainingDocument trainingDoc)
		{
			if (trainingDoc == null)
			{
				throw new ArgumentNullException("trainingDoc");
			}

			InternalRemoveTrainingDocument(trainingDoc, trainingDoc.Key);
		}

		/// <summary>Adds TrainingDocument to the train set.</summary>
		/// <param name="trainingDoc">document to remove from the set</param>
		/// <param name="key">the key to lookup</param>
		private void InternalRemoveTrainingDocument(TaggedTrainingDocument trainingDoc, string key)
		{
			// key can be different when moved.

			if (!_allTrainingDocuments.Keys.Contains(key))
			{
				throw new ArgumentException(Resources.TaggedTrainingSet_RemoveTrainingDocument_TrainingDocDoesntExist);
			}

			// remove to all training list
			_allTrainingDocuments.Remove(key);

			// remove from specific document type lists
			int[] docIDs = trainingDoc.AllDistinctDocumentIDs();
			foreach (int docID in docIDs)
			{
				Dictionary<string, TaggedTrainingDocument> doctypeFiles = getOrCreateDocTypeDictionary(docID);
				if (doctypeFiles.Keys.Contains(key))
				{
					doctypeFiles.Remove(key);
				}
			}

			// remove listening for events for add/remove assignments
			trainingDoc.AssignmentAdded -= new EventHandler<DocTypeAssignmentChangedEventArgs>(trainingDoc_AssignmentAdded);
			trainingDoc.AssignmentRemoved -= new EventHandler<DocTypeAssignmentChangedEventArgs>(trainingDoc_AssignmentRemoved);
			trainingDoc.RevisionTouched -= new EventHandler<RevisionTouchedEventArgs>(trainingDoc_RevisionTouched);
			trainingDoc.DocumentMoved -= new EventHandler<TrainingDocumentMovedEventArgs>(trainingDoc_DocumentMoved);
		}

		/// <summary>Gets the training documents that are defined as an assignment by the specified document type.</summary>
		/// <param name="documentTypeID">the specify document type id to lookup</param>
		/// <returns>list of training document that match the specified document type</returns>
		public ICollection<TaggedTrainingDocument> GetTrainingDocuments(int documentTypeID)
		{
			Dictionary<string, TaggedTrainingDocument> templateSet = getOrCreateDocTypeDictionary(documentTypeID);
			return templateSet.Values;
		}

		/// <summary>Creates a new document set from the list of training documents.</summary>
		/// <returns>document set that matches the list of training documents tagged</returns>
		public DocumentSet CreateTrainingDocumentSet()
		{
			DocumentSet newDocumentSet = new DocumentSet();

			foreach (int docTypeID in _sortedTrainingDocuments.Keys)
			{
				if (docTypeID != 0)
				{
					ICollection<TaggedTrainingDocument> trainingDocuments = GetTrainingDocuments(docTypeID);
					foreach (TaggedTrainingDocument taggedDocument in trainingDocuments)
					{
						foreach (ITrainingTag trainingTag in taggedDocument.Tags)
						{
							if (trainingTag.DocumentTypeID == docTypeID)
							{
								Document clonedDocument = trainingTag.GetTrainingDocumentFromTag(taggedDocument.OriginalDocument);
								newDocumentSet.AddDocument(clonedDocument);
							}
						}
					}
				}
			}

			return newDocumentSet;
		}

		/// <summary>Make a default/unverified training set for future corrections.</summary>
		/// <returns>document set to be used for training set corrections</returns>
		public DocumentSet CloneDocumentSet()
		{
			DocumentSet documentSet = new DocumentSet();

			FileSystemStreamProvider provider = new FileSystemStreamProvider();

			foreach (TaggedTrainingDocument taggedDocument in AllDocuments)
			{
				int assignedDocTypeID = taggedDocument.GetFirstAssignedDocTypeID();

				// allow to pick unknown and outliers after cleanup
				if (assignedDocTypeID >= 0 && assignedDocTypeID <= 64000)
				{
					// construct the document if valid
					string fullPath = Path.GetDirectoryName(taggedDocument.OriginalDocument.Filename);
					Document clonedDocument;
					if (taggedDocument.StoreDocumentInline)
					{
						clonedDocument = taggedDocument.OriginalDocument.BuildInlineStorageDoc(taggedDocument.OriginalDocument.Filename);
					}
					else
					{
						clonedDocument = new Document(taggedDocument.OriginalDocument.Filename, provider, StreamFormat.StreamFormatXML, fullPath);
					}
					clonedDocument.AssignedDocumentTypeId = assignedDocTypeID;
					documentSet.AddDocument(clonedDocument);
				}
			}

			return documentSet;
		}

		/// <summary>Gets the count of training all documents.</summary>
		public int TotalDocumentCount
		{
			get
			{
				return _allTrainingDocuments.Count;
			}
		}

		/// <summary>Gets a collection of all training documents.</summary>
		public ICollection<TaggedTrainingDocument> AllDocuments
		{
			get
			{
				return _allTrainingDocuments.Values;
			}
		}

		/// <summary>Save the training set to the specified stream.</summary>
		/// <param name="stream">stream to write to</param>
		public void Save(Stream stream)
		{
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;

			writer.WriteStartDocument();

			// write root-node
			writer.WriteStartElement(_xmlTag);
			writer.WriteAttributeString(_xmlVersion, CurrentXmlVersion.ToString());

			// write documents
			foreach (TaggedTrainingDocument doc in _allTrainingDocuments.Values)
			{
				doc.Save(writer, _basePath);
			}

			// write revisions
			foreach (TaggedRevision revision in _revisions.Values)
			{
				if (revision.ForceSave)
				{
					revision.Save(writer);
				}
			}

			// end
			writer.WriteEndElement();
			writer.WriteEndDocument();

			writer.Flush();
		}

		/// <summary>Unpacks the content of the specified stream and adds documents that don't exist to the training set.</summary>
		/// <param name="stream">stream to read from</param>
		private void Load(Stream stream)
		{
			Load<XmlDocumentTag>(stream, CurrentXmlVersion);
		}

		/// <summary>Unpacks the content of the specified stream and adds documents that don't exist to the training set.</summary>
		/// <param name="stream">stream to read from</param>
		/// <param name="expectedVersion">the expected version of xml file format to load from</param>
		/// <typeparam name="TagType">the class the stream contains as tag representation</typeparam>
		private void Load<TagType>(Stream stream, int expectedVersion)
			where TagType : class, ITrainingTag, new()
		{
			var provider = new FileSystemStreamProvider();
			int xmlVersion = 1;

			using (XmlTextReader reader = new XmlTextReader(stream))
			{
				reader.XmlResolver = null;
				reader.WhitespaceHandling = WhitespaceHandling.None;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							switch (reader.Name)
							{
								case _xmlTag:
									{
										for (bool hasAttributes = reader.MoveToFirstAttribute(); hasAttributes; hasAttributes = reader.MoveToNextAttribute())
										{
											switch (reader.Name)
											{
												case _xmlVersion:
													xmlVersion = reader.ReadContentAsInt();
													break;
											}
										}
										break;
									}
								case "doc":
									{
										if (xmlVersion != expectedVersion)
										{
											throw new InvalidDataException(Resources.TaggedTrainingSet_Load_UpgradeTrainingSet);
										}

										// read and reconstruct the document, input stream already positioned
										TaggedTrainingDocument doc = new TaggedTrainingDocument();
										doc.Load<TagType>(reader, _basePath, provider);

										// Add training documents that don't already exist.
										if (!ContainsDocumentKey(doc.Key))
										{
											AddTrainingDocument(doc);
										}
										break;
									}
								case "rev":
									{
										TaggedRevision revision = new TaggedRevision();
										revision.Load(reader);
										revision.ForceSave = true;
										_revisions.Add(revision.ID, revision);
										break;
									}
							}
							break;
					}
				}
			}
		}

		/// <summary>Unpacks the content of the specified stream and returns the format it detected from the xml doc tag.</summary>
		/// <param name="stream">stream to read from</param>
		/// <param name="detectedDocumentFormat">file format of the input file</param>
		/// <returns>returns the xml version the specified stream is saved with</returns>
		[SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
		public static int LoadVersion(Stream stream, out StreamFormat detectedDocumentFormat)
		{
			int xmlVersion = 1;
			detectedDocumentFormat = StreamFormat.StreamFormatXML;

			using (XmlTextReader reader = new XmlTextReader(stream))
			{
				reader.XmlResolver = null;
				reader.WhitespaceHandling = WhitespaceHandling.None;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							switch (reader.Name)
							{
								case _xmlTag:
									{
										for (bool hasAttributes = reader.MoveToFirstAttribute(); hasAttributes; hasAttributes = reader.MoveToNextAttribute())
										{
											switch (reader.Name)
											{
												case _xmlVersion:
													xmlVersion = reader.ReadContentAsInt();
													break;

											}
										}
										reader.MoveToElement();
										break;
									}
								case "doc":
									{
										string docFilename = TaggedTrainingDocument.GetFilenameAttribute(reader);
										detectedDocumentFormat = GetStreamFormatFromFilename(docFilename);
										return xmlVersion;
									}
							}
							break;
					}
				}
			}

			return xmlVersion;
		}

		/// <summary>Gets the document stream format from filename extension.</summary>
		/// <param name="docFilename">name of the file to detect</param>
		/// <returns>stream format of the specified file</returns>
		private static StreamFormat GetStreamFormatFromFilename(string docFilename)
		{
			string filenameExt = Path.GetExtension(docFilename).ToLower();
			switch (filenameExt)
			{
				case ".txt":
					// text file format
					return StreamFormat.StreamFormatText;

				case ".tif":
				case ".tiff":
				case ".png":
				case ".pdf":
				case ".bmp":
				case ".jpg":
					// image file format
					return StreamFormat.StreamFormatImage;

				default:
					// assumption is the xml, no extension or unknown
					return StreamFormat.StreamFormatXML;
			}
		}
		#endregion Private Methods

		#region Upgrade
		/// <summary>The version number of the xml root node in the TaggedTrainingSet.</summary>
		public const int CurrentXmlVersion = 3;

		/// <summary>Contains versions upgradeable to current.</summary>
		private static readonly int[] UpgradableVersions = new int[] { 1, 2 };

		/// <summary>Takes the specified version of training set and converts it to the new version.</summary>
		/// <param name="stream">original stream with older format, needs to be converted to new format</param>
		/// <param name="basePath">base path, needed to locate the old training documents</param>
		/// <param name="detectedVersion">detected version from the stream input</param>
		/// <param name="detectedDocumentFormat">detected translated stream that was presented</param>
		/// <param name="callback">callback to notify progress</param>
		/// <returns>The current version training set containing information from the old training set.</returns>
		public static TaggedTrainingSet UpgradeTrainingSet(Stream stream, string basePath, int detectedVersion, StreamFormat detectedDocumentFormat, IUpgradeCallback callback)
		{
			if (UpgradableVersions.Contains(detectedVersion))
			{
				// load in the document tags
				TaggedTrainingSet oldTrainingSet = new TaggedTrainingSet(basePath);
				switch (detectedDocumentFormat)
				{
					case StreamFormat.StreamFormatXML:
						oldTrainingSet.Load<XmlDocumentTag>(stream, detectedVersion);
						break;
					case StreamFormat.StreamFormatText:
						oldTrainingSet.Load<TextDocumentTag>(stream, detectedVersion);
						break;
					case StreamFormat.StreamFormatImage:
						oldTrainingSet.Load<ImageDocumentTag>(stream, detectedVersion);
						break;
				}

				// reorder the xml set to contain the correct order of tags
				if (detectedVersion == 1)
				{
					TaggedTrainingSet currentVersionSet = UpgradeTrainingSet_v1_to_v2(oldTrainingSet, detectedDocumentFormat, callback);
					return UpgradeTrainingSet_v2_to_v3(currentVersionSet);
				}
				else if (detectedVersion == 2)
				{
					return UpgradeTrainingSet_v2_to_v3(oldTrainingSet);
				}
			}

			throw new ArgumentException(Resources.TaggedTrainingSet_UpgradeTrainingSet_UnsupportedUpgrading);
		}

		/// <summary>Takes the specified version of training set and converts it to the v3 version.</summary>
		/// <param name="traningSetToUpgrade">original stream with older format, needs to be converted to new format</param>
		/// <returns>current version training set containing information from the old training set</returns>
		private static TaggedTrainingSet UpgradeTrainingSet_v2_to_v3(TaggedTrainingSet traningSetToUpgrade)
		{
			return traningSetToUpgrade;
		}

		/// <summary>Takes the specified version of training set and converts it to the v2 version.</summary>
		/// <param name="traningSetToUpgrade">original stream with older format, needs to be converted to new format</param>
		/// <param name="detectedDocumentFormat">detected translated stream that was presented</param>
		/// <param name="callback">callback to notify progress</param>
		/// <returns>current version training set containing information from the old training set, or null when the callback cancelled the upgrade</returns>
		private static TaggedTrainingSet UpgradeTrainingSet_v1_to_v2(TaggedTrainingSet traningSetToUpgrade, StreamFormat detectedDocumentFormat, IUpgradeCallback callback)
		{
			if (detectedDocumentFormat == StreamFormat.StreamFormatXML)
			{
				// no upgrade needed for the content
				return traningSetToUpgrade;
			}

			ICollection<TaggedTrainingDocument> allDocuments = traningSetToUpgrade.AllDocuments;
			int total = allDocuments.Count;
			int documentCounter = 0;

			List<TaggedTrainingDocument> pruneDocument = new List<TaggedTrainingDocument>();
			foreach (TaggedTrainingDocument taggedDocument in allDocuments)
			{
				try
				{
					// grab documents assigned doc type id.
					int assignedDocTypeId = taggedDocument.GetFirstAssignedDocTypeID();

					// construct document from file, load fully
					taggedDocument.OriginalDocument.Load();

					// saved out the xml format with the stored document type id
					string oldFilename = taggedDocument.OriginalDocument.Filename;
					string newFilename = Path.ChangeExtension(oldFilename, "cdoc");

					// update doc type id and save out xml
					taggedDocument.OriginalDocument.AssignedDocumentTypeId = assignedDocTypeId;
					taggedDocument.OriginalDocument.Save(newFilename);
					taggedDocument.OriginalDocument.Unload();

					// for the callback, if there is one.
					if (callback != null)
					{
						if (!callback.DocumentUpgraded(documentCounter++, total))
						{
							return null;
						}
					}
				}
				catch (Exception e)
				{
					// for the callback, if there is one.
					if (callback != null)
					{
						if (!callback.UpgradeError(taggedDocument.OriginalDocument.Filename, e.Message))
						{
							return null;
						}

						// record the issue and remove the document from training set
						pruneDocument.Add(taggedDocument);
					}
					else
					{
						throw;
					}
				}
			}

			// new training set contains the upgraded files and the removed files
			foreach (TaggedTrainingDocument removeDoc in pruneDocument)
			{
				traningSetToUpgrade.RemoveTrainingDocument(removeDoc);
			}

			// to catch all the changes happen, save it out in memory and reload
			using (MemoryStream memoryStream = new MemoryStream())
			{
				traningSetToUpgrade.Save(memoryStream);

				memoryStream.Position = 0;
				traningSetToUpgrade = new TaggedTrainingSet(memoryStream, traningSetToUpgrade.BasePath);
			}

			return traningSetToUpgrade;
		}
		#endregion Upgrade

		#region Revisions

		/// <summary>Gets the all revisions in the tagged training set.</summary>
		/// <value>The all revisions.</value>
		public IList<TaggedRevision> AllRevisions
		{
			get
			{
				return _revisions.Values.ToList().AsReadOnly();
			}
		}

		/// <summary>Increments the revision.</summary>
		/// <param name="comment">comments from the revision</param>
		/// <param name="isManual">is manual change?</param>
		/// <param name="forceSave">forces saving of itself</param>
		/// <returns>returns a newly created revision when necessary otherwise the existing open revision</returns>
		public TaggedRevision IncrementRevision(string comment, bool isManual, bool forceSave)
		{
			// has existing revisions? find the most recent one.
			int mostRecentID = 0;
			if (_revisions.Count > 0)
			{
				mostRecentID = _revisions.Keys.Max();
			}

			// if there's no existing revision, append a newly created revision. set incoming options in the revision.
			TaggedRevision revision;
			if (mostRecentID == 0 || _revisions[mostRecentID].ForceSave)
			{
				revision = new TaggedRevision { ID = mostRecentID+ 1 };
				_revisions.Add(revision.ID, revision);
			}
			else
			{
				revision = _revisions[mostRecentID];
			}
						
			// set options in the revision
			revision.Comment = comment;
			revision.Datetime = DateTime.Now;
			revision.Username = WindowsIdentity.GetCurrent().Name;
			revision.IsManual = isManual;
			revision.ForceSave = forceSave;

			return revision;
		}

        /// <summary>Restores the state to the revision specified.</summary>
        /// <param name="IdToRevert">The id to revert.</param>
        /// <param name="lastRevisionID">The last revision to edit against.</param>
        public void RevertToRevision(int IdToRevert, int lastRevisionID)
        {
            if (!_revisions.Keys.Contains(lastRevisionID))
            {
                throw new ArgumentException(String.Format("{1} {0}", lastRevisionID, Resources.TaggedTrainingSet_RevertToRevision_NonexistentRevisionID));
            }

			// Revert anything in this range of revisions. if a training document doesnt contain this revision, it doesn't change.
			foreach (TaggedTrainingDocument doc in _allTrainingDocuments.Values)
			{
				doc.CopyRevision(IdToRevert, lastRevisionID);
			}
        }

		/// <summary>Removes the revision history.</summary>
		public void RemoveRevisionHistory()
		{
			// remove all revisions from the tagged documents
			foreach (TaggedTrainingDocument doc in _allTrainingDocuments.Values)
			{
				doc.RemoveRevisionHistory();
			}

			_revisions = new Dictionary<int, TaggedRevision>();
		}
		#endregion Revisions
    }
}
