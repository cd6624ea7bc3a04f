/*
 * Groups fields under a category name; Fields is virtual so AreaFieldCategory can compute it, and
 * IsArea is a flag set apart from construction.
 */
using System;
using System.Collections.Generic;


namespace Alnonex.Pellelor.Documents
{
	public class FieldCategory
	{
		IList<Field> _fields;
		String _categoryName;

		public FieldCategory( string categoryName,
			IList<Field> fields )
		{
			_categoryName = categoryName;
			_fields = fields;
		}


		public virtual IList<Field> Fields
		{
			get
			{
				return _fields;
			}
		}


		public string CategoryName
		{
			get
			{
				return _categoryName;
			}
		}


		public bool IsArea { get; set; }
	}
}
