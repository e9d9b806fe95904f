/*
 * Holds a rectangle that lies inside the unit square, checked once in the constructor and
 * read-only afterwards; RectangleLayout.Nudge builds new instances from its Left, Top, Width and
 * Height rather than changing one.
 */
using System;
using App.Strings;

namespace Licensing
{
    /// <summary>
    /// An immutable rectangle in unit coordinates. The constructor rejects NaN, infinities,
    /// negative origins, non-positive sizes and any extent past 1.
    /// </summary>
    public sealed class NormalizedRect
    {
        private readonly double left;
        private readonly double top;
        private readonly double width;
        private readonly double height;

        public NormalizedRect(double x, double y, double width, double height)
        {
            // Extents may pass 1 by up to 0.000001, so a sum that rounds slightly above 1 still
            // passes: x 0.5 with width 0.5000005 ends at 1.0000005 and is accepted, while width
            // 0.501 fails. A width or height of zero is rejected.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(width) || double.IsNaN(height) ||
                double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(width) || double.IsInfinity(height) ||
                x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > 1.000001 || y + height > 1.000001)
            {
                throw new ArgumentOutOfRangeException(
                    StringTable.GetString179(),
                    StringTable.GetString180());
            }

            left = x;
            top = y;
            this.width = width;
            this.height = height;
        }

        public double Left
        {
            get { return left; }
        }

        public double Top
        {
            get { return top; }
        }

        public double Width
        {
            get { return width; }
        }

        public double Height
        {
            get { return height; }
        }
    }
}
