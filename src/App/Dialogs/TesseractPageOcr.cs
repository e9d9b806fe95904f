/*
 * Reads text from a bitmap with Tesseract in-process, adding a second pass on a cleaned-up copy
 * when the first read is weak. Blank images are detected first and return empty text without
 * loading Tesseract. Otherwise the main engine is built lazily from the first search directory
 * holding English and OSD data, a page-segmentation mode is chosen from the image size, and the
 * page is read. Depending on the Text_Orientation setting and the confidence, a
 * contrast-stretched, soft-thresholded copy is read too and the higher Score wins; in Auto mode an
 * engine built from the vertical data folder is also tried. One lock serializes all engine use and
 * Dispose, and native load failures become one InvalidOperationException.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Zendabex.Core.Models;
using ZendaBex.Excel;
using Tesseract;

namespace App.Dialogs
{
    internal sealed class TesseractPageOcr : OcrEngineBase, IDisposable
    {
        /// <summary>
        /// Held for every engine call and for Dispose, so the engines are never used by two threads
        /// at once or disposed mid-read.
        /// </summary>
        private readonly object gate = new object();
        private TesseractEngine engine;
        /// <summary>
        /// Stays null when the vertical data folder lacks eng or osd data; that check is then
        /// repeated on each later Auto request that needs it.
        /// </summary>
        private TesseractEngine verticalEngine;
        /// <summary>
        /// Search root chosen by CreateEngineIfNeeded; the vertical data folder is looked up under
        /// the same root.
        /// </summary>
        private string baseFolder;
        /// <summary>
        /// Language string used by both engines, fixed when the main engine is created.
        /// </summary>
        private string languagePacks;
        private bool closed;

        public override PageTextRecord RunOcrOnBitmap(Bitmap bitmap, bool vertical = false)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            // Checked before the lock and before any engine exists, so a blank image returns
            // confidence 1 without loading Tesseract, even after Dispose.
            if (IsEmptyImage(bitmap))
            {
                return new PageTextRecord { Text = string.Empty, Confidence = 1f };
            }

            lock (gate)
            {
                if (closed)
                {
                    throw new ObjectDisposedException(nameof(TesseractPageOcr));
                }

                try
                {
                    CreateEngineIfNeeded();
                    // The mode comes from the original bitmap and is reused for the prepared copy
                    // and the vertical pass, which have the same size.
                    PageSegMode mode = SelectPageSegmentationMode(bitmap, vertical);
                    PageTextRecord result = ReadPage(engine, bitmap, mode);
                    // Settings are read on every call, so an orientation change applies to the
                    // next page without rebuilding the engine.
                    string orientation = (AppSettings.Load().Text_Orientation ?? "Horizontal").Trim();

                    if (orientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase))
                    {
                        return result;
                    }

                    // For any setting other than Vertical, a first read with confidence of at
                    // least 0.78 and some text is accepted as is.
                    if (result.Confidence >= 0.78f && !string.IsNullOrWhiteSpace(result.Text))
                    {
                        return result;
                    }

                    using (Bitmap prepared = PrepareImage(bitmap))
                    {
                        if (prepared == null)
                        {
                            // Images under 2 pixels wide or high cannot be prepared, so the first
                            // read stands.
                            return result;
                        }

                        PageTextRecord improved = ReadPage(engine, prepared, mode);
                        // On a tie the first read is kept.
                        PageTextRecord best = Score(improved) > Score(result) ? improved : result;

                        // Horizontal, or any setting other than Auto, ends after the prepared
                        // pass.
                        if (!orientation.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                        {
                            return best;
                        }

                        // In Auto mode the vertical data is tried on the prepared copy only when
                        // the best read so far is below 0.82 or has no text.
                        if (best.Confidence < 0.82f || string.IsNullOrWhiteSpace(best.Text))
                        {
                            CreateVerticalEngineIfNeeded();
                            if (verticalEngine != null)
                            {
                                PageTextRecord verticalPage = ReadPage(verticalEngine, prepared, mode);
                                if (Score(verticalPage) > Score(best))
                                {
                                    best = verticalPage;
                                }
                            }
                        }

                        return best;
                    }
                }
                catch (DllNotFoundException exception)
                {
                    throw TesseractError(exception);
                }
                catch (TypeInitializationException exception)
                {
                    throw TesseractError(exception);
                }
            }
        }

        private static PageTextRecord ReadPage(
            TesseractEngine targetEngine,
            Bitmap bitmap,
            PageSegMode mode)
        {
            // The text is trimmed and the mean confidence clamped to 0..1; words are collected
            // only when there is text.
            using (Pix pix = PixConverter.ToPix(bitmap))
            using (Page page = targetEngine.Process(pix, mode))
            {
                var result = new PageTextRecord
                {
                    Text = (page.GetText() ?? string.Empty).Trim(),
                    Confidence = Math.Max(0f, Math.Min(1f, page.GetMeanConfidence()))
                };

                if (string.IsNullOrWhiteSpace(result.Text))
                {
                    return result;
                }

                using (ResultIterator iterator = page.GetIterator())
                {
                    int line = 0;
                    iterator.Begin();
                    do
                    {
                        if (iterator.IsAtBeginningOf(PageIteratorLevel.TextLine))
                        {
                            line++;
                        }

                        string text = iterator.GetText(PageIteratorLevel.Word);
                        Rect bounds;
                        if (!string.IsNullOrWhiteSpace(text) &&
                            iterator.TryGetBoundingBox(PageIteratorLevel.Word, out bounds))
                        {
                            // Boxes are clipped to the bitmap and stored as fractions of its size;
                            // on a 1000-pixel-wide image, X1 250 and X2 300 give X 0.25 and Width
                            // 0.05.
                            double x = Math.Max(0, bounds.X1) / (double)bitmap.Width;
                            double y = Math.Max(0, bounds.Y1) / (double)bitmap.Height;
                            double right = Math.Min(bitmap.Width, bounds.X2) / (double)bitmap.Width;
                            double bottom = Math.Min(bitmap.Height, bounds.Y2) / (double)bitmap.Height;

                            // Boxes left with no area after clipping are dropped; word confidence
                            // arrives on a 0..100 scale and is stored as 0..1.
                            if (right > x && bottom > y)
                            {
                                result.Words.Add(new WordRecord
                                {
                                    Text = text.Trim(),
                                    Line = line,
                                    X = x,
                                    Y = y,
                                    Width = right - x,
                                    Height = bottom - y,
                                    Confidence = Math.Max(
                                        0f,
                                        Math.Min(1f, iterator.GetConfidence(PageIteratorLevel.Word) / 100f))
                                });
                            }
                        }
                    } while (iterator.Next(PageIteratorLevel.Word));
                }

                return result;
            }
        }

        private static double Score(PageTextRecord result)
        {
            // Null scores -1 and an empty result scores its confidence. Otherwise each word adds
            // 0.002, capped at 0.05 (25 words), and each letter or digit 0.0005, capped at 0.03
            // (60 characters); e.g. confidence 0.70, 10 words and 40 letters score 0.74.
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                return result == null ? -1.0 : result.Confidence;
            }

            int visible = result.Text.Count(char.IsLetterOrDigit);
            double wordBonus = Math.Min(0.05, (result.Words?.Count ?? 0) * 0.002);
            double lengthBonus = Math.Min(0.03, visible * 0.0005);
            return result.Confidence + wordBonus + lengthBonus;
        }

        private static Bitmap PrepareImage(Bitmap original)
        {
            if (original.Width < 2 || original.Height < 2)
            {
                return null;
            }

            // The copy is drawn onto white at 300 dpi in 24-bit format, so transparency turns
            // white and every input format is read as three bytes per pixel.
            var bitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format24bppRgb);
            bitmap.SetResolution(300f, 300f);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(original, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }

            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                // Pixel bytes are in blue, green, red order; rows are stride bytes long, so row
                // padding is never read as a pixel.
                int stride = Math.Abs(data.Stride);
                byte[] pixels = new byte[stride * bitmap.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                int[] histogram = new int[256];
                long total = 0;
                long count = 0;

                for (int y = 0; y < bitmap.Height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int offset = row + x * 3;
                        // Integer luminance with weights 299, 587 and 114 per 1000 on red, green
                        // and blue, giving 0..255.
                        int luminance = (pixels[offset + 2] * 299 + pixels[offset + 1] * 587 + pixels[offset] * 114) / 1000;
                        histogram[luminance]++;
                        total += luminance;
                        count++;
                    }
                }

                if (count == 0)
                {
                    return bitmap;
                }

                // A mean luminance under 128 counts as a dark background; the histogram is
                // mirrored here and each value inverted in the second pass, so text ends up dark
                // on light.
                bool darkBackground = total / (double)count < 128;
                if (darkBackground)
                {
                    int[] inverted = new int[256];
                    for (int i = 0; i < histogram.Length; i++)
                    {
                        inverted[255 - i] = histogram[i];
                    }
                    histogram = inverted;
                }

                int low = Percentile(histogram, count, 0.01);
                int high = Percentile(histogram, count, 0.99);
                // If the 1st and 99th percentiles are at most 10 levels apart, the white-backed
                // copy is returned with no stretch or inversion, which also avoids dividing by a
                // near-zero range.
                if (high <= low + 10)
                {
                    return bitmap;
                }

                // The threshold is taken from the histogram after any inversion, matching the
                // inverted values used in the loop below.
                int threshold = OtsuThreshold(histogram, low, high);
                for (int y = 0; y < bitmap.Height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int offset = row + x * 3;
                        int value = (pixels[offset + 2] * 299 + pixels[offset + 1] * 587 + pixels[offset] * 114) / 1000;
                        if (darkBackground)
                        {
                            value = 255 - value;
                        }

                        // Levels from low to high are stretched to 0..255, with values outside
                        // that range clamped.
                        int stretched = (int)Math.Round((value - low) * 255.0 / (high - low));
                        stretched = Math.Max(0, Math.Min(255, stretched));

                        // Soft threshold: up to 18 below it gives black, 18 or more above gives
                        // white, and between is a ramp over 36 levels; with threshold 140, 122
                        // gives 0, 158 gives 255 and 140 gives 128.
                        int binary = stretched <= threshold - 18
                            ? 0
                            : stretched >= threshold + 18
                                ? 255
                                : (int)Math.Round((stretched - (threshold - 18)) * 255.0 / 36.0);

                        pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = (byte)Math.Max(0, Math.Min(255, binary));
                    }
                }

                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                return bitmap;
            }
            catch
            {
                // The image is unlocked and disposed only on failure; on success ownership passes
                // to the caller.
                bitmap.UnlockBits(data);
                bitmap.Dispose();
                bitmap = null;
                throw;
            }
            finally
            {
                // On failure the catch has already unlocked and disposed the image.
                if (bitmap != null)
                {
                    bitmap.UnlockBits(data);
                }
            }
        }

        private static int Percentile(int[] histogram, long count, double percentile)
        {
            // The target rank floor(count * percentile) is clamped to the pixel range, and the
            // first level whose running count exceeds it is returned; with 1000 pixels and 0.01,
            // that is the level holding the 11th darkest pixel.
            long target = Math.Max(0, Math.Min(count - 1, (long)Math.Floor(count * percentile)));
            long seen = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                seen += histogram[i];
                if (seen > target)
                {
                    return i;
                }
            }
            return 255;
        }

        private static int OtsuThreshold(int[] histogram, int low, int high)
        {
            long total = 0;
            long weightedTotal = 0;
            // Only levels from low to high take part, so the outlying tails cut off by the
            // percentiles do not pull the threshold.
            for (int value = low; value <= high; value++)
            {
                total += histogram[value];
                weightedTotal += (long)value * histogram[value];
            }

            if (total == 0)
            {
                // 128 is returned when the range holds no pixels at all.
                return 128;
            }

            long backgroundTotal = 0;
            long backgroundWeighted = 0;
            double bestScore = -1;
            int bestThreshold = (low + high) / 2;

            // A threshold t puts levels up to t in the background class; the score is the
            // unnormalized between-class variance, and strict > keeps the lowest threshold among
            // ties, with the midpoint used if nothing scores.
            for (int threshold = low; threshold < high; threshold++)
            {
                backgroundTotal += histogram[threshold];
                backgroundWeighted += (long)threshold * histogram[threshold];

                if (backgroundTotal == 0)
                {
                    continue;
                }

                long foregroundTotal = total - backgroundTotal;
                if (foregroundTotal == 0)
                {
                    break;
                }

                double backgroundMean = backgroundWeighted / (double)backgroundTotal;
                double foregroundMean = (weightedTotal - backgroundWeighted) / (double)foregroundTotal;
                double difference = backgroundMean - foregroundMean;
                double score = backgroundTotal * (double)foregroundTotal * difference * difference;

                if (score > bestScore)
                {
                    bestScore = score;
                    bestThreshold = threshold;
                }
            }

            return bestThreshold;
        }

        /// <summary>
        /// Checks every pixel, so thin strokes of sparse text are not lost to a downscaled sample;
        /// the page counts as empty if luminance varies by less than 8 or no pixel is darker than
        /// 245.
        /// </summary>
        private static bool IsEmptyImage(Bitmap bitmap)
        {
            int sampleWidth = Math.Max(2, bitmap.Width);
            int sampleHeight = Math.Max(2, bitmap.Height);
            // Sizes below 2 are raised to 2, and drawing onto white makes transparent pixels read
            // as white.
            using (var sample = new Bitmap(sampleWidth, sampleHeight, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(sample))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(bitmap, new Rectangle(0, 0, sampleWidth, sampleHeight));
                }

                BitmapData data = sample.LockBits(new Rectangle(0, 0, sampleWidth, sampleHeight), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int stride = Math.Abs(data.Stride);
                byte[] pixels = new byte[stride * sampleHeight];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                sample.UnlockBits(data);

                int minimum = 255;
                int maximum = 0;
                int darkPixels = 0;
                for (int y = 0; y < sampleHeight; y++)
                {
                    for (int x = 0; x < sampleWidth; x++)
                    {
                        int offset = y * stride + x * 3;
                        int luminance = (pixels[offset + 2] * 299 + pixels[offset + 1] * 587 + pixels[offset] * 114) / 1000;
                        minimum = Math.Min(minimum, luminance);
                        maximum = Math.Max(maximum, luminance);
                        if (luminance < 245)
                        {
                            darkPixels++;
                        }
                    }
                }

                // A page all at 250 has a range of 0 and is empty; one pixel at 240 on white gives
                // a range of 15 and one dark pixel, so it is not.
                return maximum - minimum < 8 || darkPixels == 0;
            }
        }

        private static PageSegMode SelectPageSegmentationMode(Bitmap bitmap, bool vertical)
        {
            // Vertical requests always use a single block.
            if (vertical)
            {
                return PageSegMode.SingleBlock;
            }
            double ratio = bitmap.Height <= 0 ? 1 : bitmap.Width / (double)bitmap.Height;
            // Wide, short strips read as one line, e.g. 2000x300 has ratio 6.7; images up to
            // 2200x1200 read as one block, and larger ones use automatic layout.
            if (ratio >= 4 && bitmap.Height <= 700)
            {
                return PageSegMode.SingleLine;
            }
            if (bitmap.Width <= 2200 && bitmap.Height <= 1200)
            {
                return PageSegMode.SingleBlock;
            }
            return PageSegMode.Auto;
        }

        private void CreateEngineIfNeeded()
        {
            if (engine != null)
            {
                return;
            }

            // The first search directory whose tessdata folder holds both eng and osd data wins;
            // the native search path is pointed at that root before the engine loads.
            baseFolder = PdfRuntime.GetSearchDirectories().FirstOrDefault(root =>
                File.Exists(Path.Combine(root, OcrRuntime.TessdataFolderName, "eng.traineddata")) &&
                File.Exists(Path.Combine(root, OcrRuntime.TessdataFolderName, "osd.traineddata")));
            if (baseFolder == null)
            {
                throw new FileNotFoundException("Tesseract language data is unavailable.");
            }

            TesseractEnviornment.CustomSearchPath = baseFolder;
            languagePacks = AppSettings.Load().Ocr_Language;
            if (!AppSettings.IsSupportedOcrLanguage(languagePacks))
            {
                // An unsupported language setting falls back to English instead of failing engine
                // creation.
                languagePacks = AppSettings.OCR_LANGUAGE_ENGLISH;
            }

            string dataPath = Path.Combine(baseFolder, OcrRuntime.TessdataFolderName);
            engine = CreateEngine(dataPath, languagePacks);
        }

        private void CreateVerticalEngineIfNeeded()
        {
            if (verticalEngine != null)
            {
                return;
            }
            // The vertical engine needs baseFolder and languagePacks, which only the main engine's
            // creation sets.
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                CreateEngineIfNeeded();
            }

            string path = Path.Combine(baseFolder, OcrRuntime.VerticalTessdataFolderName);
            // Missing vertical data is not an error: the engine stays null and Auto mode keeps the
            // best read so far.
            if (!File.Exists(Path.Combine(path, "eng.traineddata")) ||
                !File.Exists(Path.Combine(path, "osd.traineddata")))
            {
                return;
            }

            verticalEngine = CreateEngine(path, languagePacks);
        }

        private static TesseractEngine CreateEngine(string dataPath, string languages)
        {
            // Uses the LSTM recognizer only; preserve_interword_spaces keeps runs of spaces in the
            // text instead of collapsing them.
            var created = new TesseractEngine(dataPath, languages, EngineMode.LstmOnly);
            // Fixes the assumed resolution at 300, matching the resolution PrepareImage sets.
            created.SetVariable("user_defined_dpi", "300");
            created.SetVariable("preserve_interword_spaces", "1");
            return created;
        }

        private static Exception TesseractError(Exception exception)
        {
            // The original exception is kept as the inner exception under the localized
            // load-failure message.
            return new InvalidOperationException(Application_Strings.Ocr_LoadFailed, exception);
        }

        public override void Dispose()
        {
            lock (gate)
            {
                // Marked closed before the engines are disposed, so any later RunOcrOnBitmap throws
                // instead of recreating them.
                closed = true;
                verticalEngine?.Dispose();
                verticalEngine = null;
                engine?.Dispose();
                engine = null;
            }
        }
    }
}
