/*
 * Collects the matches found for one entity type. With merging on, matches are keyed by external
 * ID: a repeated ID adds its location to the existing match and keeps the highest confidence.
 * Otherwise each call creates a separate match that also carries the role match and keywords.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Taldetro.TextMatching;

using Alnonex.Gavia;

namespace Alnonex.Gavia
{
	class EntityTypeMatches
	{
		private Dictionary<string, EntityMatch> _dictEntityMatches;
		private List<EntityMatch> _listEntityMatches;
		private string _entityTypeName;
		/// <summary>
		/// Chosen at construction; it selects which collection both AddEntityLocation and
		/// EntityMatches use.
		/// </summary>
		private bool _mergeSameExternalID;

		public EntityTypeMatches(string entityTypeName, bool mergeSameExternalID)
		{
			_entityTypeName = entityTypeName;
			_mergeSameExternalID = mergeSameExternalID;
			_dictEntityMatches = new Dictionary<string, EntityMatch>();
			_listEntityMatches = new List<EntityMatch>();
		}

		public string EntityTypeName 
		{
			get
			{
				return _entityTypeName;
			}
		}

		/// <summary>
		/// In merge mode, enumeration follows Dictionary order, which is not guaranteed to be
		/// insertion order.
		/// </summary>
		public IEnumerable<EntityMatch> EntityMatches
		{
			get
			{
				if (_mergeSameExternalID)
				{
					return _dictEntityMatches.Values;
				}
				else
				{
					return _listEntityMatches;
				}
			}
		}

		public void AddEntityLocation(string externalID, string entityText, EntityLocation location, double confidence, EntityRoleMatch roleMatch = null, IList<TextItem> keywords = null, string subfieldName = null)
		{
			EntityMatch entityMatch;

			if (_mergeSameExternalID)
			{
				// In merge mode, roleMatch and keywords are not used, and the subfield name is
				// taken only from the first call for that ID.
				if (!_dictEntityMatches.TryGetValue(externalID, out entityMatch))
				{
					entityMatch = new EntityMatch(entityText, externalID, confidence);
					entityMatch.LocatorSubfieldName = subfieldName;
					_dictEntityMatches.Add(externalID, entityMatch);
				}
				else
				{
					// Keeps the larger confidence; for example, 0.6 then 0.8 leaves 0.8, and 0.8
					// then 0.6 also leaves 0.8.
					entityMatch.Confidence = Math.Max(entityMatch.Confidence, confidence);					
				}
				entityMatch.AddEntityLocation(location);
			}
			else
			{
				entityMatch = new EntityMatch(entityText, externalID, confidence);
				entityMatch.AddEntityLocation(location);
				entityMatch.RoleMatch = roleMatch;
				if (keywords != null)
				{
					foreach (TextItem item in keywords)
					{
						// Keywords are appended to the location's own Keywords collection, not to
						// the match.
						location.Keywords.Add(item);
					}
				}
				entityMatch.LocatorSubfieldName = subfieldName;
				_listEntityMatches.Add(entityMatch);			
			}
		}
	}
}
