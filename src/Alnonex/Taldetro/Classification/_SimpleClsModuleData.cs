using System;
using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
    [CLSCompliant(false)]
    public struct _SimpleClsModuleData
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double AbsThreshold { get; set; }
        public double RelThreshold { get; set; }
        public string ClassifierTypeName { get; set; }
        /// <summary>
        /// Copies of this struct share the same MappingList and SeparationClassifierIDs instances.
        /// </summary>
        public System.Collections.ObjectModel.Collection<IdMappingItem> MappingList { get; set; }
        public string SeparationClassifierTypename { get; set; }
        public List<int> SeparationClassifierIDs { get; set; }
        /// <summary>
        /// Nullable, so an unset mapping type differs from every enum value.
        /// </summary>
        public IDMappingType? IDMapping { get; set; }
    }
}
