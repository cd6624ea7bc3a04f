/*
 * Serializable data for a format definition: a name, an entity format and its format strings.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
	public struct _FormatDefinitionData
	{
		private String _name;
		
		public EntityFormat EntityFormat;
		public List<String> Formats;
		
		public String Name 
		{ 
			get { return _name; }
			set { _name = value; }
		}
	}
}
