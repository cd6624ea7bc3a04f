/*
 * Holds one input source of an entity group: a subfield name, an anchor flag and a list of field
 * result mappings, owned by an entity type. The plain data class carries the same values for
 * persistence. One constructor rebuilds the object from that data, and GetInputSourceData writes
 * it back, converting each mapping through FieldResultMapping's data struct. Callers see the
 * mappings only through a read-only view, so all changes go through the add and remove methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Persisted form of an input source; FieldResultMappings may be null on load and is then
	/// treated as empty.
	/// </summary>
	public class _EntityGroupInputSourceData
	{
		public string SubfieldName { get; set; }
		public bool IsAnchorField { get; set; }
		public List<_FieldResultMappingData> FieldResultMappings { get; set; }
	}
	
	public class EntityGroupInputSource
	{
		private EntityType _ownerEntityType;
		private string _subfieldName;
		private bool _isAnchorField;
		private ObservableCollection<FieldResultMapping> _fieldResultMappings;
		/// <summary>
		/// The read-only wrapper tracks the inner collection, so additions and removals made here
		/// show up in FieldResultMappings and raise its change notifications.
		/// </summary>
		private ReadOnlyObservableCollection<FieldResultMapping> _readonlyFieldResultMappings;
		
		internal EntityGroupInputSource(EntityType owner, string name)
		{
			_ownerEntityType = owner;
			_subfieldName = name;
			_fieldResultMappings = new ObservableCollection<FieldResultMapping>();
			_readonlyFieldResultMappings = new ReadOnlyObservableCollection<FieldResultMapping>(_fieldResultMappings);
		}
		
		internal EntityGroupInputSource(EntityType owner, _EntityGroupInputSourceData data)
		{
			_ownerEntityType = owner;
			_subfieldName = data.SubfieldName;
			_isAnchorField = data.IsAnchorField;
			
			_fieldResultMappings = new ObservableCollection<FieldResultMapping>();
			_readonlyFieldResultMappings = new ReadOnlyObservableCollection<FieldResultMapping>(_fieldResultMappings);
			
			// A null mapping list in loaded data leaves the source with no mappings rather than
			// failing.
			if (data.FieldResultMappings != null)
			{
				foreach (_FieldResultMappingData mappingData in data.FieldResultMappings)
				{
					_fieldResultMappings.Add(new FieldResultMapping(mappingData));
				}
			}
		}
		
		internal _EntityGroupInputSourceData GetInputSourceData()
		{
			_EntityGroupInputSourceData retVal = new _EntityGroupInputSourceData();
			
			retVal.SubfieldName = _subfieldName;
			retVal.IsAnchorField = _isAnchorField;
			
			// A list is always written, even when there are no mappings, so the saved data never
			// carries null here.
			retVal.FieldResultMappings = new List<_FieldResultMappingData>();
			foreach (FieldResultMapping fieldResMapping1 in _fieldResultMappings)
			{
				retVal.FieldResultMappings.Add(fieldResMapping1.GetFieldResultMappingData());
			}
			
			return retVal;
		}
		
		public string Name
		{
			get { return _subfieldName; }
			internal set { _subfieldName = value; }
		}
		
		public bool IsAnchorField
		{
			get { return _isAnchorField; }
			set { _isAnchorField = value; }
		}
		
		public ReadOnlyObservableCollection<FieldResultMapping> FieldResultMappings
		{
			get { return _readonlyFieldResultMappings; }
		}
		
		public void AddFieldResultMapping(FieldResultMapping fieldResMapping)
		{
			_fieldResultMappings.Add(fieldResMapping);
		}
		
		/// <summary>
		/// Removes the first matching mapping; an item not in the list leaves the list unchanged.
		/// </summary>
		public void RemoveFieldResultMapping(FieldResultMapping itemToDelete)
		{
			_fieldResultMappings.Remove(itemToDelete);
		}
		
		/// <summary>
		/// RemoveAt throws ArgumentOutOfRangeException when the index is outside 0 to Count-1.
		/// </summary>
		public void RemoveFieldResultMappingAt(Int32 indexToDelete)
		{
			_fieldResultMappings.RemoveAt(indexToDelete);
		}
	}
}
