/*
 * Chooses the OCR engine from settings: the three PaddleOCR names, matched after trimming and
 * ignoring case, map to an external worker with the matching engine key and the Text_Orientation
 * setting. Any other or missing name gives Tesseract.
 */
using App.Dialogs;

namespace ZendaBex.Excel
{
    internal static class OcrEngineFactory
    {
        public static OcrEngineBase Create()
        {
            string engine = (AppSettings.Load().Ocr_Engine ?? "Tesseract").Trim();
            string orientation = (AppSettings.Load().Text_Orientation ?? "Horizontal").Trim();
            if (engine.Equals("PaddleOCR", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ExternalProcessOcr("paddle", orientation);
            }
            if (engine.Equals("PaddleOCR-VL", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ExternalProcessOcr("vl", orientation);
            }
            if (engine.Equals("PaddleOCR (GPU)", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ExternalProcessOcr("gpu", orientation);
            }
            return new TesseractPageOcr();
        }
    }
}
