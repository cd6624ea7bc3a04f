using Newtonsoft.Json;
using System;
using System.Linq;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// The Rectangle class
    /// </summary>
    public class Rectangle
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public Rectangle()
        {
            // All-zero rectangle; IsEmpty is true for it, which Union relies on to adopt the first
            // real rectangle.
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
        }

        /// <summary>
        /// CTor with values
        /// </summary>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public Rectangle(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Left coordinats
        /// </summary>
        [JsonProperty(PropertyName = "l")]
        public int Left { get; set; }

        /// <summary>
        /// Top coordinates
        /// </summary>
        [JsonProperty(PropertyName = "t")]
        public int Top { get; set; }

        /// <summary>
        /// Width
        /// </summary>
        [JsonProperty(PropertyName = "w")]
        public int Width { get; set; }

        /// <summary>
        /// Height
        /// </summary>
        [JsonProperty(PropertyName = "h")]
        public int Height { get; set; }

        /// <summary>
        /// Right
        /// </summary>
        [JsonIgnore]
        public int Right
        {
            // Right and Bottom are derived from Left/Width and Top/Height and are not serialized.
            get
            {
                return Left + Width;
            }
            set
            {
                // Moves the right edge while keeping Left. A value left of Left clamps Width to 0,
                // e.g. Left 10, Right set to 5 gives Width 0.
                Width = Math.Max(0, value - Left);
            }
        }

        /// <summary>
        /// Buttom
        /// </summary>
        [JsonIgnore]
        public int Bottom
        {
            get
            {
                return Top + Height;
            }
            set
            {
                // Same clamping as Right: Top stays and Height never goes below 0.
                Height = Math.Max(0, value - Top);
            }
        }

        /// <summary>
        /// Is the rectangle empty, e.g no width and height set
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty
        {
            get
            {
                // Empty only when both sizes are zero; a 0-by-5 rectangle counts as non-empty and
                // takes part in Union.
                if (Width == 0 && Height == 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Get a copy of the rectangle
        /// </summary>
        /// <returns></returns>
        public Rectangle Clone()
        {
            return new Rectangle(Left, Top, Width, Height);
        }

        /// <summary>
        /// Union with other rectangle
        /// </summary>
        /// <param name="otherRectangle"></param>
        public void Union(Rectangle otherRectangle)
        {
            // Uniting with an empty rectangle changes nothing, so zero-size boxes never pull the
            // union towards the origin.
            if (otherRectangle.IsEmpty)
            {
                return;
            }
            // An empty target takes the other rectangle's values outright instead of being
            // stretched to include 0,0.
            if (IsEmpty)
            {
                Left = otherRectangle.Left;
                Top = otherRectangle.Top;
                Width = otherRectangle.Width;
                Height = otherRectangle.Height;
                return;
            }
            // Right and Bottom are captured before Left and Top move, because their setters
            // compute Width and Height from the new Left and Top. Example: (10,10,20,20) united
            // with (0,0,5,5) gives right 30, bottom 30, then Left 0, Top 0, Width 30, Height 30.
            int right = Math.Max(Right, otherRectangle.Right);
            int bottom = Math.Max(Bottom, otherRectangle.Bottom);
            Left = Math.Min(Left, otherRectangle.Left);
            Top = Math.Min(Top, otherRectangle.Top);
            Right = right;
            Bottom = bottom;
        }
    }
}
