/*
 * Represents a named subfield tied to the FieldType that owns it, and converts to and from a plain
 * data struct that carries only the name.
 */
using System.Collections.Concurrent;

namespace Alnonex.Gavia
{
    public struct _SubfieldTypeData
    {
        public string Name { get; set; }
    }

    public class SubfieldType
    {
        private string _fieldName;
        private FieldType _ownerFieldType;

        internal SubfieldType(FieldType ownerFieldType, string fieldName)
        {
            _ownerFieldType = ownerFieldType;
            _fieldName = fieldName;
        }

        /// <summary>
        /// The data struct holds no owner, so the caller must supply it here alongside the struct.
        /// </summary>
        internal SubfieldType(FieldType ownerFieldType, _SubfieldTypeData subfieldData)
        {
            _ownerFieldType = ownerFieldType;
            _fieldName = subfieldData.Name;
        }

        /// <summary>
        /// Only Name is written, so rebuilding from this data needs the owner passed in again.
        /// </summary>
        internal _SubfieldTypeData GetSubfieldData()
        {
            _SubfieldTypeData subfieldData = new _SubfieldTypeData()
            {
                Name = this.Name
            };
            return subfieldData;
        }

        public FieldType OwnerFieldType
        {
            get { return _ownerFieldType; }
        }

        public string Name
        {
            get { return _fieldName; }
        }
    }
}
