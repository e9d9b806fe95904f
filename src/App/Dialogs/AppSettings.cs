using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using App.Strings;
using Zendabex.Core.Models;

namespace App.Dialogs
{
    /// <summary>
    /// The user's settings, kept as XML in the add-in's folder under the local application data.
    /// Every read loads the file afresh, so a change made by the settings window or another
    /// process, such as the OCR worker, takes effect on the next read; a missing or unreadable file
    /// gives the defaults.
    /// </summary>
    public sealed class AppSettings
    {
        public const string OCR_LANGUAGE_ENGLISH = "eng";

        /// <summary>The OCR engine: "Tesseract" (built in), "PaddleOCR", "PaddleOCR-VL" or "PaddleOCR (GPU)".</summary>
        public string Ocr_Engine { get; set; } = "Tesseract";
        /// <summary>Tesseract language codes, joined with '+'.</summary>
        public string Ocr_Language { get; set; } = OCR_LANGUAGE_ENGLISH;
        /// <summary>"Horizontal", "Vertical" or "Auto".</summary>
        public string Text_Orientation { get; set; } = "Horizontal";
        public SnipType SnipType { get; set; } = SnipType.Text;
        public string Index_Mode { get; set; }
        public bool Index_After_Import { get; set; } = true;
        public string Last_Import_Folder { get; set; }
        /// <summary>Threads for indexing; 0 means the computed default.</summary>
        public int Thread_Count { get; set; }
        /// <summary>The snip colour palette, as #RRGGBB.</summary>
        public string Text_Color { get; set; } = "#0F6B46";
        public string Number_Color { get; set; } = "#2563EB";
        public string Date_Color { get; set; } = "#7C3AED";
        public string Sum_Color { get; set; } = "#D97706";
        public string Table_Color { get; set; } = "#0891B2";
        public string Marked_Comment_Color { get; set; } = "#DC2626";

        public static string FilePath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.AppFolderName(), "settings.xml");

        public static AppSettings Load()
        {
            try
            {
                using (var reader = XmlReader.Create(FilePath(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(reader) ?? new AppSettings();
            }
            catch (Exception error) when (error is IOException || error is InvalidOperationException || error is XmlException || error is UnauthorizedAccessException)
            {
                return new AppSettings();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
            using (var writer = XmlWriter.Create(FilePath(), new XmlWriterSettings { Indent = true }))
                new XmlSerializer(typeof(AppSettings)).Serialize(writer, this);
        }

        public string GetOcrEngine() => Ocr_Engine;

        public string OcrLanguage() => Ocr_Language;

        public string GetIndexMode() => Index_Mode;

        public bool IndexAfterImport() => Index_After_Import;

        public string LastImportFolder() => Last_Import_Folder;

        /// <summary>One or more language codes of letters and underscores, joined with '+'.</summary>
        public static bool IsSupportedOcrLanguage(string language)
            => language != null && Regex.IsMatch(language, @"^[a-z_]+(\+[a-z_]+)*$", RegexOptions.IgnoreCase);

        /// <summary>The snip colour palette: these settings' colours.</summary>
        public static AppSettings Palette() => Load();

        public Color TextColor() => ColorTranslator.FromHtml(Text_Color);

        public Color NumberColor() => ColorTranslator.FromHtml(Number_Color);

        public Color DateColor() => ColorTranslator.FromHtml(Date_Color);

        public Color SumColor() => ColorTranslator.FromHtml(Sum_Color);

        public Color TableColor() => ColorTranslator.FromHtml(Table_Color);

        /// <summary>The colour of snips whose comment starts with a marker.</summary>
        public Color MarkedCommentColor() => ColorTranslator.FromHtml(Marked_Comment_Color);

        public static string ToHexString(Color color) => "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
    }
}
