/*
 * Maps a field result to an entity type and to a role, given by role schema name and role name,
 * with a data struct that round-trips the three strings for persistence. All three are settable
 * because FieldType rewrites them in place when a referenced role, schema or entity type is
 * renamed or removed.
 */
using System;

namespace Alnonex.Gavia
{
	public struct _FieldResultMappingData
	{
		public String EntityTypeName { get; set; }
		public String RoleSchemaName { get; set; }
		public String RoleName { get; set; }
	}
	
	public class FieldResultMapping
	{
		private string _entityTypeName;
		private string _roleSchemaName;
		private string _roleName;
		
		public FieldResultMapping(string entityTypeName, string roleSchemaName, string roleName)
		{
			_entityTypeName   = entityTypeName;
			_roleSchemaName   = roleSchemaName;
			_roleName         = roleName;
		}
		
		internal FieldResultMapping(_FieldResultMappingData data)
		{
			_entityTypeName   = data.EntityTypeName;
			_roleSchemaName   = data.RoleSchemaName;
			_roleName         = data.RoleName;
		}
		
		internal _FieldResultMappingData GetFieldResultMappingData()
		{
			return new _FieldResultMappingData
			{
				EntityTypeName = this._entityTypeName,
				RoleSchemaName = this._roleSchemaName,
				RoleName       = this._roleName
			};
		}
		
		public String EntityTypeName
		{
			get { return _entityTypeName; }
			set { _entityTypeName = value; }
		}
		
		public String RoleSchemaName
		{
			get { return _roleSchemaName; }
			set { _roleSchemaName = value; }
		}
		
		public String RoleName
		{
			get { return _roleName; }
			set { _roleName = value; }
		}
	}
}
