/*
 * Holds one recognized area value: its text, a confidence, and the per-column Field entries that
 * AreaFieldCategory merges into a single flat Field.
 */
using System.Collections.Generic;


namespace Alnonex.Pellelor.Documents
{
	public class AreaField
	{
		double _confidence;
		string _text;
		IList<Field> _areaColumns;


		public AreaField( string text,
			double confidence,
			IList<Field> areaColumns )
		{
			_text = text;
			_confidence = confidence;
			_areaColumns = areaColumns;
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

		public IList<Field> Columns
		{
			get
			{
				return _areaColumns;
			}
		}

	}
}
