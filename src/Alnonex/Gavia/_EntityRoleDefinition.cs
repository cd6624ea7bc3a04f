/*
 * Groups the settings of one entity role schema as a plain value type: its names, internal name
 * and Guid, the list of EntityRole entries with a default role name, detection-method options, and
 * page limits including optional start and end page counts. Copying the struct shares the Roles
 * list rather than duplicating it.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    public struct _EntityRoleDefinitionData
    {
        #region EntityRoleDefinition Properties

        public string Name { get; set; }
        public bool IsDerived { get; set; }

        /// <summary>
        /// Roles in this schema
        /// </summary>
        public List<EntityRole> Roles { get; set; }

        public string DefaultRoleName { get; set; } 

        public bool IsPolaritySchema { get; set; }
        public string EntityRoleDetectionMethodName { get; set; }
        public bool UseParentRoleDetection { get; set; }

        public string DefaultEntityType { get; set; }
        public string InternalName { get; set; }

        public Guid Guid { get; set; }
        public bool AggregateTrainset { get; set; }

        public bool UseParentPageLimitation { get; set; }
        public int PageLimitation { get; set; }

        public int? StartPagesCount { get; set; }
        public int? EndPagesCount { get; set; }

        #endregion

    }
}
