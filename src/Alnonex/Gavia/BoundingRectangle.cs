using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// An axis-aligned rectangle in page coordinates (base of text lines, snippets and paragraphs).
    /// Right and Bottom are exclusive: Right = Left + Width, Bottom = Top + Height.
    /// </summary>
    public class BoundingRectangle
    {
        protected int _left;
        protected int _top;
        protected int _width;
        protected int _height;

        public BoundingRectangle()
        {
        }

        public int Left
        {
            get { return _left; }
            set { _left = value; }
        }

        public int Top
        {
            get { return _top; }
            set { _top = value; }
        }

        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }

        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// Setting Right or Bottom keeps Left or Top and changes the size, so Left and Top must be
        /// set first in initializers.
        /// </summary>
        public int Right
        {
            get { return _left + _width; }
            set { _width = value - _left; }
        }

        public int Bottom
        {
            get { return _top + _height; }
            set { _height = value - _top; }
        }

        /// <summary>
        /// The comparisons are strict, so rectangles that only share an edge do not overlap.
        /// </summary>
        public bool OverlapsHorizontally(BoundingRectangle other)
        {
            return Left < other.Right && other.Left < Right;
        }

        public bool OverlapsVertically(BoundingRectangle other)
        {
            return Top < other.Bottom && other.Top < Bottom;
        }

        public bool Intersects(BoundingRectangle other)
        {
            return OverlapsHorizontally(other) && OverlapsVertically(other);
        }

        /// <summary>
        /// Returns the common area of two rectangles; an empty rectangle (Width = Height = 0) when they don't intersect.
        /// </summary>
        public static BoundingRectangle Intersect(BoundingRectangle a, BoundingRectangle b)
        {
            // The empty result lies at 0,0, not at either rectangle.
            if (!a.Intersects(b))
            {
                return new BoundingRectangle();
            }

            int left = Math.Max(a.Left, b.Left);
            int top = Math.Max(a.Top, b.Top);
            return new BoundingRectangle { Left = left, Top = top, Width = Math.Min(a.Right, b.Right) - left, Height = Math.Min(a.Bottom, b.Bottom) - top };
        }
    }
}
