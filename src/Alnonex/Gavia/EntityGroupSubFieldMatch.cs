/*
 * Records the text, subfield name and location found for one subfield within a group match; all
 * three are set once in the constructor and only read afterwards.
 */
using System;

namespace Alnonex.Gavia
{
	internal class EntityGroupSubFieldMatch
	{
		private EntityLocation _entityLocation;
		private String _entityText;
		private String _subfieldName;
		
		public EntityGroupSubFieldMatch(String text, String subfieldName, 
			EntityLocation entityLocation)
		{
			_entityText = text;
			_subfieldName = subfieldName;
			_entityLocation = entityLocation;
		}
		
		public String EntityText
		{
			get { return _entityText; }
		}
		
		public String SubfieldName
		{
			get { return _subfieldName; }
		}
		
		public EntityLocation Location
		{
			get { return _entityLocation; }
		}
	}
}
