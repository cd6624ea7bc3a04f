/*
 * Stores records in an append-only list of value items, where a record's index is its position in
 * the list. Each item pairs the record's column flags with its external ID.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia.Matching
{
	/// <summary>
	/// A struct, so GetRecord returns a copy.
	/// </summary>
	internal struct RecordStoreItem
	{
		private int _columnFlags;
		private int _externalRecordID;
		
		/// <summary>
		/// The second argument is stored as ExternalRecordID; AddRecord passes its own arguments in
		/// swapped order to match this.
		/// </summary>
		public RecordStoreItem(int columnFlags, int externalColumnID)
		{
			_columnFlags = columnFlags;
			_externalRecordID = externalColumnID;
		}
			
		public int ColumnFlags
		{
			get { return _columnFlags; }
		}
		
		public int ExternalRecordID
		{
			get { return _externalRecordID; }
		}
	}
	
    internal class RecordStore
    {
        private List<RecordStoreItem> _recordItems;
        
        public RecordStore()
        {
            _recordItems = new List<RecordStoreItem>();
        }

		/// <summary>
		/// Returns the new record's position, which is the record count before the add.
		/// </summary>
		public int AddRecord(int externalRecordID, int columnFlags)
		{
			int recordIndex = _recordItems.Count;
			RecordStoreItem item = new RecordStoreItem(columnFlags, externalRecordID);
			_recordItems.Add(item);
			return recordIndex;
		}
		
		public void Compress()
		{
			_recordItems.TrimExcess();
		}

        public int GetRecordCount()
        {
            return _recordItems.Count;
        }
        
        public RecordStoreItem GetRecord(int recordIndex)
        {
            return _recordItems[recordIndex];        
        }
	}
}
