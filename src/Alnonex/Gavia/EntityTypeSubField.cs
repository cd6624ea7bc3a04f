/*
 * Represents a named subfield of an entity type and its persisted form, which keeps only the name;
 * the owning entity type is not saved and must be passed in again when the subfield is rebuilt
 * from data.
 */
namespace Alnonex.Gavia
{
	public struct _EntityTypeSubFieldData
	{
		public string Name { get; set; }
	}
	
	public class EntityTypeSubField
	{
		private string _fieldName;
		private EntityType _ownerEntityType;
		
		internal EntityTypeSubField(EntityType ownerEntityType, 
			string fieldName)
		{
			_ownerEntityType = ownerEntityType;
			_fieldName = fieldName;
		}

		internal EntityTypeSubField(EntityType ownerEntityType, 
			_EntityTypeSubFieldData subfieldData)
		{
			_ownerEntityType = ownerEntityType;
			_fieldName = subfieldData.Name;
		}
		
		internal _EntityTypeSubFieldData GetSubfieldData()
		{
			return new _EntityTypeSubFieldData
			{
				Name = this.Name
			};
		}
		
		public EntityType OwnerEntityType
		{
			get { return _ownerEntityType; }
		}
		
		public string Name
		{
			get { return _fieldName; }
		}
	}
}
