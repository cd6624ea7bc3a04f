#region Using Directive
using System;
using System.Collections.Generic;
using System.Linq;
using Alnonex.Tenda.Interface;
using Alnonex.Tenda.Common.Log;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.Common.Resource;
using Alnonex.Tenda.Extraction;

using System.Windows;
#endregion

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// A field located by page and pixel rectangle, holding the OCR text read from that area.
    /// </summary>
    public class SimpleField : BaseField, IFormattableField
    {
        #region Constructors
        /// <summary>
        /// The default constructor.
        /// </summary>
        public SimpleField()
            : base(FieldType.SimpleField)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The OCR from the area of interest.
        /// </summary>
        public string Text
        {
            get { return GetValue<string>("Text"); }
            set { SetValue<string>("Text", value); }
        }
        /// <summary>
        /// The page of interest in the documennt.
        /// </summary>
        public int PageIndex
        {
            get { return GetValue<int>("PageIndex"); }
            set { SetValue<int>("PageIndex", value); }
        }
        /// <summary>
        /// The top of the field of interest.
        /// </summary>
        public int Top
        {
            get { return GetValue<int>("Top"); }
            set { SetValue<int>("Top", value); }
        }
        /// <summary>
        /// The left of the field of interest.
        /// </summary>
        public int Left
        {
            get { return GetValue<int>("Left"); }
            set { SetValue<int>("Left", value); }
        }
        /// <summary>
        /// The width of the field of interest.
        /// </summary>
        public int Width
        {
            get { return GetValue<int>("Width"); }
            set { SetValue<int>("Width", value); }
        }
        /// <summary>
        /// The height of the field of interest.
        /// </summary>
        public int Height
        {
            get { return GetValue<int>("Height"); }
            set { SetValue<int>("Height", value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Converts the current object to a rectange.
        /// </summary>
        /// <returns>Returns a rectange that matches the current object.</returns>
        public Rect AsRect()
        {
            // Rect takes x, y, width, height, so Left comes before Top. Left=10, Top=20,
            // Width=100, Height=30 gives x 10..110, y 20..50. A negative Width or Height makes
            // Rect throw ArgumentException.
            Rect rect = new Rect(Left, Top, Width, Height);
            return rect;
        }

        /// <summary>
        /// Resets all the properties to it defalult values.
        /// </summary>
        public void Clear()
        {
            // Name, ID, Tag and IsFormatted are left unchanged. Setting IsValid to false raises
            // PropertyChanged only when SetValue returns true.
            Text = null;
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
            PageIndex = 0;
            IsValid = false;
        }

        /// <summary>
        /// Copies all the properties of the current field to another specified instance of a field.
        /// </summary>
        /// <param name="targetField">The instance with which to copy the properties of the current field to.</param>
        public void CopyTo(SimpleField targetField)
        {
            if (targetField == null)
                throw new ArgumentNullException("targetField");

            // Name, Tag and IsFormatted are not copied, and Type is fixed by the constructor.
            targetField.Left = Left;
            targetField.Top = Top;
            targetField.Width = Width;
            targetField.Height = Height;
            targetField.PageIndex = PageIndex;
            targetField.Text = Text;
            targetField.IsValid = IsValid;
            targetField.ID = ID;
        }

        /// <summary>
        /// Clones the current field.
        /// </summary>
        /// <returns>Returns a field instance containing the same data as 
        /// the current field.</returns>
        public SimpleField Clone()
        {
            SimpleField newField = new SimpleField();
            // Name is set here because CopyTo skips it. IsFormatted and Tag still start at their
            // defaults on the clone.
            newField.Name = Name;
            this.CopyTo(newField);
            return newField;
        }

        /// <summary>
        /// Gets or sets whether or nor the Field has been corrected.
        /// </summary>
        public bool IsFormatted
        {
            get { return GetValue<bool>("IsFormatted"); }
            set { SetValue<bool>("IsFormatted", value); }
        }
        #endregion

    }
}
