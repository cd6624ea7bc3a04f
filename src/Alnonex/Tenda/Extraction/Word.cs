/*
 * Holds one OCR word: its text and its bounding box as found in the original image, plus deskewed
 * coordinates derived from the owning page. The four deskewed properties share one cache.
 * CalculateDeskewedValues fills it on the first read of any of them, rotating the box corners with
 * RotatePoint by the page's negative skew angle. The class also turns words into System.Windows
 * Rect values, one word at a time or as the bounding box of a list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Defines word found by OCR engine
    /// </summary>
    public class Word : ModelObject
    {
        /// <summary>
        /// Page that owns this word
        /// </summary>
        /// <value>The owner page.</value>
        public Page OwnerPage
        {
            get { return _ownerPage; }
            internal set { _ownerPage = value; }
        }
        /// <summary>
        /// Set only from within the assembly. While it stays null, the deskewed values equal the
        /// original ones.
        /// </summary>
        private Page _ownerPage = null;
        /// <summary>
        /// Original word text
        /// </summary>
        public string Text { get; private set; }
        /// <summary>
        /// Original Top coordinates in image (before deskew operation)
        /// </summary>
        public int Top { get; private set; }
        /// <summary>
        /// Original Left coordinates in image (before deskew operation)
        /// </summary>
        public int Left { get; private set; }
        /// <summary>
        /// Original Width in image (before deskew operation)
        /// </summary>
        public int Width { get; private set; }
        /// <summary>
        /// Original Height in image (before deskew operation)
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Deskewed values calculated on demand
        /// </summary>
        private int _deskewedLeft;
        private int _deskewedTop;
        private int _deskewedWidth;
        private int _deskewedHeight;
        /// <summary>
        /// False until the first deskewed property is read. After that the cached values are kept,
        /// so a later change to OwnerPage or its SkewAngle does not update them.
        /// </summary>
        private bool _hasDeskewedValues;


        /// <summary>
        /// Rotats x,y point by angle alfa
        /// </summary>
        /// <param name="ox">origin x</param>
        /// <param name="oy">origin y</param>
        /// <param name="x">point x</param>
        /// <param name="y">point y</param>
        /// <param name="alfa">angle alfa in radians</param>
        private static void RotatePoint(int ox, int oy, ref int x, ref int y, double alfa)
        {
            // Standard rotation about (ox, oy), with results rounded to the nearest integer. For
            // origin (0, 0), point (100, 0) and alfa of π/2, x becomes 0 and y becomes 100.
            var x1 = System.Math.Cos(alfa) * (x - ox) - System.Math.Sin(alfa) * (y - oy) + ox;
            var y1 = System.Math.Sin(alfa) * (x - ox) + System.Math.Cos(alfa) * (y - oy) + oy;
            x = (int)System.Math.Round(x1);
            y = (int)System.Math.Round(y1);
        }
        /// <summary>
        /// Lazy calculates deskewed value
        /// </summary>
        private void CalculateDeskewedValues()
        {
            if (_ownerPage != null)
            {
                int ox, oy;
                int x1 = Left;
                int y1 = Top;
                int x2 = Left + Width;
                int y2 = Top + Height;

                // A negative skew angle rotates about the page's top-left corner; any other angle
                // rotates about its top-right corner at PixelWidth. The angle is used in radians.
                if (_ownerPage.SkewAngle < 0)
                {
                    ox = 0;
                    oy = 0;
                }
                else
                {
                    ox = _ownerPage.PixelWidth;
                    oy = 0;
                }

                // Only the top-left and bottom-right corners are rotated, so width and height come
                // from the rotated corners and can differ from the originals. Box (0, 0, 100, 10)
                // with SkewAngle -0.01 gives corners (0, 0) and (100, 11), so the deskewed width
                // is 100 and the height is 11.
                RotatePoint(ox, oy, ref x1, ref y1, -_ownerPage.SkewAngle);
                RotatePoint(ox, oy, ref x2, ref y2, -_ownerPage.SkewAngle);

                _deskewedLeft = x1;
                _deskewedTop = y1;
                _deskewedWidth = x2 - x1;
                _deskewedHeight = y2 - y1;
            }
            else
            {
                _deskewedLeft = Left;
                _deskewedTop = Top;
                _deskewedWidth = Width;
                _deskewedHeight = Height;
            }
            _hasDeskewedValues = true;
        }

        public int DeskewedLeft
        {
            get
            {
                if (!_hasDeskewedValues)
                    CalculateDeskewedValues();
                return _deskewedLeft;
            }
        }

        public int DeskewedTop
        {
            get
            {
                if (!_hasDeskewedValues)
                    CalculateDeskewedValues();
                return _deskewedTop;
            }
        }

        public int DeskewedWidth
        {
            get
            {
                if (!_hasDeskewedValues)
                    CalculateDeskewedValues();
                return _deskewedWidth;
            }
        }

        public int DeskewedHeight
        {
            get
            {
                if (!_hasDeskewedValues)
                    CalculateDeskewedValues();
                return _deskewedHeight;
            }
        }



        public Word(string text, int left, int top, int width, int height)
        {
            Text = text;
            Left = left;
            Top = top;
            Width = width;
            Height = height;

            _hasDeskewedValues = false;
        }


        public Word()
        {
        }

        public override string ToString()
        {
            return Text;
        }

        public override int GetHashCode()
        {
            // Uses position only: Top 12 and Left 345 give 120345. Words at the same Top and Left
            // share a hash whatever their text, and a Left of 10000 or more can overlap the next
            // Top value.
            return Top * 10000 + Left;
        }

        public Rect AsRect()
        {
            // Uses the original coordinates, not the deskewed ones.
            return new Rect(Left, Top, Width, Height);
        }

        public static Rect AsRect(IList<Word> words)
        {
            if (words == null)
            {
                throw new ArgumentNullException("words");
            }
            if (words.Count == 0)
            {
                // An empty list yields a default Rect at (0, 0) with zero size.
                return new Rect ();
            }
            var wordOne = words[0];
            int left = wordOne.Left;
            int top = wordOne.Top;
            int right = wordOne.Left + wordOne.Width;
            int bottom = wordOne.Top + wordOne.Height;

            // Grows the first word's box to cover every other word, using original coordinates.
            // Words (10, 20, 30, 5) and (50, 18, 10, 10) give left 10, top 18, right 60 and bottom
            // 28, so the result is Rect(10, 18, 50, 10).
            for (int i = 1; i < words.Count; i++)
            {
                var wordX = words[i];
                left = Math.Min(left, wordX.Left);
                top = Math.Min(top, wordX.Top);
                right = Math.Max(right, wordX.Left + wordX.Width);
                bottom = Math.Max(bottom, wordX.Top + wordX.Height);
            }
            return new Rect(left, top, right - left, bottom - top);
        }
    }
}
