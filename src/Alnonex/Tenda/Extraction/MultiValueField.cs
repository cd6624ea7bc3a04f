using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Alnonex.Tenda.Common;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.Common.Configuration;
using Alnonex.Tenda.Extraction.Util;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Field to describe an extraction field with multiple simple values
    /// </summary>
    public class MultiValueField : BaseField
    {
        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiValueField">MultiValueField</see> class.
        /// </summary>
        public MultiValueField()
            : base(FieldType.MultiValueField)
        {
            // The storage converter is registered before InternalFields is first assigned, so the
            // ordered dictionary is stored inline (not binary, external or delayed) from its first
            // SetValue on.
            SetAttributeForProperty(
                "InternalFields",
                new StorageConverterAttribute(typeof(OrderedDictionaryModelObjectStorageConverter))
                {
                    IsBinary = false,
                    IsExternal = false,
                    IsDelayed = false
                });
            InternalFields = new OrderedDictionary();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiValueField">MultiValueField</see> class.
        /// </summary>
        public MultiValueField(IEnumerable<SimpleField> subFields)
            : this()
        {
            if (subFields == null)
            {
                throw new ArgumentNullException("subFields");
            }
            foreach (var subField in subFields)
            {
                // Sub-fields keep their enumeration order. A duplicate Name makes
                // OrderedDictionary.Add throw ArgumentException, and a null Name throws
                // ArgumentNullException.
                InternalFields.Add(subField.Name, subField);
            }
        }

        #endregion constructor

        #region methods

        /// <summary>
        /// Sets the subfields of this user field as a list.
        /// </summary>
        /// <param name="subFields">The user fields.</param>
        public void SetSubFields(IEnumerable<SimpleField> subFields)
        {
            if (subFields == null)
            {
                throw new ArgumentNullException("subFields");
            }
            // The dictionary is cleared before anything is added. If a duplicate name throws
            // partway through, only the sub-fields added before it remain.
            InternalFields.Clear();
            foreach (var subField in subFields)
            {
                InternalFields.Add(subField.Name, subField);
            }
        }

        #endregion methods

        #region properties

        /// <summary>
        /// The sub-fields of this user field.
        /// </summary>
        /// <value>The user fields.</value>
        internal OrderedDictionary InternalFields
        {
            get
            {
                return GetValue<OrderedDictionary>("InternalFields");
            }
            set
            {
                // The read-only view is rebuilt only when SetValue returns true.
                if (SetValue("InternalFields", value))
                {
                    RebuildReadOnlySubFields(value);
                }
            }
        }

        OrderedDictionary _readOnlySubFieldsBuiltOn;
        ReadOnlyOrderedDictionary<string, SimpleField> _readOnlySubFields;
        private void RebuildReadOnlySubFields(OrderedDictionary value)
        {
            _readOnlySubFieldsBuiltOn = value;
            if (value != null)
            {
                _readOnlySubFields = new ReadOnlyOrderedDictionary<string, SimpleField>(value);
            }
            else
            {
                _readOnlySubFields = null;
            }
        }

        /// <summary>
        /// The sub-fields of this user field.
        /// </summary>
        /// <value>The user fields.</value>
        public ReadOnlyOrderedDictionary<string, SimpleField> SubFields
        {
            get
            {
                // Lazily rebuild if needed
                if ((_readOnlySubFields == null && InternalFields != null)
                    || _readOnlySubFieldsBuiltOn != InternalFields)
                {
                    RebuildReadOnlySubFields(InternalFields);
                }
                return _readOnlySubFields;
            }
        }

        #endregion properties

        #region IField

        /// <summary>
        /// Clears the values of this field.
        /// </summary>
        public void Clear()
        {
            // The sub-fields stay in place and only their values are cleared. This throws when
            // InternalFields is null, because SubFields is then null.
            foreach (SimpleField field in SubFields.Values)
            {
                field.Clear();
            }
        }

        #endregion IField

        #region ICopyable

        /// <summary>
        /// Copies the values of this MultiValueField to the target.
        /// </summary>
        /// <param name="targetField">The type of the target field.</param>
        public void CopyTo(MultiValueField targetField)
        {
            if (targetField == null)
            {
                throw new ArgumentNullException("targetField");
            }
            // Each sub-field is cloned, so source and target never share SimpleField instances.
            // The target's existing sub-fields are replaced, and its ID is overwritten.
            List<SimpleField> list = new List<SimpleField>(SubFields.Count);
            foreach(var field in SubFields.Values) {
                list.Add(field.Clone());
            }
            targetField.SetSubFields(list);
            targetField.ID = this.ID;
        }

        #endregion ICopyable
    }
}
