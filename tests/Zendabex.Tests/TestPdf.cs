/*
 * Produces small PDF files in memory for the tests. Build writes a catalog, a page tree, one
 * Helvetica font, a page and content stream for each entry, and one JPEG image object. It then
 * writes an xref table of byte offsets and a trailer. Text pages draw their strings with text
 * operators, while a null entry paints the JPEG that Scan renders, so tests get both a text layer
 * and an image-only page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Zendabex.Tests
{
    /// <summary>Builds the tests' PDFs: 300 x 200 pt pages with a text layer, or a scanned page.</summary>
    internal static class TestPdf
    {
        /// <summary>Page 1 says "Hello Zendabex" and "Total 42" in its text layer; page 2 is only a scanned image of "Invoice 4711 paid".</summary>
        public static byte[] TwoPages() => Build(new[] { (30, 140, 24, "Hello Zendabex"), (30, 80, 24, "Total 42") }, null);

        /// <summary>
        /// One page per entry: its texts in Helvetica, each placed by its left edge and baseline in
        /// points from the bottom left; a null entry is the scanned page.
        /// </summary>
        public static byte[] Build(params (int X, int Y, int Size, string Text)[][] pages)
        {
            // The object number is the list index plus one: catalog 1, page tree 2, font 3. Page i
            // gets 4 + 2i and its content stream 5 + 2i, which is what the Kids array lists.
            var objects = new List<byte[]>
            {
                Latin("<< /Type /Catalog /Pages 2 0 R >>"),
                Latin("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>"),
                Latin("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>")
            };
            // The image follows every page pair, and it is added even when no entry is null. With
            // two pages it is object 8, after pages 4 and 6 and streams 5 and 7.
            int image = 4 + 2 * pages.Length;
            foreach (var texts in pages)
            {
                // A scanned page scales the unit image square to the full 300 x 200 pt MediaBox,
                // and /Im1 Do paints it there.
                string content = texts == null ? "q 300 0 0 200 0 0 cm /Im1 Do Q"
                    : "BT " + string.Concat(texts.Select(t => "/F1 " + t.Size + " Tf 1 0 0 1 " + t.X + " " + t.Y + " Tm (" + t.Text + ") Tj ")) + "ET";
                string resources = texts == null ? "/XObject << /Im1 " + image + " 0 R >>" : "/Font << /F1 3 0 R >>";
                // Before this add, the list holds 3 + 2i objects, so this page becomes object
                // Count + 1 and its content stream, added next, becomes Count + 2.
                objects.Add(Latin("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << " + resources + " >> /Contents " + (objects.Count + 2) + " 0 R >>"));
                objects.Add(Latin("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream"));
            }

            byte[] jpeg = Scan();
            objects.Add(Latin("<< /Type /XObject /Subtype /Image /Width 900 /Height 600 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n")
                .Concat(jpeg).Concat(Latin("\nendstream")).ToArray());
            var output = new MemoryStream();
            // The header is 9 bytes, so the first object starts at offset 9.
            output.Write(Latin("%PDF-1.4\n"), 0, 9);
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each offset is taken before the "n 0 obj" line, because that line is where the
                // xref entry must point.
                offsets.Add(output.Position);
                byte[] item = Latin((i + 1) + " 0 obj\n").Concat(objects[i]).Concat(Latin("\nendobj\n")).ToArray();
                output.Write(item, 0, item.Length);
            }
            long xref = output.Position;
            // One subsection starts at object 0, which is the free-list head, so there are
            // objects.Count + 1 entries.
            var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            // Each entry is exactly 20 bytes: a ten-digit offset, a five-digit generation, the
            // in-use flag, a space and a newline.
            foreach (long offset in offsets) table.Append(offset.ToString("D10")).Append(" 00000 n \n");
            table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            byte[] tail = Latin(table.ToString());
            output.Write(tail, 0, tail.Length);
            return output.ToArray();
        }

        private static byte[] Scan()
        {
            // 900 x 600 px drawn onto a 300 x 200 pt page gives 3 px per point.
            using (var image = new Bitmap(900, 600))
            using (var graphics = Graphics.FromImage(image))
            using (var font = new Font(FontFamily.GenericSansSerif, 48, GraphicsUnit.Pixel))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString("Invoice", font, Brushes.Black, 60, 250);
                graphics.DrawString("4711 paid", font, Brushes.Black, 500, 250);
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// ISO-8859-1 gives one byte per character, so string lengths serve as the /Length values
        /// and offsets.
        /// </summary>
        private static byte[] Latin(string text) => Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
    }
}
