using System.Collections.Generic;
using Alnonex.Gavia.Data;
using Alnonex.Gavia.Document;
using Alnonex.Gavia.Interfaces;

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
