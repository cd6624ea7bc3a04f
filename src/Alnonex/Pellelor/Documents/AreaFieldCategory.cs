/*
 * Presents a category of multi-column areas through the plain FieldCategory interface by turning
 * each AreaField into one Field.
 */
using System.Collections.Generic;
using System.Linq;


namespace Alnonex.Pellelor.Documents
{
	public class AreaFieldCategory : FieldCategory
	{
		IList<AreaField> _fields;
		IList<Field> _fakeFields;

		public AreaFieldCategory( string categoryName,
			IList<AreaField> fields )
			: base( categoryName, null )
		{
			_fields = fields;
		}


		public override IList<Field> Fields
		{
			get
			{
				// The flat list is built on first read and then reused, so later changes to the
				// area list are not reflected.
				if( _fakeFields == null )
				{
					// Each area needs at least one column, since First and Min throw on an empty
					// list. Columns at 0.9 and 0.7 give a confidence of 0.7, and the locations of
					// all columns are joined.
					_fakeFields = _fields.Select( f =>
						new Field(
							f.Text,
							f.Columns.First().SourceEntityType,
							f.Columns.Min( c => c.Confidence ),
							f.Columns.SelectMany( c => c.Locations ).ToList() ) )
						.ToList();
				}
				return _fakeFields;
			}
		}


		public IList<AreaField> AreaFields
		{
			get
			{
				return _fields;
			}
		}
	}
}
