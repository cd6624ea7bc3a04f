using System;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Specifies the role an entity type plays in a schema.  Used  when mapping derived 
	/// field results to entity types.
	/// </summary>
	public class EntityRole
	{
		private String _name;
		private Int32 _id;
		private Boolean _isLoading;
		
		public EntityRole(String name, Int32 id)
		{
			_name = name;
			_id = id;
			_isLoading = false;
		}
		
		/// <summary>
		/// Used for deserialization: it leaves ID settable exactly once.
		/// </summary>
		internal EntityRole()
		{
			_isLoading = true;
		}

		public String Name
		{
			get { return _name; }
			set { _name = value; }
		}
		
		public Int32 ID
		{
			get { return _id; }
			set 
			{
				// Any later set throws ArgumentException, as does any set on an instance built
				// with a name and id.
				if (true == _isLoading)
				{
					_id = value;
					_isLoading = false;
				}
				else
				{
					throw new System.ArgumentException("This setter can only be used for deserialization.");
				}
			}
		}
	}
}
