/*
 * Describes query and indexed data as records made of columns, where each column carries an index
 * and its words. Query columns also carry per-column search settings. Words come either from
 * splitting a phrase on spaces or from a caller's list, which is copied.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	public class QueryColumn
	{
		private int _columnIndex;
		private List<string> _words;
		private bool _searchExact;
		private bool _enforceFuzzyMatch;
		private int _minimumMatchedWordCount;
		private int _startWordIndex;
		/// <summary>
		/// Default per-column fuzzy threshold; WordStore's own default is 0.81.
		/// </summary>
		private double _fuzzyMatchingThreshold = 0.8;

		public QueryColumn(int columnIndex, string phrase, bool splitWords)
		{
			// −1 is accepted; any lower value throws.
			if (columnIndex < -1)
			{
				throw new ArgumentException("columnIndex must not be negative");
			}

			// A null, empty or whitespace-only phrase throws ArgumentNullException.
			if (phrase == null || String.IsNullOrWhiteSpace(phrase))
			{
				throw new ArgumentNullException("phrase");
			}

			_columnIndex = columnIndex;

			// Splits on the space character only. Pieces that are empty or whitespace-only are
			// dropped, so "a  b" gives [a, b], while "a\tb" stays one word.
			if (splitWords)
			{
				string[] words = phrase.Split(new char[]{' '});
				_words = new List<string>(words.Length);
				foreach (string word in words)
				{
					if (!String.IsNullOrWhiteSpace(word))
					{
						_words.Add(word);
					}
				}
			}
			else
			{
				// The whole phrase, inner spaces included, becomes one word.
				_words = new List<string>(1);
				_words.Add(phrase);
			}
		}

		public bool SearchExact
		{
			get { return _searchExact; }
			set { _searchExact = value; }
		}

		public bool EnforceFuzzyMatch
		{
			get { return _enforceFuzzyMatch; }
			set { _enforceFuzzyMatch = value; }
		}

		public double FuzzyMatchingThreshold
		{
			get { return _fuzzyMatchingThreshold; }
			set { _fuzzyMatchingThreshold = value; }
		}

		public int MinimumMatchedWordCount
		{
			get { return _minimumMatchedWordCount; }
			set { _minimumMatchedWordCount = value; }
		}

		public int StartWordIndex
		{
			get { return _startWordIndex; }
			set { _startWordIndex = value; }
		}

		/// <summary>
		/// Copies the list, so later changes to the caller's list don't affect the column. Words
		/// are only checked for null or empty, so a whitespace word passes here.
		/// </summary>
		public QueryColumn(int columnIndex, IList<string> words)
		{
			if (columnIndex < -1)
			{
				throw new ArgumentException("columnIndex must not be negative");
			}

			if (words == null || words.Count == 0)
			{
				throw new ArgumentNullException("words");
			}

			foreach (string word in words)
			{
				if (String.IsNullOrEmpty(word))
				{
					throw new ArgumentException("Empty word specified in RecordColumn");
				}
			}
			
			_columnIndex = columnIndex;
			_words = new List<string>(words);
		}
		
		public int ColumnIndex
		{
			get { return _columnIndex; }
		}
		
		public List<string> Words
		{
			get { return _words; }
		}
	}

	/// <summary>
	/// Nothing checks for two columns with the same index.
	/// </summary>
	public class QueryRecord
	{
		private List<QueryColumn> _columns;
		
		public QueryRecord() : this(0)
		{
		}
		
		public QueryRecord(int capacity)
		{
			_columns = new List<QueryColumn>(capacity);
		}
		
		public void AddColumn(QueryColumn column)
		{
			if (column == null)
			{
				throw new ArgumentNullException("column");
			}
			
			_columns.Add(column);
		}

		/// <summary>
		/// With no Equals override on QueryColumn, only the same instance is found, and List.Remove
		/// removes only its first occurrence.
		/// </summary>
		public void RemoveColumn(QueryColumn column)
		{
			if (column == null)
			{
				throw new ArgumentNullException("column");
			}
					
			if (!_columns.Contains(column))
			{
				throw new ArgumentException("column does not exist");
			}
			
			_columns.Remove(column);
		}	
		
		/// <summary>
		/// Live list; adding through it bypasses the null check in AddColumn.
		/// </summary>
		public List<QueryColumn> Columns
		{
			get { return _columns; }
		}

		public bool CreateColumnMatchingDetails { get; set; }
	}

	/// <summary>
	/// Indexed-side counterpart of QueryRecord, holding RecordColumns.
	/// </summary>
	public class Record
	{
		private List<RecordColumn> _columns;
		
		public Record() : this(0)
		{
		}
		
		public Record(int capacity)
		{
			_columns = new List<RecordColumn>(capacity);
		}
		
		public void AddColumn(RecordColumn column)
		{
			if (column == null)
			{
				throw new ArgumentNullException("column");
			}
			
			_columns.Add(column);
		}
		
		public List<RecordColumn> Columns
		{
			get { return _columns; }
		}
	}
	
	public class RecordColumn
	{
		private int _columnIndex;
		private List<string> _words;
		
		/// <summary>
		/// Stricter than QueryColumn: the index must be 0 or more.
		/// </summary>
		public RecordColumn(int columnIndex, string phrase, bool splitWords)
		{
			if (columnIndex < 0)
			{
				throw new ArgumentException("columnIndex must not be negative");
			}
			
			if (phrase == null || String.IsNullOrWhiteSpace(phrase))
			{
				throw new ArgumentNullException("phrase");
			}
			
			_columnIndex = columnIndex;
			
			if (splitWords)
			{
				// Same splitting rule as QueryColumn: split on spaces and drop empty or
				// whitespace-only pieces.
				string[] words = phrase.Split(new char[]{' '});
				_words = new List<string>(words.Length);
				foreach (string word in words)
				{
					if (!String.IsNullOrWhiteSpace(word))
					{
						_words.Add(word);
					}
				}
			}
			else
			{
				_words = new List<string>(1);
				_words.Add(phrase);
			}
		}

		/// <summary>
		/// Copies the list, and rejects any null or empty word.
		/// </summary>
		public RecordColumn(int columnIndex, IList<string> words)
		{
			if (columnIndex < 0)
			{
				throw new ArgumentException("columnIndex must not be negative");
			}
			
			if (words == null || words.Count == 0)
			{
				throw new ArgumentNullException("words");
			}
			
			foreach (string word in words)
			{
				if (String.IsNullOrEmpty(word))
				{
					throw new ArgumentException("Empty word specified in RecordColumn");
				}
			}
			
			_columnIndex = columnIndex;
			_words = new List<string>(words);
		}
		
		public int ColumnIndex
		{
			get { return _columnIndex; }
		}
		
		public List<string> Words
		{
			get { return _words; }
		}
	}
}
