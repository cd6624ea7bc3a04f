#region Using Directive
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.Common.Resource;

using System.Windows;
#endregion

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Base for extracted fields. Values live in the ModelObject store under string keys, so a
    /// renamed key reads back as a separate value. Only IsValid raises PropertyChanged.
    /// </summary>
    public abstract class BaseField : ModelObject, IField, INotifyPropertyChanged
    {
        #region Constructors
        /// <summary>
        /// The default constructor
        /// </summary>
        protected BaseField(FieldType fieldType)
        {
            this.IsValid = false;
            // Type has a private setter, so the value passed here stays fixed for the life of the
            // field.
            this.Type = fieldType;
        }
        

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        public string Name
        {
            get { return GetValue<string>("Name"); }
            set { SetValue<string>("Name", value); }
        }

        /// <summary>
        /// Gets the <see cref="FieldType"/> of the instance .
        /// </summary>
        public FieldType Type
        {
            get { return GetValue<FieldType>("Type"); }
            private set { SetValue<FieldType>("Type", value); }
        }

        /// <summary>
        /// Get or sets the if the field is Valid.
        /// </summary>
        public bool IsValid
        {
            get { return GetValue<bool>("IsValid"); }
            set
            {
                // The event is raised only when SetValue returns true. Assigning through SetValue
                // alone raises no event.
                if (this.SetValue<bool>("IsValid", value))
                {
                    var handler = this.PropertyChanged;

                    if (handler != null)
                    {
                        handler(this, new PropertyChangedEventArgs("IsValid"));
                    }
                }
            }
        }

        /// <summary>
        /// The ID of the field. Is only used if the field is external to the document. 
        /// </summary>
        public int ID
        {
            get { return GetValue<int>("ID"); }
            set { SetValue<int>("ID", value); }
        }
        /// <summary>
        /// Tag is a plain auto-property and is not kept in the ModelObject store.
        /// </summary>
        public object Tag { get; set; }

        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
