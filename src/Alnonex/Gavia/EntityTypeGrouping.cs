/*
 * Defines the grouping options of an entity type and a collector of group matches for each entity
 * type. The options class copies its three values to and from a plain data class for persistence.
 * New options start with automatic layout restrictions and minimums of one field and one anchor
 * field per group. EntityTypeGroupMatches gathers EntityGroupMatch objects under one entity type
 * name.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
	public class _EntityTypeGroupingOptionsData
	{
		public GroupLayoutRestrictions LayoutRestrictions { get; set; }
		public Int32 MinimumFieldsPerGroup { get; set; }
		public Int32 MinimumAnchorFieldsPerGroup { get; set; }
	}
	
	public class EntityTypeGroupingOptions
	{
		internal EntityTypeGroupingOptions()
		{
			LayoutRestrictions = GroupLayoutRestrictions.Automatic;
			MinimumFieldsPerGroup = 1;
			MinimumAnchorFieldsPerGroup = 1;
		}
		
		/// <summary>
		/// Copies loaded values as they are, so the defaults of the parameterless constructor do
		/// not apply here.
		/// </summary>
		internal EntityTypeGroupingOptions(_EntityTypeGroupingOptionsData data)
		{
			LayoutRestrictions = data.LayoutRestrictions;
			MinimumFieldsPerGroup = data.MinimumFieldsPerGroup;
			MinimumAnchorFieldsPerGroup = data.MinimumAnchorFieldsPerGroup;
		}
		
		internal _EntityTypeGroupingOptionsData GetData()
		{
			return new _EntityTypeGroupingOptionsData
			{
				LayoutRestrictions = this.LayoutRestrictions,
				MinimumFieldsPerGroup = this.MinimumFieldsPerGroup,
				MinimumAnchorFieldsPerGroup = this.MinimumAnchorFieldsPerGroup
			};
		}
		
		public GroupLayoutRestrictions LayoutRestrictions { get; set; }
		public Int32 MinimumFieldsPerGroup { get; set; }
		public Int32 MinimumAnchorFieldsPerGroup { get; set; }
	}
	
	internal class EntityTypeGroupMatches
	{
		private String _entityTypeName;
		private List<EntityGroupMatch> _groupMatches;
		
		public EntityTypeGroupMatches(String entityTypeName)
		{
			_entityTypeName = entityTypeName;
			_groupMatches = new List<EntityGroupMatch>();
		}
		
		public void AddGroupMatch(EntityGroupMatch groupMatch)
		{
			_groupMatches.Add(groupMatch);
		}
		
		public String EntityTypeName
		{
			get { return _entityTypeName; }
		}
		
		/// <summary>
		/// Exposes the live list, so entries added through it also land in this collector.
		/// </summary>
		public IList<EntityGroupMatch> GroupMatches
		{
			get { return _groupMatches; }
		}
	}
}
