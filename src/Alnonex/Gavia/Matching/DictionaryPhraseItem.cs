/*
 * Holds one dictionary phrase as an external ID plus one int that packs the phrase's word count
 * and each word's letter case. The item reads and writes both fields from a binary stream in the
 * same fixed order, and the stream layout depends on that order.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	internal class DictionaryPhraseItem
	{
		private int _wordFlags;
		private string _externalPhraseID;
		
		public const int MaxPhraseWords = 12;
		
		public DictionaryPhraseItem(int wordCount, string externalPhraseID, List<CharacterCase> charCases)
		{
			_externalPhraseID = externalPhraseID;
			_wordFlags = CompileWordFlags(wordCount, charCases);
		}
		
		/// <summary>
		/// Reads in the order Save writes: the flags int first, then the ID string.
		/// </summary>
		public DictionaryPhraseItem(BinaryReader binReader)
		{
			_wordFlags = binReader.ReadInt32();
			_externalPhraseID = binReader.ReadString();
		}
		
		internal void Save(BinaryWriter binWriter)
		{
			binWriter.Write(_wordFlags);
			binWriter.Write(_externalPhraseID);
		}

		/// <summary>
		/// Bits 0–23 hold two bits per word, with word 0 in the lowest bits, and bits 24 and up
		/// hold the count taken from charCases, capped at 12. For example, [FirstUpperCase,
		/// AllLowerCase] loops i=1 giving 0, then i=0 giving 1, so the result is (2&lt;&lt;24)|1.
		/// </summary>
		internal static int CompileWordFlags(int wordCount, List<CharacterCase> charCases)
		{
			int maxWords = Math.Min(MaxPhraseWords, charCases.Count);
			int i, fl = 0;
			for (i = maxWords - 1; i >= 0; i--)
			{
				fl = (fl << 2) | (int)charCases[i];
			}
			fl = (maxWords << 24) | fl;
			return fl;
		}

		public int WordCount
		{
			get { return _wordFlags >> 24; }
		}
		
		public string ExternalPhraseID
		{
			get { return _externalPhraseID; }
		}

		/// <summary>
		/// Shifts right by two bits per index. Indexes of 12 or more have no stored case and report
		/// IrregularCase.
		/// </summary>
		public CharacterCase GetCharacterCase(int wordIndex)
		{
			if (wordIndex >= MaxPhraseWords)
				return CharacterCase.IrregularCase;
			
			return (CharacterCase)((_wordFlags >> (wordIndex << 1)) & 0x3);
		}
	}
}
