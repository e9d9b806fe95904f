// Stand-in for the PdfiumViewer package, which no registry serves here: only the members the
// add-in calls, handing on to the native PDFium library (NuGet bblanchon.PDFium.Linux, libpdfium.so
// copied next to the add-in) through P/Invoke. It keeps PdfiumViewer's conventions: page text
// indices are PDFium's character indices, and text bounds are in PDF points with the origin at the
// bottom, Top being the upper edge, so a bound's Height is negative.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Annotations = 1
    }

    public struct PdfTextSpan
    {
        public PdfTextSpan(int page, int offset, int length)
        {
            Page = page;
            Offset = offset;
            Length = length;
        }

        public int Page { get; }
        public int Offset { get; }
        public int Length { get; }
    }

    public sealed class PdfRectangle
    {
        public PdfRectangle(int page, RectangleF bounds)
        {
            Page = page;
            Bounds = bounds;
        }

        public int Page { get; }
        public RectangleF Bounds { get; }
    }

    public sealed class PdfDocument : IDisposable
    {
        // PDFium is not thread-safe, so every call into it goes through this lock.
        private static readonly object Sync = new object();
        private static bool initialized;
        private IntPtr document;

        private PdfDocument(IntPtr document, IList<SizeF> pageSizes)
        {
            this.document = document;
            PageSizes = pageSizes;
        }

        public int PageCount => PageSizes.Count;

        /// <summary>Page sizes in points, after the page's rotation.</summary>
        public IList<SizeF> PageSizes { get; }

        public static PdfDocument Load(string path)
        {
            lock (Sync)
            {
                if (!initialized)
                {
                    Native.FPDF_InitLibrary();
                    initialized = true;
                }
                byte[] name = Encoding.UTF8.GetBytes(path + "\0");
                IntPtr handle = Native.FPDF_LoadDocument(name, null);
                if (handle == IntPtr.Zero)
                {
                    throw new IOException("The PDF file could not be opened (PDFium error " + Native.FPDF_GetLastError() + "): " + path);
                }
                var sizes = new List<SizeF>();
                int count = Native.FPDF_GetPageCount(handle);
                for (int i = 0; i < count; i++)
                {
                    Native.FPDF_GetPageSizeByIndex(handle, i, out double width, out double height);
                    sizes.Add(new SizeF((float)width, (float)height));
                }
                return new PdfDocument(handle, sizes.AsReadOnly());
            }
        }

        /// <summary>Renders a page to exactly width x height pixels, 32bpp ARGB on white.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(dpiX, dpiY);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                lock (Sync)
                {
                    IntPtr pageHandle = LoadPage(page);
                    IntPtr target = Native.FPDFBitmap_CreateEx(width, height, 4, data.Scan0, data.Stride);
                    try
                    {
                        Native.FPDFBitmap_FillRect(target, 0, 0, width, height, 0xFFFFFFFF);
                        Native.FPDF_RenderPageBitmap(target, pageHandle, 0, 0, width, height, 0,
                            (flags & PdfRenderFlags.Annotations) != 0 ? 0x01 : 0);
                    }
                    finally
                    {
                        Native.FPDFBitmap_Destroy(target);
                        Native.FPDF_ClosePage(pageHandle);
                    }
                }
            }
            catch
            {
                bitmap.UnlockBits(data);
                bitmap.Dispose();
                throw;
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>The page's text; index i is PDFium's character i.</summary>
        public string GetPdfText(int page)
        {
            lock (Sync)
            {
                return WithTextPage(page, text =>
                {
                    int count = Native.FPDFText_CountChars(text);
                    if (count <= 0) return string.Empty;
                    var buffer = new ushort[count + 1];
                    int written = Native.FPDFText_GetText(text, 0, count, buffer);
                    var chars = new char[Math.Max(0, Math.Min(count, written - 1))];
                    for (int i = 0; i < chars.Length; i++) chars[i] = (char)buffer[i];
                    return new string(chars);
                });
            }
        }

        /// <summary>
        /// The boxes of a run of characters, merged by PDFium into one rectangle per line piece.
        /// </summary>
        public IList<PdfRectangle> GetTextBounds(PdfTextSpan span)
        {
            lock (Sync)
            {
                return WithTextPage(span.Page, text =>
                {
                    var result = new List<PdfRectangle>();
                    int count = Native.FPDFText_CountRects(text, span.Offset, span.Length);
                    for (int i = 0; i < count; i++)
                    {
                        if (Native.FPDFText_GetRect(text, i, out double left, out double top, out double right, out double bottom))
                        {
                            result.Add(new PdfRectangle(span.Page, new RectangleF((float)left, (float)top, (float)(right - left), (float)(bottom - top))));
                        }
                    }
                    return (IList<PdfRectangle>)result;
                });
            }
        }

        public void Dispose()
        {
            lock (Sync)
            {
                if (document != IntPtr.Zero)
                {
                    Native.FPDF_CloseDocument(document);
                    document = IntPtr.Zero;
                }
            }
        }

        private IntPtr LoadPage(int page)
        {
            if (document == IntPtr.Zero) throw new ObjectDisposedException(nameof(PdfDocument));
            if (page < 0 || page >= PageCount) throw new ArgumentOutOfRangeException(nameof(page));
            IntPtr handle = Native.FPDF_LoadPage(document, page);
            if (handle == IntPtr.Zero) throw new IOException("The PDF page could not be loaded.");
            return handle;
        }

        private T WithTextPage<T>(int page, Func<IntPtr, T> read)
        {
            IntPtr pageHandle = LoadPage(page);
            IntPtr text = Native.FPDFText_LoadPage(pageHandle);
            try
            {
                return read(text);
            }
            finally
            {
                if (text != IntPtr.Zero) Native.FPDFText_ClosePage(text);
                Native.FPDF_ClosePage(pageHandle);
            }
        }

        private static class Native
        {
            private const string Library = "pdfium";

            [DllImport(Library)] public static extern void FPDF_InitLibrary();
            [DllImport(Library)] public static extern IntPtr FPDF_LoadDocument(byte[] path, string password);
            [DllImport(Library)] public static extern void FPDF_CloseDocument(IntPtr document);
            [DllImport(Library)] public static extern uint FPDF_GetLastError();
            [DllImport(Library)] public static extern int FPDF_GetPageCount(IntPtr document);
            [DllImport(Library)] public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
            [DllImport(Library)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
            [DllImport(Library)] public static extern void FPDF_ClosePage(IntPtr page);
            [DllImport(Library)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
            [DllImport(Library)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
            [DllImport(Library)] public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
            [DllImport(Library)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
            [DllImport(Library)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
            [DllImport(Library)] public static extern void FPDFText_ClosePage(IntPtr text);
            [DllImport(Library)] public static extern int FPDFText_CountChars(IntPtr text);
            [DllImport(Library)] public static extern int FPDFText_GetText(IntPtr text, int start, int count, [Out] ushort[] result);
            [DllImport(Library)] public static extern int FPDFText_CountRects(IntPtr text, int start, int count);
            [DllImport(Library)] [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool FPDFText_GetRect(IntPtr text, int index, out double left, out double top, out double right, out double bottom);
        }
    }
}
