using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Marks words as correctly spelled when a language dictionary contains them. It only ever sets
	/// SpellingIsCorrect to true, so flags set by an earlier dictionary or pass are never cleared.
	/// </summary>
	static class DictionaryHelper
	{
		/// <summary>
		/// Helper method to set spelling flags to true if a word is in a dictionary
		/// </summary>
		/// <param name="document">The document to check</param>
		/// <param name="dictionaries">A list of dictionaries to match</param>
		internal static void Spellcheck(Document document, IList<DictionaryDefinition> dictionaries)
		{
			// The query is lazy: Count() and every later foreach run the filter over the
			// dictionary list again.
			var languageItems = dictionaries.Where(d => d.IsLanguageDictionary);

			// document uses no language dictionaries?
			if (languageItems.Count() == 0)
			{
				return;
			}

			foreach (Page page in document.Pages)
			{
				foreach (Paragraph paragraph in page.Paragraphs)
				{
					foreach (Sentence sentence in paragraph.Sentences)
					{
						var words = FilterTextItems(sentence);

						foreach (DictionaryDefinition def in languageItems)
						{
							def.LoadDictionaries();

							// Prepare dictionaries for spelling operation.
							foreach (var item in def.DictionaryItems)
							{
								if (item.IsLoaded)
								{
									// Case is ignored and fuzzy matching is off, so a word only
									// counts when it matches an entry exactly apart from case.
									item.Dictionary.SetIgnoreCase(true);
									item.Dictionary.SetFuzzyMatching(false);
								}
							}

							foreach (var item in def.DictionaryItems)
							{
								if (item.IsLoaded)
								{
									spellCheckSingleDictionary(words, def.Name, item.Dictionary);
								}
								else
								{
									Trace.WriteLine(String.Format("Warning: dictionary item {0} is not loaded because {1}", item.Name, item.ErrorMessage));
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Searches at every word position and marks the words covered by the first result only.
		/// After an n-word match the scan resumes behind it: a 3-word match at index 2 marks 2, 3
		/// and 4, and the next search starts at 5.
		/// </summary>
		private static void spellCheckSingleDictionary(List<Word> textItems, string dictionaryName, Alnonex.Gavia.Matching.PhraseDictionary phraseDictionary)
		{
			var phrase = new List<string>(textItems.Count);

			foreach (Word currentTextItem in textItems)
			{
				// Note that the case of the text is ignored because the dictionaries are set to ignore case.

				phrase.Add(currentTextItem.Text);
			}

			for (int j = 0; j < phrase.Count; ++j)
			{
				Alnonex.Gavia.Matching.PhraseSearchResult searchResult = phraseDictionary.SearchPhrase(phrase, null, j);
				if (searchResult.ResultItems.Count <= 0)
				{
					continue;
				}

				int offset = 0;

				foreach (Alnonex.Gavia.Matching.PhraseSearchResultItem item in searchResult.ResultItems)
				{
					int numWords = item.WordCount;
					if (numWords == 1)
					{
						textItems[j].SpellingIsCorrect = true;
					}
					else
					{
						for (int i = j; i < j + numWords; ++i)
						{
							textItems[i].SpellingIsCorrect = true;
						}
					}

					// The loop's own ++j adds the last step, so only numWords - 1 is skipped here.
					offset = numWords - 1;

					break; // Use only the first match when there are multiple matches for phrase (matches are ordered by 'similarity').
				}

				j += offset;
			}
		}

		internal static List<Word> FilterTextItems(Sentence sentence)
		{
			return FilterTextItems(sentence.Words);
		}

		/// <summary>
		/// Keeps digit and letter items and lone apostrophes only. Indexes used by the phrase
		/// search refer to this filtered list, not to the sentence.
		/// </summary>
		internal static List<Word> FilterTextItems(ICollection<Word> words)
		{
			List<Word> filteredTextItems = new List<Word>(words.Count);

			foreach (Word currentTextItem in words)
			{
				if (currentTextItem.TextType != TextType.Digits &&
						currentTextItem.TextType != TextType.Letters &&
						currentTextItem.Text != "'")
				{
					continue;
				}

				filteredTextItems.Add(currentTextItem);
			}

			return filteredTextItems;
		}
	}
}
