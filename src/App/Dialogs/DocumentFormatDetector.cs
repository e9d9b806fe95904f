using System.IO;
using System.Linq;
using System.Text;

namespace App.Dialogs
{
    /// <summary>Recognises a document by its content rather than its name.</summary>
    internal static class DocumentFormatDetector
    {
        /// <summary>A PDF starts with "%PDF-"; a file that cannot be read is not one.</summary>
        public static bool IsPdf(string filePath)
        {
            var header = Encoding.ASCII.GetBytes("%PDF-");
            var buffer = new byte[header.Length];
            try
            {
                using (var stream = File.OpenRead(filePath))
                    return stream.Read(buffer, 0, buffer.Length) == buffer.Length && buffer.SequenceEqual(header);
            }
            catch (IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
        }
    }
}
