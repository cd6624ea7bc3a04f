/*
 * Records one rectangle on one page (left, top, width, height and page index) as model values
 * stored by key through the base class. All five setters are private, so once the constructor has
 * set a location it cannot be changed from outside.
 */
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a location on a document page and a page index.  Holds a collection of words found in this location.
    /// </summary>
    [ModelObject]
    public class TableItemLocation : ModelObject
    {
        /// <summary>
        /// Stores the arguments without checking them, so a zero or negative width or height is
        /// kept as given.
        /// </summary>
        public TableItemLocation(int left, int top, int width, int height, int pageIndex)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            PageIndex = pageIndex;
        }

        /// <summary>
        /// Each property reads and writes its value under a key equal to its own name, so the
        /// getter and setter strings must stay the same.
        /// </summary>
        public int Top
        {
            get
            {
                return GetValue<int>("Top");
            }
            private set
            {
                SetValue("Top", value);
            }
        }

        public int Left
        {
            get
            {
                return GetValue<int>("Left");
            }
            private set
            {
                SetValue("Left", value);
            }
        }

        public int Width
        {
            get
            {
                return GetValue<int>("Width");
            }
            private set
            {
                SetValue("Width", value);
            }
        }

        public int Height
        {
            get
            {
                return GetValue<int>("Height");
            }
            private set
            {
                SetValue("Height", value);
            }
        }

        public int PageIndex
        {
            get
            {
                return GetValue<int>("PageIndex");
            }
            private set
            {
                SetValue("PageIndex", value);
            }
        }
    }
}
