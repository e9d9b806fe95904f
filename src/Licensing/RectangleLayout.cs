/*
 * Moves or resizes a rectangle whose coordinates are kept within 0 to 1 on both axes, in response
 * to a drag delta on one of nine handles.
 */
using System;
using App.Strings;

namespace Licensing
{
    public static class RectangleLayout
    {
        public static NormalizedRect Nudge(NormalizedRect visible, double dx, double dy, int handle)
        {
            if (double.IsNaN(dx) || double.IsInfinity(dx) || double.IsNaN(dy) || double.IsInfinity(dy))
            {
                throw new ArgumentOutOfRangeException();
            }

            if (handle < 0 || handle > 8)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString178());
            }

            // Handle 0 moves the whole rectangle and keeps its size; for example Left 0.9, Width
            // 0.2 and dx 0.05 clamp 0.95 down to 1 - 0.2 = 0.8.
            if (handle == 0)
            {
                return new NormalizedRect(
                    Clamp(visible.Left + dx, 0, 1 - visible.Width),
                    Clamp(visible.Top + dy, 0, 1 - visible.Height),
                    visible.Width,
                    visible.Height);
            }

            var left = visible.Left;
            var top = visible.Top;
            var right = left + visible.Width;
            var bottom = top + visible.Height;
            // Minimums never exceed the current size, so a rectangle already under 0.03 wide is
            // not forced wider.
            var minimumWidth = Math.Min(0.03, visible.Width);
            var minimumHeight = Math.Min(0.015, visible.Height);

            // Handles 1 to 8 run clockwise from top-left: 1, 7 and 8 move the left edge, 3 to 5
            // the right, 1 to 3 the top, and 5 to 7 the bottom.
            if (handle == 1 || handle == 7 || handle == 8)
            {
                left = Clamp(left + dx, 0, right - minimumWidth);
            }

            if (handle == 3 || handle == 4 || handle == 5)
            {
                right = Clamp(right + dx, left + minimumWidth, 1);
            }

            if (handle == 1 || handle == 2 || handle == 3)
            {
                top = Clamp(top + dy, 0, bottom - minimumHeight);
            }

            if (handle == 5 || handle == 6 || handle == 7)
            {
                bottom = Clamp(bottom + dy, top + minimumHeight, 1);
            }

            return new NormalizedRect(left, top, right - left, bottom - top);
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            // When minimum exceeds maximum, minimum wins.
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
