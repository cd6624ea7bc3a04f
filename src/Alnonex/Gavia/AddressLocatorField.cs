/*
 * Holds one named address field with two settings, whether it is exported and whether it is
 * required, each paired with a flag saying whether that setting may change. Instances are built
 * either directly or from a BinaryReader, and Save writes the same five values in the order that
 * reader consumes them. Both setters silently ignore a write when the matching configurable flag
 * is false.
 */
using System;
using System.IO;

namespace Alnonex.Gavia
{
    public class AddressLocatorField
    {
        private string _name;
        private Boolean _exportField;
        private Boolean _isExportFieldConfigurable;
        private Boolean _isFieldRequired;
        private Boolean _isFieldRequiredConfigurable;

        internal AddressLocatorField(string name, Boolean exportField, Boolean isExportFieldConfigurable, Boolean isFieldRequired, Boolean isFieldRequiredConfigurable)
        {
            this._name = name;

            this._exportField = exportField;
            this._isExportFieldConfigurable = isExportFieldConfigurable;

            this._isFieldRequired = isFieldRequired;
            this._isFieldRequiredConfigurable = isFieldRequiredConfigurable;
        }

        internal AddressLocatorField(BinaryReader binReader, int version)
        {
            // The read order of one string and then four booleans must match Save exactly, or
            // every later value in the stream shifts.
            this._name = binReader.ReadString();

            this._exportField = binReader.ReadBoolean();
            this._isExportFieldConfigurable = binReader.ReadBoolean();

            this._isFieldRequired = binReader.ReadBoolean();
            this._isFieldRequiredConfigurable = binReader.ReadBoolean();
        }

        internal void Save(BinaryWriter binWriter)
        {
            // Write(string) throws on a null name, so a field cannot be saved without a name.
            binWriter.Write(this._name);

            binWriter.Write(this._exportField);
            binWriter.Write(this._isExportFieldConfigurable);

            binWriter.Write(this._isFieldRequired);
            binWriter.Write(this._isFieldRequiredConfigurable);
        }

        public string Name
        {
            get { return _name; }
        }

        public Boolean ExportField
        {
            get { return _exportField; }
            set
            {
                // When the field is not configurable, a set such as ExportField = true leaves the
                // value unchanged and raises no error.
                if (this._isExportFieldConfigurable)
                {
                    this._exportField = value;
                }
            }
        }

        public Boolean IsExportFieldConfigurable { get { return _isExportFieldConfigurable; } }

        public Boolean IsFieldRequired
        {
            get { return _isFieldRequired; }
            set
            {
                // This follows the same rule as ExportField: the write is dropped when the
                // required flag is locked.
                if (this._isFieldRequiredConfigurable)
                {
                    this._isFieldRequired = value;
                }
            }
        }

        public Boolean IsFieldRequiredConfigurable { get { return _isFieldRequiredConfigurable; } }

    }
}
