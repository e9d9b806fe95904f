/*
 * Renders each page of the source PDF with Pdfium, draws on the bitmap the frames and
 * sheet-and-cell labels of the snips on that page and then the document's comments, and keeps the
 * page as JPEG bytes with its size in points and in pixels. Export writes the output only after
 * all pages are collected. The output is a PDF 1.4 built by hand in WritePdf, with one full-page
 * image per page, so a cancellation throws before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PdfiumViewer;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    /// <summary>
    /// Writes a proof of a document: each page as the viewer shows it, with the document's snips
    /// framed and labelled with their cells, its comments and its reference stamp, into a PDF of
    /// page images.
    /// </summary>
    internal static class SnipWriter
    {
        /// <summary>
        /// Rendering resolution: pixels = points × 150 / 72, so an A4 page of 595 × 842 points
        /// renders at 1239 × 1754 pixels.
        /// </summary>
        private const float Dpi = 150f;

        public static void Export(string sourcePath, DocumentRecord document, SnipRecord[] snips, string outputPath, CancellationToken cancellationToken)
        {
            var pages = new List<Tuple<SizeF, byte[], Size>>();
            using (PdfDocument pdf = PdfDocument.Load(sourcePath))
            {
                for (int index = 0; index < pdf.PageCount; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    SizeF points = pdf.PageSizes[index];
                    var pixels = new Size(Math.Max(1, (int)(points.Width * Dpi / 72f)), Math.Max(1, (int)(points.Height * Dpi / 72f)));
                    using (Image rendered = pdf.Render(index, pixels.Width, pixels.Height, Dpi, Dpi, PdfRenderFlags.Annotations))
                    using (var page = new Bitmap(rendered))
                    using (Graphics graphics = Graphics.FromImage(page))
                    using (var stream = new MemoryStream())
                    {
                        // Snip page numbers count from 1 while index counts from 0. Snips are
                        // drawn before comments, so comments lie over the frames.
                        DrawSnips(graphics, pixels, snips.Where(snip => snip.PageNumber == index + 1));
                        CommentRenderer.DrawComments(graphics, pixels, document, index + 1);
                        // JPEG because WritePdf embeds these bytes unchanged under the DCTDecode
                        // filter, which decodes JPEG data.
                        page.Save(stream, ImageFormat.Jpeg);
                        pages.Add(Tuple.Create(points, stream.ToArray(), pixels));
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // GetFullPath comes first because a bare file name would give an empty directory name,
            // which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
            File.WriteAllBytes(outputPath, WritePdf(pages));
        }

        private static void DrawSnips(Graphics graphics, Size size, IEnumerable<SnipRecord> snips)
        {
            // Label text is 1.2% of the page width in pixels, at least 8, so a 1239-pixel page
            // gets text about 14.9 pixels high.
            using (var font = new Font(App.Strings.StringTable.DefaultFontName(), Math.Max(8f, size.Width * 0.012f), GraphicsUnit.Pixel))
            {
                foreach (SnipRecord snip in snips)
                {
                    // Snip coordinates are fractions of the page, scaled by its pixel size: X 0.5
                    // on a 1239-pixel page puts the left edge at 619.5.
                    var box = new RectangleF((float)snip.X * size.Width, (float)snip.Y * size.Height, (float)snip.Width * size.Width, (float)snip.Height * size.Height);
                    Color color = IconFactory.RecordColor(snip);
                    using (var pen = new Pen(color, Math.Max(2f, size.Width * 0.002f)))
                    using (var brush = new SolidBrush(color))
                    {
                        graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                        string label = snip.WorksheetName + App.Strings.StringTable.SheetAddressSeparator() + snip.CellAddress;
                        // The label sits just above the frame. For a frame at the top edge it is
                        // clamped to the page top and overlaps the frame.
                        graphics.DrawString(label, font, brush, box.X, Math.Max(0, box.Y - font.Height));
                    }
                }
            }
        }

        /// <summary>A PDF with one full-page JPEG image per page, each page in its original size in points.</summary>
        private static byte[] WritePdf(List<Tuple<SizeF, byte[], Size>> pages)
        {
            // Object numbers are list positions plus one. Object 1 is the catalog and object 2 the
            // page tree. Page i uses 3+3i for the page, 4+3i for its content and 5+3i for its
            // image, so the second page is objects 6, 7 and 8. The adds below must keep this
            // order.
            var objects = new List<byte[]>
            {
                Latin("<< /Type /Catalog /Pages 2 0 R >>"),
                Latin("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (3 + i * 3) + " 0 R")) + "] /Count " + pages.Count + " >>")
            };
            for (int i = 0; i < pages.Count; i++)
            {
                SizeF points = pages[i].Item1;
                Size pixels = pages[i].Item3;
                string width = points.Width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                string height = points.Height.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                // Scales the image's unit square to the page size in points, so the image fills
                // the MediaBox.
                string content = "q " + width + " 0 0 " + height + " 0 0 cm /Im Do Q";
                objects.Add(Latin("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /XObject << /Im " + (5 + i * 3) + " 0 R >> >> /Contents " + (4 + i * 3) + " 0 R >>"));
                objects.Add(Latin("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream"));
                objects.Add(Latin("<< /Type /XObject /Subtype /Image /Width " + pixels.Width + " /Height " + pixels.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + pages[i].Item2.Length + " >>\nstream\n")
                    .Concat(pages[i].Item2).Concat(Latin("\nendstream")).ToArray());
            }

            using (var output = new MemoryStream())
            {
                Write(output, Latin("%PDF-1.4\n"));
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Write(output, Latin((i + 1) + " 0 obj\n"));
                    Write(output, objects[i]);
                    Write(output, Latin("\nendobj\n"));
                }

                long table = output.Position;
                // Entry 0 heads the free list. Each entry is exactly 20 bytes: a ten-digit offset,
                // a five-digit generation and a type, as the PDF format requires.
                var xref = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) xref.Append(offset.ToString("D10")).Append(" 00000 n \n");
                xref.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + table + "\n%%EOF\n");
                Write(output, Latin(xref.ToString()));
                return output.ToArray();
            }
        }

        private static void Write(Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        /// <summary>
        /// ISO-8859-1 turns each character into one byte, so the offsets and lengths counted above
        /// match the written bytes.
        /// </summary>
        private static byte[] Latin(string text) => Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
    }
}
