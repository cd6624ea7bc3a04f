/*
 * Describes one extracted value: its text, the entity type it came from, a confidence and the
 * places it was found. Name is the only member that can change after construction.
 */
using System.Collections.Generic;

namespace Alnonex.Pellelor.Documents
{
	public class Field
	{
		string _sourceEntityType;
		double _confidence;
		string _text;
		IList<FieldLocation> _locations;


		public Field( string text,
			string sourceEntityType,
			double confidence,
			IList<FieldLocation> locations )
		{
			_text = text;
			_sourceEntityType = sourceEntityType;
			_confidence = confidence;
			_locations = locations;
		}


		public double Confidence
		{
			get
			{
				return _confidence;
			}
		}

		public string Text
		{
			get
			{
				return _text;
			}
		}

		public string SourceEntityType
		{
			get
			{
				return _sourceEntityType;
			}
		}

		public IList<FieldLocation> Locations
		{
			get
			{
				return _locations;
			}
		}

		public string Name { get; set; }
	}
}
