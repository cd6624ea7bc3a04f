/*
 * Records one matched entity group. Its text, location and confidence are fixed at construction,
 * subfield matches are appended one by one, and a locator subfield name is set afterwards.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
	internal class EntityGroupMatch
	{
		private List<EntityGroupSubFieldMatch> _subfieldMatches;
		private EntityLocation _groupLocation;
		private Double _confidence;
		private String _entityText;
		private String _locatorSubfieldName;
		
		public EntityGroupMatch(String text, EntityLocation groupLocation, 
			Double confidence)
		{
			_confidence = confidence;
			_groupLocation = groupLocation;
			_entityText = text;
			
			_subfieldMatches = new List<EntityGroupSubFieldMatch>();
		}
		
		public void AddSubfieldMatch(EntityGroupSubFieldMatch subfieldMatch)
		{
			_subfieldMatches.Add(subfieldMatch);
		}
		
		/// <summary>
		/// Returns the live list, not a copy, so callers can change the matches held here.
		/// </summary>
		public List<EntityGroupSubFieldMatch> SubfieldMatches
		{
			get { return _subfieldMatches; }
		}
		
		public Double Confidence
		{
			get { return _confidence; }
		}
		
		public String Text
		{
			get { return _entityText; }
		}
		
		public EntityLocation GroupLocation
		{
			get { return _groupLocation; }
		}
		
		public String LocatorSubfieldName
		{
			get { return _locatorSubfieldName; }
			// Left null until a caller assigns it; the constructor does not set it.
			set { _locatorSubfieldName = value; }
		}
	}
}
