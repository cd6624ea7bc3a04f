using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Content locator method that marks phrases from one project dictionary in each sentence. Its
	/// only persisted state is the dictionary name; while that name is empty, the method is
	/// undefined and Extract does nothing.
	/// </summary>
	public class DictionaryLocator : IContentLocatorMethod, IMethodStorage
	{
		/// <summary>
		/// Constructs an DictionaryLocator instance
		/// </summary>
		public DictionaryLocator()
		{
			_dictionaryName = String.Empty;
		}

		/// <summary>
		/// The dictionary's name
		/// </summary>
		public string DictionaryName
		{
			get
			{
				return _dictionaryName;
			}

			set
			{
				_dictionaryName = value;

				// Null is stored as empty so the name is never null; Save writes it with
				// BinaryWriter.Write(string), which rejects null.
				if (_dictionaryName == null)
				{
					_dictionaryName = String.Empty;
				}
			}
		}

		/// <summary>
		/// This flag is set if the locator method is defined
		/// </summary>
		public bool IsDefined
		{
			get
			{
				if (String.IsNullOrEmpty(_dictionaryName))
				{
					return false;
				}

				return true;
			}
		}

		internal string ContentLocatorName
		{
			get
			{
				if (_ownerContentLocator != null)
				{
					return _ownerContentLocator.Name;
				}
				return null;
			}
		}

		private bool AllowMatchOverlap
		{
			get
			{
				if (_ownerContentLocator != null)
				{
					return _ownerContentLocator.AllowMatchOverlap;
				}

				// Without an owning content locator, overlap is off and the priority falls back to
				// the enum default.
				return AllowMatchOverlapDefault;
			}
		}

		private MatchOverlapPriority MatchOverlapPriority
		{
			get
			{
				if (_ownerContentLocator != null)
				{
					return _ownerContentLocator.MatchOverlapPriority;
				}

				return default(MatchOverlapPriority);
			}
		}

		/// <summary>
		/// Name of the content locator with which we are registered
		/// </summary>
		public static string LocatorMethodName
		{
			get
			{
				return _dictionaryLocatorMethodName;
			}
		}

		public string MethodName
		{
			get
			{
				return _dictionaryLocatorMethodName;
			}
		}

		public string DisplayName
		{
			get
			{
				return _dictionaryLocatorDisplayName;
			}
		}

		public int StorageVersion
		{
			get
			{
				return _version;
			}
		}
		/// <summary>
		/// Called by GAVIA to set a reference to the project owning the method
		/// </summary>
		/// <param name="ownerProject">A reference to the project that owns the method</param>
		public void SetOwnerProject(object ownerProject)
		{
			// The cast throws InvalidCastException for an object of another type.
			this._ownerProject = (Project)ownerProject;
		}

		/// <summary>
		/// Called by GAVIA to set a reference to the logically owning document type
		/// </summary>
		/// <param name="ownerDocumentType">A reference to the document type that owns the content locator</param>
		public void SetOwnerDocumentType(object ownerDocumentType)
		{
			this._ownerDocumentType = (DocumentType)ownerDocumentType;
		}

		/// <summary>
		/// Called by GAVIA to set a reference to the logically owning content locator
		/// </summary>
		/// <param name="ownerContentLocator">A reference to the content locator that owns the method</param>
		public void SetOwnerContentLocator(object ownerContentLocator)
		{
			_ownerContentLocator = (ContentLocator)ownerContentLocator;
		}

		/// <summary>
		/// Executes the content locator method and finds the appropriate snippets. This method is used to test if the method with a given parameter subfield would give the same result as a sequence
		/// of extract and classify steps (the normal procedure).
		/// </summary>
		/// <param name="document">The current document such that text inside the document can be read.</param>
		/// <param name="subfieldToTest">This string is used to test if the method would give the same result as the normal two-pass procedure. If the method does not support this test, use null.</param>
		public void ExtractForTest(Document document, string subfieldToTest)
		{
			// subfieldToTest is not used; the test run is an ordinary extraction.
			Extract(document);
		}

		/// <summary>
		/// Executes the content locator method and finds the appropriate snippets.
		/// </summary>
		/// <param name="document">The current document such that text inside the document can be read.</param>
		public void Extract(Document document)
		{
			var dictionaryDef = GetDictionaryDefinition();
			if (dictionaryDef == null)
			{
				return;
			}

			// Make sure the dictionary is actually loaded
			dictionaryDef.LoadDictionaries();

			foreach (var page in document.Pages)
			{
				// Pages excluded by the owning content locator's page limits are skipped.
				if (PageLimitHelper.CanUsePage(_ownerContentLocator, page, document))
				{
					foreach (var para in page.Paragraphs)
					{
						foreach (var sentence in para.Sentences)
						{
							MatchDictionaryDef(sentence, dictionaryDef);
						}
					}
				}
			}
		}

		/// <summary>
		/// Trains the method using the document trainset.
		/// </summary>
		/// <param name="trainingDocuments">List of training documents.</param>
		/// <param name="trainingSnippets">List of training snippets.</param>
		/// <param name="progressCallback">Callback to call to report training progress. It can be used to determine if the user has cancelled the training.</param>
		/// <returns>Training result.</returns>
		public TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
		{
			return TrainingResult.Ok;
		}

		/// <summary>
		/// Gets the dictionary definition referenced by this locator.
		/// </summary>
		/// <returns>The dictionary definition or null if it is not available.</returns>
		private DictionaryDefinition GetDictionaryDefinition()
		{
			if (String.IsNullOrEmpty(_dictionaryName))
			{
				return null;
			}

			// _ownerProject must be set through SetOwnerProject before this runs.
			if (!_ownerProject.ContainsDictionaryDefinition(_dictionaryName))
			{
				return null;
			}

			return _ownerProject.GetDictionaryDefinitionByName(_dictionaryName);
		}

		/// <summary>
		/// Stores the dictionary locator
		/// </summary>
		/// <param name="outputStream">The output stream</param>
		public void Save(Stream outputStream)
		{
			if (outputStream == null)
			{
				throw new ArgumentNullException("outputStream");
			}

			internalSaveProperties(outputStream);
		}

		/// <summary>
		/// Internal function for saving the dictionary locator
		/// </summary>
		/// <param name="stream">The output stream</param>
		private void internalSaveProperties(Stream stream)
		{
			using (BinaryWriter bw = new NCBinaryWriter(stream, System.Text.Encoding.UTF8, true))
			{
				// The field order here is the stream format; Load must read magic, version and
				// name in this same order.
				bw.Write(_magicHeader);
				bw.Write(_version);
				bw.Write(_dictionaryName);
			}
		}

		/// <summary>
		/// This function loads the DictionaryLocator from the stream
		/// </summary>
		/// <param name="inputStream">The input stream</param>
		public void Load(Stream inputStream)
		{
			if (inputStream == null)
			{
				throw new ArgumentNullException("inputStream");
			}

			using (BinaryReader bw = new NCBinaryReader(inputStream, System.Text.Encoding.UTF8, true))
			{
				uint magic = bw.ReadUInt32();
				if (magic != _magicHeader)
				{
					throw new InvalidDataException(String.Format("Wrong data header ({0}) for dictionary locator detected.", magic));
				}

				int version = bw.ReadInt32();
				if (version < _version || version > _version)
				{
					throw new InvalidDataException(String.Format("Invalid version ({0}) for dictionary locator detected.", version));
				}

				_dictionaryName = bw.ReadString();
			}
		}

		/// <summary>
		/// Gets the list of the names of the subfields.
		/// </summary>
		public List<string> Subfields
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Initializes the subfields.
		/// </summary>
		/// <param name="subfields">The newly desired list of subfields.</param>
		public void InitializeSubfields(IList<string> subfields)
		{
		}

		/// <summary>
		/// Flag telling if this locator method does or does not support subfields.
		/// </summary>
		public bool SupportsSubfields
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Tells if this method supports field groups.
		/// </summary>
		public bool SupportsFieldGroups
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Tells if field groups are supported in the subfield.
		/// </summary>
		/// <param name="subfieldName">Name of the subfield.</param>
		/// <returns>True if this method supports field groups in the given subfield, false otherwise.</returns>
		public bool SupportFieldGroupsInSubfield(string subfieldName)
		{
			return false;
		}

		/// <summary>
		/// Tells if this subfield has any field groups and if so returns the names of the field groups.
		/// </summary>
		/// <param name="subfieldName">Name of the subfield.</param>
		/// <returns>List of the field group names. Null if this subfield does not have any field groups.</returns>
		public List<string> GetSubfieldFieldGroup(string subfieldName)
		{
			return null;
		}

		/// <summary>
		/// Flag telling if this locator method supports training.
		/// </summary>
		public bool SupportsTraining
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Internal method that is used to check if a specific project item is referenced by this <see cref="ContentLocatorMethod"/>
		/// </summary>
		/// <returns>True, if the project item is used by this <see cref="ContentLocatorMethod"/></returns>
		public bool IsProjectItemReferenced(ProjectItemType projectItemType, string dictionaryName)
		{
			if (projectItemType == ProjectItemType.Dictionary && dictionaryName == _dictionaryName)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Internal method that is used to remove the reference to a specific project item from this <see cref="ContentLocatorMethod"/>
		/// </summary>
		public void RemoveReferencedProjectItem(ProjectItemType projectItemType, string dictionaryName)
		{
			if (projectItemType == ProjectItemType.Dictionary && DictionaryName == dictionaryName)
			{
				// Leaves the locator undefined, so Extract finds nothing until a name is set
				// again.
				DictionaryName = String.Empty;
			}
		}

		/// <summary>
		/// Adjusts the reference to a specific project item (e.g. when a rename operations occurs)
		/// </summary>
		public void AdjustReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
		{
			if (itemType == ProjectItemType.Dictionary && DictionaryName == renameInformation.OldItemName)
			{
				DictionaryName = renameInformation.NewItemName;
			}
		}

		/// <summary>
		/// returns value indicating whether method is executed for early or late extraction phase (see ContentLocatorExtractionPhase)
		/// </summary>
		public ContentLocatorExtractionPhase ExtractionPhase
		{
			get
			{
				return ContentLocatorExtractionPhase.Phase2;
			}
		}

		public bool AllowMatchOverlapDefault
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Method registering the entities method with the catalog
		/// </summary>
		public static void Register()
		{
			MethodFactory.RegisterContentLocatorFactory(_dictionaryLocatorMethodName,
				_dictionaryLocatorDisplayName, new CreateContentLocatorHandler(ContentLocatorMethodFactory));
		}

		/// <summary>
		/// Delegate for creating this content locator method
		/// </summary>
		/// <returns>A new instance of the method</returns>
		public static IContentLocatorMethod ContentLocatorMethodFactory()
		{
			return new DictionaryLocator();
		}

		/// <summary>
		/// This function matches a specific dictionary definition
		/// </summary>
		/// <param name="sentence">The sentence to be read</param>
		/// <param name="dictionaryDef">The dictionary definition</param>
		public void MatchDictionaryDef(Sentence sentence, DictionaryDefinition dictionaryDef)
		{
			// Filtered once per sentence and shared by every dictionary item; items that are not
			// loaded are skipped.
			var filteredTextItems = DictionaryHelper.FilterTextItems(sentence);

			foreach (var item in dictionaryDef.DictionaryItems)
			{
				if (item.IsLoaded)
				{
					MatchSingleDictionary(filteredTextItems, dictionaryDef.Name, item.Dictionary);
				}
			}
		}

		/// <summary>
		/// This function matches a specific dictionary
		/// </summary>
		/// <param name="filteredTextItems">The filtered text items gotten from the sentence</param>
		/// <param name="dictionaryName">The name of the dictionary</param>
		/// <param name="phraseDictionary">The dictionary</param>
		private void MatchSingleDictionary(List<Word> filteredTextItems, string dictionaryName, Alnonex.Gavia.Matching.PhraseDictionary phraseDictionary)
		{
			List<Word> words = filteredTextItems;
			List<string> phrase = new List<string>(words.Count);

			List<bool> spellingFlags = new List<bool>(words.Count);
			List<int> positions = new List<int>(words.Count);

			for (int j = 0; j < words.Count; ++j)
			{
				Word currentTextItem = words[j];

				// Folds a possessive into the preceding word: "John", "'", "s" become the phrase
				// entry "Johns". The apostrophe needs a word on both sides, with a letters word
				// before it. Because j > 0, phrase already has an entry to append to.
				if (currentTextItem.Text == @"'" &&
					 j > 0 && j < words.Count - 1)
				{
					Word prev = words[j - 1];
					Word next = words[j + 1];

					if (prev.TextType == TextType.Letters &&
						 next.Text.ToLower() == "s")
					{
						phrase[phrase.Count - 1] = phrase[phrase.Count - 1] + "s";
						// Skips the "s" here and the apostrophe via continue, so neither gets a
						// phrase entry, spelling flag or position.
						++j;
						continue;
					}
				}

				phrase.Add(currentTextItem.Text);
				spellingFlags.Add(currentTextItem.SpellingIsCorrect);
				// positions maps each phrase index back to its index in words. The two differ once
				// a possessive has been folded.
				positions.Add(j);
			}

			for (int j = 0; j < phrase.Count; ++j)
			{
				int phrasePos = positions[j];

				// Words already claimed by a format match never start a dictionary match.
				if (words[phrasePos].CoveredByFormatMatch == true)
				{
					continue;
				}

				Alnonex.Gavia.Matching.PhraseSearchResult searchResult = phraseDictionary.SearchPhrase(phrase, spellingFlags, j);
				if (searchResult.ResultItems.Count <= 0)
				{
					continue;
				}

				int offset = 0;

				foreach (Alnonex.Gavia.Matching.PhraseSearchResultItem item in searchResult.ResultItems)
				{
					List<Word> contentLocatorWords;

					ContentLocatorMatch clm = new ContentLocatorMatch();

					int numWords = item.WordCount;

					Word firstWord = words[phrasePos];

					int wordsToTake;

					// Converts a phrase span into a word span so that folded apostrophe tokens are
					// included. Example: words "John ' s car" give positions [0, 3], and a
					// one-entry match at j = 0 takes 3 - 0 = 3 words. When the match reaches the
					// end of the phrase, all remaining words are taken, e.g. 4 - 0 = 4 for a
					// two-entry match.
					if (j + numWords < positions.Count)
					{
						wordsToTake = positions[j + numWords] - positions[j];
					}
					else
					{
						wordsToTake = words.Count - positions[j];
					}

					if (wordsToTake == 1)
					{
						contentLocatorWords = new List<Word>(1) { firstWord };
					}
					else
					{
						contentLocatorWords = words.GetRange(phrasePos, wordsToTake);
					}

					clm.LocatorMethod = _dictionaryLocatorMethodName;
					clm.Words = contentLocatorWords;
					clm.ExternalID = item.ExternalPhraseID;

					clm.LocatorName = ContentLocatorName;
					clm.DictionaryName = dictionaryName;
					clm.Confidence = item.Similarity;
					clm.AllowMatchOverlap = AllowMatchOverlap;
					clm.MatchOverlapPriority = MatchOverlapPriority;

					// The match is attached only to the first word of the span; an equal match
					// already on that word is not added twice.
					if (!firstWord.ContainsEqualContentLocatorMatch(clm))
					{
						firstWord.AddContentLocatorMatch(clm);
					}

					// Only the first result item is used. Adding numWords - 1 here, plus the
					// loop's ++j, resumes after the matched phrase, so words inside a match never
					// start another match from this dictionary. With no result, j advances by one.
					offset = numWords - 1;
					break; // Use only the first match when there are multiple matches for phrase (matches are ordered by 'similarity').
				}

				j += offset;
			}
		}

		private string _dictionaryName;

		private Project _ownerProject;
		private DocumentType _ownerDocumentType;
		private ContentLocator _ownerContentLocator;

		/// <summary>
		/// Also the key under which Register adds the factory, and the LocatorMethod stamped on
		/// every match.
		/// </summary>
		private static string _dictionaryLocatorMethodName = "DictionaryLocator";
		private static string _dictionaryLocatorDisplayName = "Dictionary Locator";

		/// <summary>
		/// Load accepts only this exact version, so raising it makes data saved under the old
		/// number unreadable unless Load is extended.
		/// </summary>
		private const int _version = 1;
		/// <summary>
		/// Written first by Save; Load rejects a stream whose first value differs.
		/// </summary>
		private const UInt32 _magicHeader = 0x5459F620;
	}
}
