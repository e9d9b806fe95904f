/*
 * Runs one OCR job described by an XML request file and writes the recognized text as XML to a
 * response file. It reports progress as "PROGRESS|" lines on standard output and returns 0 on
 * success or 70 on any failure, including failures inside the batch path. Run validates the
 * request, then either renders and crops a single page and OCRs it, or passes a page list to
 * RunBatch. RunBatch OCRs each whole page into one batch record. Before serialization, all
 * recognized text passes through CleanXmlText so the output stays valid XML 1.0.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using App.Dialogs;
using Zendabex.Core.Models;
using ZendaBex.Excel;
using PdfiumViewer;

namespace Zendabex.AddIn.Infrastructure
{
    internal static class OcrWorkerEntry
    {
        /// <summary>
        /// The caller reads stdout line by line: progress lines carry a "PROGRESS|" prefix, while a
        /// failure is reported as one plain line followed by exit code 70.
        /// </summary>
        public static int Run(string requestPath, string responsePath)
        {
            try
            {
                OcrWorkRequest request;
                // The hardened settings prohibit DTDs and external resolution and cap the document
                // at 64M characters.
                using (var reader = XmlReader.Create(requestPath, CreateSafeXmlReaderSettings()))
                {
                    request = (OcrWorkRequest)new XmlSerializer(typeof(OcrWorkRequest)).Deserialize(reader);
                }
                // The crop rectangle is given as fractions of the page and must lie inside it. The
                // 1.00001 tolerance absorbs float rounding, so X=0.6 with Width=0.4 passes even if
                // the sum comes out slightly above 1. These fields and PageNumber are checked even
                // when the request is a batch.
                if (request == null || request.PageNumber < 1 || !IsNormalized(request.X) || !IsNormalized(request.Y) ||
                    !IsNormalized(request.Width) || !IsNormalized(request.Height) || request.Width <= 0 || request.Height <= 0 ||
                    request.X + request.Width > 1.00001 || request.Y + request.Height > 1.00001)
                {
                    throw new InvalidDataException();
                }

                // A non-empty page list switches to batch mode, which ignores the crop rectangle
                // and Table and OCRs whole pages.
                if (request.Pages.Count > 0)
                {
                    return RunBatch(request, responsePath);
                }

                Console.Out.WriteLine("PROGRESS|Reading page image");
                using (var bitmap = RenderPage(request))
                using (var engine = OcrEngineFactory.Create())
                {
                    Console.Out.WriteLine("PROGRESS|Preparing OCR");
                    Console.Out.WriteLine("PROGRESS|Running OCR");
                    var page = engine.RunOcrOnBitmap(bitmap, request.Table);
                    page.PageNumber = request.PageNumber;
                    Console.Out.WriteLine("PROGRESS|Saving OCR result");
                    // Cleaning happens after OCR and before serialization, because XmlSerializer
                    // would fail on control characters in the text.
                    page.Text = CleanXmlText(page.Text);
                    foreach (var word in page.Words)
                    {
                        word.Text = CleanXmlText(word.Text);
                    }
                    // The response is written as UTF-8 without a byte-order mark.
                    using (var writer = XmlWriter.Create(responsePath, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    {
                        new XmlSerializer(typeof(PageTextRecord)).Serialize(writer, page);
                    }
                    Console.Out.WriteLine("PROGRESS|OCR done");
                    return 0;
                }
            }
            catch (Exception exception)
            {
                // CleanMessage keeps the error on a single line so the line-based reader of stdout
                // receives it whole.
                Console.Out.WriteLine("OCR could not read this page: " + CleanMessage(exception));
                return 70;
            }
        }

        private static int RunBatch(OcrWorkRequest request, string responsePath)
        {
            // A batch accepts at most 16 distinct pages numbered from 1. The upper bound is
            // checked per page inside the loops, so one out-of-range page fails the whole batch
            // before any response is written.
            if (request.Pages.Count > 16 || request.Pages.Any(p => p < 1) || request.Pages.Distinct().Count() != request.Pages.Count)
            {
                throw new InvalidDataException();
            }
            var batch = new OcrBatchResult();
            using (var engine = OcrEngineFactory.Create())
            {
                // The format is chosen only by a case-insensitive ".pdf" extension; any other file
                // is opened as an image.
                bool pdf = Path.GetExtension(request.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
                if (pdf)
                {
                    PdfRuntime.EnsureInitialized();
                    using (var document = PdfiumViewer.PdfDocument.Load(request.Source))
                    {
                        foreach (var page in request.Pages)
                        {
                            if (page > document.PageCount) throw new InvalidDataException();
                            // Page numbers are 1-based in the request, while Pdfium indexes pages
                            // from 0.
                            var size = PageIndexer.GetRenderSize(document.PageSizes[page - 1]);
                            var renderTimer = Stopwatch.StartNew();
                            // Pages are rendered at 216 dpi with annotations included and prepared
                            // as the whole-page region, the same steps as the single-page path, so
                            // both paths see identical pixels.
                            using (var rendered = document.Render(page - 1, size.Width, size.Height, 216f, 216f, PdfRenderFlags.Annotations))
                            using (var bitmap = RenderPage(rendered, new OcrWorkRequest()))
                            {
                                Console.Out.WriteLine("PROGRESS|Rendered batch page " + renderTimer.ElapsedMilliseconds);
                                AddPage(batch, engine, bitmap, page);
                            }
                        }
                    }
                }
                else using (var image = Image.FromFile(request.Source))
                {
                    // SelectActiveFrame is only called for multi-frame images such as multi-page
                    // TIFFs.
                    int count = PageIndexer.GetFrameCount(image);
                    foreach (var page in request.Pages)
                    {
                        if (page > count) throw new InvalidDataException();
                        if (count > 1) image.SelectActiveFrame(FrameDimension.Page, page - 1);
                        // A fresh request's defaults select the whole frame.
                        using (var bitmap = RenderPage(image, new OcrWorkRequest()))
                        {
                            AddPage(batch, engine, bitmap, page);
                        }
                    }
                }
            }
            // The batch response is written only after every requested page has been OCRed.
            using (var writer = XmlWriter.Create(responsePath, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                new XmlSerializer(typeof(OcrBatchResult)).Serialize(writer, batch);
            }
            Console.Out.WriteLine("PROGRESS|OCR done");
            return 0;
        }

        /// <summary>
        /// Batch pages are always OCRed with the table flag off, and the elapsed milliseconds are
        /// reported per page.
        /// </summary>
        private static void AddPage(OcrBatchResult batch, OcrEngineBase engine, Bitmap bitmap, int pageNumber)
        {
            var ocrTimer = Stopwatch.StartNew();
            var page = engine.RunOcrOnBitmap(bitmap, false);
            page.PageNumber = pageNumber;
            Console.Out.WriteLine("PROGRESS|OCR batch page " + ocrTimer.ElapsedMilliseconds);
            page.Text = CleanXmlText(page.Text);
            foreach (var word in page.Words) word.Text = CleanXmlText(word.Text);
            batch.Pages.Add(page);
            Console.Out.WriteLine("PROGRESS|OCR batch page done " + pageNumber);
        }

        /// <summary>
        /// These settings are internal so other readers of worker XML can share the same limits.
        /// </summary>
        internal static XmlReaderSettings CreateSafeXmlReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64L * 1024 * 1024
            };
        }

        private static bool IsNormalized(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0 && value <= 1;
        }

        /// <summary>
        /// The Pdfium render and the document are disposed on return; only the cropped copy built
        /// by the second overload outlives this method and is owned by the caller.
        /// </summary>
        private static Bitmap RenderPage(OcrWorkRequest request)
        {
            if (Path.GetExtension(request.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                PdfRuntime.EnsureInitialized();
                using (var document = PdfiumViewer.PdfDocument.Load(request.Source))
                {
                    if (request.PageNumber > document.PageCount) throw new InvalidDataException();
                    var size = PageIndexer.GetRenderSize(document.PageSizes[request.PageNumber - 1]);
                    using (var rendered = document.Render(request.PageNumber - 1, size.Width, size.Height,
                        216f, 216f, PdfRenderFlags.Annotations))
                    {
                        return RenderPage(rendered, request);
                    }
                }
            }

            using (var image = Image.FromFile(request.Source))
            {
                int count = PageIndexer.GetFrameCount(image);
                if (request.PageNumber > count) throw new InvalidDataException();
                if (count > 1) image.SelectActiveFrame(FrameDimension.Page, request.PageNumber - 1);
                return RenderPage(image, request);
            }
        }

        private static Bitmap RenderPage(Image source, OcrWorkRequest request)
        {
            // Left and top are floored and right and bottom are ceiled, then clamped, so the crop
            // never loses edge pixels. On a 1700 px wide page, X=0.25 and Width=0.5 give left 425,
            // right ceil(1275)=1275, a width of 850.
            var area = Rectangle.FromLTRB(
                Math.Max(0, (int)Math.Floor(request.X * source.Width)),
                Math.Max(0, (int)Math.Floor(request.Y * source.Height)),
                Math.Min(source.Width, (int)Math.Ceiling((request.X + request.Width) * source.Width)),
                Math.Min(source.Height, (int)Math.Ceiling((request.Y + request.Height) * source.Height)));
            // Regions narrower than 2 pixels on either side are rejected as unreadable.
            if (area.Width < 2 || area.Height < 2) throw new InvalidDataException();
            int smallSide = Math.Min(area.Width, area.Height);
            int largeSide = Math.Max(area.Width, area.Height);
            double scale = 1.0;
            // Small text is enlarged for OCR. A small side under 180 px is scaled up to 180, at
            // most 3x; otherwise a large side under 900 px is scaled toward 900, at most 1.5x. Any
            // result is then capped so the large side stays at or below 3200 px, with a floor of
            // 0.1. For example, 850x120 gives 180/120=1.5, under the cap of 3.76, producing
            // 1275x180. 4000x2000 is capped at 0.8, producing 3200x1600.
            if (smallSide < 180)
            {
                scale = Math.Min(3.0, 180.0 / Math.Max(1, smallSide));
            }
            else if (largeSide < 900)
            {
                scale = Math.Min(1.5, 900.0 / Math.Max(1, largeSide));
            }
            scale = Math.Min(scale, 3200.0 / Math.Max(1, largeSide));
            scale = Math.Max(0.1, scale);
            var copy = new Bitmap(
                Math.Max(1, (int)Math.Ceiling(area.Width * scale)),
                Math.Max(1, (int)Math.Ceiling(area.Height * scale)),
                PixelFormat.Format24bppRgb);
            try
            {
                // The bitmap is tagged 300 dpi whatever scale was applied.
                copy.SetResolution(300F, 300F);
                using (var graphics = Graphics.FromImage(copy))
                {
                    // Clearing to white first makes any transparent source pixels come out white
                    // in the 24-bit copy.
                    graphics.Clear(Color.White);
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.DrawImage(source, new Rectangle(Point.Empty, copy.Size), area, GraphicsUnit.Pixel);
                }
                return copy;
            }
            catch
            {
                // The bitmap is disposed only on failure; on success ownership passes to the
                // caller.
                copy.Dispose();
                throw;
            }
        }

        private static string CleanMessage(Exception exception)
        {
            // The innermost exception's message is used, falling back to a fixed text when none is
            // available.
            string message = exception == null ? null : exception.GetBaseException().Message;
            if (message == null) message = "unexpected OCR failure.";
            string cleaned = message.Replace("\r", " ").Replace("\n", " ").Trim();
            if (cleaned.Length > 500) cleaned = cleaned.Substring(0, 500);
            return cleaned;
        }

        // XML 1.0 cannot contain most control codes, even as text.
        // Remove only characters that are invalid in XML 1.0; valid Arabic,
        // Pashto, Persian and Urdu text remains intact.
        private static string CleanXmlText(string text)
        {
            // Null and empty input is returned unchanged.
            if (String.IsNullOrEmpty(text)) return text;
            StringBuilder clean = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A valid surrogate pair is kept together. A lone surrogate fails IsXmlChar below
                // and is dropped.
                if (Char.IsHighSurrogate(ch) && i + 1 < text.Length && Char.IsLowSurrogate(text[i + 1]))
                {
                    clean.Append(ch).Append(text[++i]);
                    continue;
                }
                if (XmlConvert.IsXmlChar(ch)) clean.Append(ch);
            }
            return clean.ToString();
        }
    }
}
