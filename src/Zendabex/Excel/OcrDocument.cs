/*
 * Holds the XML result file that the external worker writes and ExternalProcessOcr deserializes
 * into a PageTextRecord. XmlSerializer fills the public properties, while ExternalProcessOcr reads
 * the same fields back through the Get methods. OcrWord entries carry per-word text, line, box and
 * confidence.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZendaBex.Excel
{
    /// <summary>
    /// The result file format written by the external worker; XmlSerializer maps its public
    /// properties: Text, Confidence and Words, each word with its text, line, box and confidence.
    /// </summary>
    [Serializable]
    public sealed class OcrDocument
    {
        /// <summary>
        /// Starts empty, so a result file without a Text element yields empty text instead of null.
        /// </summary>
        private string text = string.Empty;
        /// <summary>
        /// A confidence of -1 means no confidence was supplied.
        /// </summary>
        private float confidence = -1f;
        /// <summary>
        /// Starts as an empty list, but the setter accepts null; ExternalProcessOcr turns a null
        /// Words into an empty word list.
        /// </summary>
        private List<OcrWord> words = new List<OcrWord>();

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public float Confidence
        {
            get { return confidence; }
            set { confidence = value; }
        }

        /// <summary>
        /// The Get and Set methods touch the same fields as the properties; XmlSerializer ignores
        /// methods, so only the properties define the file format.
        /// </summary>
        public string GetText()
        {
            return text;
        }

        public void SetText(string value)
        {
            text = value;
        }

        public float GetConfidence()
        {
            // An unsupplied confidence stays -1 here and becomes the page confidence in
            // ExternalProcessOcr unchanged.
            return confidence;
        }

        public void SetConfidence(float value)
        {
            confidence = value;
        }

        /// <summary>
        /// Entries are written as Word elements inside a Words element, so the worker must use
        /// those names.
        /// </summary>
        [XmlArrayItem("Word")]
        public List<OcrWord> Words
        {
            get { return words; }
            set { words = value; }
        }
    }

    /// <summary>
    /// One recognized word from the worker; position and size are fractions 0..1 of the image.
    /// </summary>
    [Serializable]
    public sealed class OcrWord
    {
        private string text = string.Empty;
        private int line;
        /// <summary>
        /// Box values are copied into WordRecord unchanged, with no clamping in this class.
        /// </summary>
        private double x;
        private double y;
        private double width;
        private double height;
        /// <summary>
        /// Word confidence is copied as is, so a word without one reaches WordRecord as -1, whereas
        /// TesseractPageOcr clamps its word confidence to 0..1.
        /// </summary>
        private float confidence = -1f;

        public string Text { get { return text; } set { text = value; } }
        public int Line { get { return line; } set { line = value; } }
        public double X { get { return x; } set { x = value; } }
        public double Y { get { return y; } set { y = value; } }
        public double Width { get { return width; } set { width = value; } }
        public double Height { get { return height; } set { height = value; } }
        public float Confidence { get { return confidence; } set { confidence = value; } }

        public string GetText()
        {
            return text;
        }

        public void SetText(string value)
        {
            text = value;
        }

        public int GetLine()
        {
            return line;
        }

        public void SetLine(int value)
        {
            line = value;
        }

        public double GetX()
        {
            return x;
        }

        public void SetX(double value)
        {
            x = value;
        }

        public double GetY()
        {
            return y;
        }

        public void SetY(double value)
        {
            y = value;
        }

        public double GetWidth()
        {
            return width;
        }

        public void SetWidth(double value)
        {
            width = value;
        }

        public double GetHeight()
        {
            return height;
        }

        public void SetHeight(double value)
        {
            height = value;
        }

        public float GetConfidence()
        {
            return confidence;
        }

        public void SetConfidence(float value)
        {
            confidence = value;
        }
    }
}
