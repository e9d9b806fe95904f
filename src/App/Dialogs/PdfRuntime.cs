using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace App.Dialogs
{
    /// <summary>
    /// The add-in's base folders, where its native PDF library, the OCR worker and the OCR data are
    /// looked for, and the loading of the native PDF library from there.
    /// </summary>
    internal static class PdfRuntime
    {
        private static readonly object Gate = new object();
        private static bool loaded;

        private static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// The add-in assembly's own folder (also when the host runs a shadow copy), the folder it
        /// was loaded from and the application's base folder; on Unix also the system's
        /// tesseract-ocr folders, whose tessdata holds the installed OCR language data.
        /// </summary>
        public static IEnumerable<string> GetSearchDirectories()
        {
            var assembly = typeof(PdfRuntime).Assembly;
            var folders = new List<string>
            {
                Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath),
                Path.GetDirectoryName(assembly.Location),
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            };
            if (IsUnix && Directory.Exists("/usr/share/tesseract-ocr"))
                folders.AddRange(Directory.GetDirectories("/usr/share/tesseract-ocr").OrderByDescending(folder => folder, StringComparer.Ordinal));
            return folders.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Loads the native PDF library from the first base folder that holds it, so the PDF
        /// library's calls find it whatever folder the host process started in; throws
        /// DllNotFoundException when no base folder holds it.
        /// </summary>
        public static void EnsureInitialized()
        {
            lock (Gate)
            {
                if (loaded) return;
                string name = IsUnix ? "libpdfium.so" : "pdfium.dll";
                string path = GetSearchDirectories().Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
                if (path == null || (IsUnix ? dlopen(path, RtldNowGlobal) : LoadLibrary(path)) == IntPtr.Zero)
                    throw new DllNotFoundException(name);
                loaded = true;
            }
        }

        private const int RtldNowGlobal = 0x102;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string file);
    }
}
