/*
 * Plain data carriers for matching: internal phrase-level and record/column-level match items,
 * plus public per-column and per-record results grouped into one result set.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	internal class PhraseMatchingItem
	{
		public int PhraseID { get; set; }
		public int WordCount { get; set; }
		public double Similarity { get; set; }
	}
	
	internal class ExpandedPhraseMatchingItem
	{
		public int RecordIndex { get; set; }
		public int ColumnIndex { get; set; }
		public int WordCount { get; set; }
		public double Similarity { get; set; }
	}

	public class ColumnSearchResultItem
	{
		public int ColumnIndex { get; set; }
		public int MatchedWordCount { get; set; }
		public double Similarity { get; set; }
	}

	public class RecordSearchResultItem
	{
		private List<ColumnSearchResultItem> _columnResults;
		
		public RecordSearchResultItem(int capacity)
		{
			_columnResults = new List<ColumnSearchResultItem>(capacity);
		}
		
		/// <summary>
		/// Defaults the column-result capacity to one.
		/// </summary>
		public RecordSearchResultItem() : this(1)
		{
		}
		
		/// <summary>
		/// Returns the live list, so callers add column results straight into it.
		/// </summary>
		public List<ColumnSearchResultItem> ColumnResults
		{
			get { return _columnResults; }
		}

		public int RecordIndex { get; set; }
		public int ExternalRecordID { get; set; }
		public int MatchedColumnCount { get; set; }
		public double Similarity { get; set; }
	}

	public class RecordSearchResult
	{
		private List<RecordSearchResultItem> _resultItems;
		
		public RecordSearchResult()
		{
			_resultItems = new List<RecordSearchResultItem>();
		}
		
		/// <summary>
		/// Keeps the given list itself rather than a copy, so later changes to that list show
		/// through ResultItems.
		/// </summary>
		public RecordSearchResult(List<RecordSearchResultItem> resultItems)
		{
			_resultItems = resultItems;
		}
		
		public List<RecordSearchResultItem> ResultItems
		{
			get { return _resultItems; }
		}
	}
}
