using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using Alnonex.Tenda.Common.Model;
using Taldetro.Image;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a cell within a table.  Can have multiple words, PageIndex, and rectangle.
    /// </summary>
    [ModelObject(Version = 3)]
    public class TableCell : ModelObject, INotifyPropertyChanged, Alnonex.Tenda.Interface.IFormattableField
    {
        /// <summary>  
        /// The Words making up this TableCell.  INVARIANT: Words in this list always have the same PageIndex.
        /// </summary>
        private List<Word> _words;

        /// <summary>
        /// Creates a new TableCell
        /// </summary>
        public TableCell()
        {
            // Cells start valid, unlike TableRow, which starts invalid. AdditionalLocations starts
            // empty so callers can add to it without a null check.
            IsValid = true;
            AdditionalLocations = new List<TableItemLocation>();
        }

        /// <summary>
        /// The value found in the nodeset.
        /// </summary>
        public string Text
        {
            get
            {
                return GetValue<string>("Text");
            }
            set
            {
                // PropertyChanged fires only when SetValue reports a change. Text and IsValid are
                // the only TableCell properties that raise it.
                if (SetValue("Text", value))
                {
                    var changed = PropertyChanged;
                    if (changed != null)
                    {
                        changed(this, new PropertyChangedEventArgs("Text"));
                    }
                }
            }
        }

        /// <summary>
        /// The index of the page that this cell starts on
        /// </summary>
        [ValidationProperty]
        public int PageIndex
        {
            get
            {
                return GetValue<int>("PageIndex");
            }
            internal set
            {
                SetValue("PageIndex", value);
            }
        }

        /// <summary>
        /// The top of the bounding rectangle of the cell's text on its starting page, according to the lower right corner of the page.
        /// </summary>
        [ValidationProperty]
        public int Top
        {
            get
            {
                return GetValue<int>("Top");
            }
            set
            {
                SetValue("Top", value);
            }
        }

        /// <summary>
        /// The left of the bounding rectangle of the cell's text on its starting page, according to the lower right corner of the page.
        /// </summary>
        [ValidationProperty]
        public int Left
        {
            get
            {
                return GetValue<int>("Left");
            }
            set
            {
                SetValue("Left", value);
            }
        }

        /// <summary>
        /// The width of the bounding rectangle of the cell's text on its starting page.
        /// </summary>
        [ValidationProperty(GreaterThan = 0)]
        public int Width
        {
            get
            {
                return GetValue<int>("Width");
            }
            set
            {
                SetValue("Width", value);
            }
        }

        /// <summary>
        /// The height of the bounding rectangle of the cell's text on its starting page.
        /// </summary>
        [ValidationProperty(GreaterThan = 0)]
        public int Height
        {
            get
            {
                return GetValue<int>("Height");
            }
            set
            {
                SetValue("Height", value);
            }
        }

        [ValidationProperty]
        public bool IsValid
        {
            get
            {
                return GetValue<bool>("IsValid");
            }
            set
            {
                if (SetValue("IsValid", value))
                {
                    var changed = PropertyChanged;
                    if (changed != null)
                    {
                        changed(this, new PropertyChangedEventArgs("IsValid"));
                    }
                }
            }
        }

        /// <summary>
        /// Indicates whether the text of this cell has been formatted.
        /// </summary>
        public bool IsFormatted
        {
            get
            {
                return GetValue<bool>("IsFormatted");
            }
            set
            {
                SetValue("IsFormatted", value);
            }
        }

        /// <summary>
        /// Provides access to the Words in this TableCell.
        /// </summary>
        public IList<Word> Words
        {
            get
            {
                return _words;
            }
        }

        /// <summary>
        /// Provides access to a collection of word location objects for any words outside of the rectangle defined by the above values.
        /// </summary>
        [ValidationProperty(IsSubCollection = true)]
        public IList<TableItemLocation> AdditionalLocations
        {
            get
            {
                return GetValue<List<TableItemLocation>>("AdditionalLocations");
            }
            private set
            {
                SetValue("AdditionalLocations", value);
            }
        }

        /// <summary>
        /// Adds new words to this cell and updates bounding box + respective fields.
        /// </summary>
        /// <param name="words">Words to add</param>
        public void AddWords(IList<Word> words)
        {
            if (words == null)
            {
                throw new ArgumentNullException("words");
            }

            if (words.Count == 0)
            {
                return;
            }

            // Words stays null until the first non-empty AddWords or a ClearWords call. The words
            // are not checked against PageIndex, so callers must keep them on one page.
            if (_words == null)
            {
                _words = new List<Word>(words);
            }
            else
            {
                _words.AddRange(words);
            }

            // New bounding box values
            int newLeft = Left;
            int newTop = Top;
            int rightBound = Left + Width;
            int bottomBound = Top + Height;

            // A zero width or height marks an empty box, so the merge starts from sentinels
            // instead of the 0,0 origin. Example: an empty cell plus words (10,20,30,5) and
            // (50,18,20,10) gives Left 10, Top 18, Width 60, Height 10.
            if (Width == 0 || Height == 0)
            {
                newLeft = Int32.MaxValue;
                newTop = Int32.MaxValue;
                rightBound = Int32.MinValue;
                bottomBound = Int32.MinValue;
            }

            // New words are joined to the existing Text with single spaces, and a non-empty Text
            // also gets a space before the first new word. A null Text starts an empty builder.
            StringBuilder newTextBuilder = new StringBuilder(Text);
            foreach (var word in words)
            {      
                newLeft = Math.Min(newLeft, word.Left);
                newTop = Math.Min(newTop, word.Top);
                rightBound = Math.Max(rightBound, word.Left + word.Width);
                bottomBound = Math.Max(bottomBound, word.Top + word.Height);

                if (newTextBuilder.Length > 0)
                {
                    newTextBuilder.Append(" ");
                }

                newTextBuilder.Append(word.Text);
            }
            
            // Text is set before the box, so PropertyChanged for Text is raised while Left, Top,
            // Width and Height still hold the old values.
            Text = newTextBuilder.ToString();
            
            //update the bounding box.
            Left = newLeft;
            Top = newTop;
            Width = rightBound - newLeft;
            Height = bottomBound - newTop;
        }

        /// <summary>
        /// Copies the contents of this cell to the target cell.
        /// </summary>
        public void CopyTo(TableCell targetCell)
        {
            if (targetCell == null)
            {
                throw new ArgumentNullException("targetCell");
            }

            // Words, IsValid and IsFormatted are not copied, so the target keeps its own.
            targetCell.Left = Left;
            targetCell.Top = Top;
            targetCell.Width = Width;
            targetCell.Height = Height;
            targetCell.PageIndex = PageIndex;
            targetCell.Text = Text;

            // Clear first so the target ends with exactly this cell's locations rather than a
            // union. The same TableItemLocation instances are added, so both cells share them.
            targetCell.AdditionalLocations.Clear();

            foreach (var additionalLocation in AdditionalLocations)
            {
                targetCell.AdditionalLocations.Add(additionalLocation);
            }
        }

        /// <summary>
        /// Clears all of the words and resets the text, bounding box, and fields.
        /// </summary>
        public void ClearWords()
        {
            // Words becomes an empty list, not null. AdditionalLocations, PageIndex, IsValid and
            // IsFormatted are left as they are.
            _words = new List<Word>();
            Text = string.Empty;
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
        }
        
        /// <summary>
        /// Converts the bounding box of the table cell into a System.Windows.Rect object
        /// </summary>
        /// <returns>a System.Windows.Rect representing this table cell's bounding box</returns>
        public Rect AsRect()
        {
            // Rect throws ArgumentException for a negative Width or Height, so a cell with a
            // negative size cannot be converted.
            return new Rect(Left, Top, Width, Height);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
