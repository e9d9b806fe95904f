/*
 * Draws a document's comments for one page as white boxes with red borders and red text on a
 * Graphics surface of a given pixel size. Comment positions and sizes are stored as fractions of
 * the page, and font sizes are scaled to the page width, so the output matches at any render size.
 * On page 1 it also draws the document's reference line, right-aligned at the top.
 */
using System;
using System.Drawing;
using System.Linq;
using Zendabex.Core.Models;
using App.Strings;
namespace ZendaBex.Excel
{
    internal static class CommentRenderer
    {
        public static RectangleF GetCommentBounds(DocumentComment comment, Size pageSize)
        {
            // Converts page-relative fractions to pixels. For example, X 0.1 and Width 0.5 on a
            // 1000×1400 page give x 100 and width 500.
            return new RectangleF(((float)comment.X * pageSize.Width), ((float)comment.Y * pageSize.Height), ((float)comment.Width * pageSize.Width), ((float)comment.Height * pageSize.Height));
        }
        public static float ToFontSize(int pageWidth, double fontSize = 16)
        {
            // Scales the font linearly against a width of 595 with a floor of 1. For example,
            // width 1190 and size 16 gives 32.
            return (float)Math.Max(1, pageWidth * fontSize / 595.0);
        }
        public static void DrawComments(Graphics graphics, Size size, DocumentRecord document, int pageNumber, DocumentComment changed = null)
        {
            // A null document or an empty surface draws nothing.
            if (document is null || size.Width < 1 || size.Height < 1)
            {
                return;
            }
            using (var brush = new SolidBrush(Color.Red))
            using (var pen = new Pen(Color.Red, Math.Max(1f, size.Width * 0.0015f)))
            {
                // When changed is given, the stored comment with the same Id is replaced by it, so
                // an edit can be previewed before it is saved.
                foreach (DocumentComment comment in document.Comments.Where(c => c.PageNumber == pageNumber).Select(c => (!(changed is null) && c.Id == changed.Id) ? changed : c))
                {
                    RectangleF rectangle = GetCommentBounds(comment, size);
                    // Boxes under 2 px in either direction are skipped entirely.
                    if (rectangle.Width < 2 || (rectangle.Height < 2))
                        continue;
                    graphics.FillRectangle(Brushes.White, rectangle);
                    graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                    // The inset is 0.6% of the page width with a minimum of 1; a 1000 px page
                    // insets the text 6 px on each side.
                    float padding = Math.Max(1, (size.Width * 0.006f));
                    rectangle.Inflate(-padding, -padding);
                    // Inflating by a negative amount can leave no room, and then the text is
                    // skipped while the box stays drawn.
                    if (rectangle.Width <= 0 || (rectangle.Height <= 0))
                        continue;
                    // Pixel units keep the scaled size independent of the surface DPI.
                    using (Font font = new Font(StringTable.LookupString64(), ToFontSize(size.Width, comment.FontSize), FontStyle.Regular, GraphicsUnit.Pixel))
                    using (StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisWord })
                    {
                        graphics.DrawString(comment.Text, font, brush, rectangle, format);
                    }
                }
                // The reference is drawn only on page 1 and only when TestReference is not blank;
                // the number is formatted with a format string from the table.
                if (pageNumber == 1 && !string.IsNullOrWhiteSpace(document.TestReference))
                {
                    string referenceText = document.TestReference + StringTable.LookupString100() + document.ReferenceNumber.ToString(StringTable.LookupString109());
                    // Spans 94% of the width with a 3% left margin; the height is the larger of 8%
                    // of the page height or width.
                    RectangleF referenceRectangle = new RectangleF(
                        size.Width * 0.03f,
                        size.Height * 0.012f,
                        size.Width * 0.94f,
                        Math.Max((size.Height * 0.08f), (size.Width * 0.08f)));
                    using (Font font = new Font(StringTable.LookupString64(), (size.Width * 0.03f), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Far })
                    {
                        graphics.DrawString(referenceText, font, brush, referenceRectangle, format);
                    }
                }
            }
        }
    }
}
