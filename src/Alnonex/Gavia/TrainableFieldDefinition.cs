/*
 * Plain data struct for a trainable field definition; both lists are null until assigned.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    public struct _TrainableFieldDefinitionData
    {
        public string Name { get; set; }
        public List<string> FieldNames { get; set; }
        public List<string> DictionaryNames { get; set; }
        public string NETaggerMethodName { get; set; }
    }
}
