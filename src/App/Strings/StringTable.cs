/*
 * Returns the add-in's shared constants: date and number formats, regular expressions for finding
 * dates and numbers in text, separators, project file and folder names, parameter names, audit
 * names, and the texts of project and licence messages. Each member is a static method with no
 * arguments and no state. Most return a literal, and a few build their result from another member,
 * the private constant DateTextPattern, a nameof expression or LicenseKeys, which the using
 * directive brings in from the Licensing namespace.
 */
using Licensing;

namespace App.Strings
{
    /// <summary>
    /// The add-in's texts, file names, formats and patterns, one member for each use. Both parts
    /// of the add-in read them from here.
    /// </summary>
    internal static partial class StringTable
    {
        // Formats, separators and patterns.
        public static string GetString4() => string.Empty;
        public static string GetString11() => "N";
        public static string GetString20() => "-";
        public static string GetString30() => "'";
        /// <summary>
        /// Returns DateTextPattern, so this pattern is anchored and matches only a whole text.
        /// </summary>
        public static string GetString32() => DateTextPattern;
        /// <summary>
        /// .NET custom date formats. A single d or M allows no leading zero, yy is a two-digit
        /// year, and MMMM and MMM give the culture's full and abbreviated month names.
        /// </summary>
        public static string GetString37() => "dd.MM.yyyy";
        public static string GetString38() => "d.M.yyyy";
        public static string GetString39() => "dd.MM.yy";
        public static string GetString40() => "yyyy-MM-dd";
        public static string GetString41() => "dd/MM/yyyy";
        public static string GetString42() => "d MMMM yyyy";
        public static string GetString43() => "d MMM yyyy";
        /// <summary>
        /// Digits in runs of 1 to 4, 1 to 2 and 2 to 4, which allows both year-first and year-last
        /// forms. Each separator class is independent, so "." then "/" also matches.
        /// </summary>
        public static string GetString44() => @"^\d{1,4}[./-]\d{1,2}[./-]\d{2,4}$";
        /// <summary>
        /// Fixed decimal places from zero to four. With GetString47, 1.5 gives "1.50".
        /// </summary>
        public static string GetString45() => "0";
        public static string GetString46() => "0.0";
        public static string GetString47() => "0.00";
        public static string GetString48() => "0.000";
        public static string GetString49() => "0.0000";
        /// <summary>
        /// Same text as NumberPattern in the workbook texts: up to twelve decimals, trailing zeros
        /// dropped.
        /// </summary>
        public static string GetString50() => "0.############";
        public static string GetString51() => ".";
        public static string GetString52() => ",";
        public static string GetString94() => "|";
        public static string GetString121() => "!";
        public static string GetString152() => "=";
        /// <summary>
        /// Has the same two alternatives as DateTextPattern but uses \b boundaries instead of
        /// anchors, so it finds dates inside longer text. [A-Za-z] holds ASCII letters only, so a
        /// month name with an accent, such as "März", is not matched.
        /// </summary>
        public static string GetString159() => @"\b\d{1,4}[./-]\d{1,2}[./-]\d{2,4}\b|\b\d{1,2}\.? [A-Za-z]+\.? \d{4}\b";
        public static string GetString177() => "*";
        /// <summary>
        /// The first alternative needs groups of exactly three digits after "." "," "'" or "’". It
        /// is tried first, so "1.234.567" matches whole rather than stopping at "1.234". Plain
        /// numbers such as "12,5" fall to the second alternative. The pattern does not decide
        /// whether "," is a decimal or a thousands mark.
        /// </summary>
        public static string GetString181() => @"[-+]?\d{1,3}(?:[.,'’]\d{3})+(?:[.,]\d+)?|[-+]?\d+(?:[.,]\d+)?";
        /// <summary>
        /// Unicode hyphen and dash characters U+2010 to U+2015 and the minus sign U+2212, but not
        /// the ASCII "-".
        /// </summary>
        public static string GetString182() => "\u2010\u2011\u2012\u2013\u2014\u2015\u2212";
        /// <summary>
        /// The characters Windows does not allow in file names.
        /// </summary>
        public static string GetString183() => "\\/:*?\"<>|";
        public static string GetString191() => "==";

        /// <summary>
        /// Anchored with ^ and $ around both alternatives, so surrounding text makes the match
        /// fail.
        /// </summary>
        private const string DateTextPattern = @"^(?:\d{1,4}[./-]\d{1,2}[./-]\d{2,4}|\d{1,2}\.? [A-Za-z]+\.? \d{4})$";

        // The add-in's folder under the local application data.
        public static string cis() => "Zendabex";

        // Parameter names.
        public static string GetString13() => "store";
        public static string GetString14() => "project";
        public static string GetString83() => "rootPath";
        public static string GetString100() => "document";
        public static string GetString178() => "handle";
        public static string GetString179() => "rectangle";

        // Files and folders of a project workspace and of the shared vault.
        public static string GetString17() => "documents";
        public static string GetString21() => ".pdf";
        /// <summary>
        /// GetString22 to GetString27 are the Word-family extensions, each with its leading dot.
        /// </summary>
        public static string GetString22() => ".doc";
        public static string GetString23() => ".docx";
        public static string GetString24() => ".docm";
        public static string GetString25() => ".dot";
        public static string GetString26() => ".dotx";
        public static string GetString27() => ".rtf";
        /// <summary>
        /// Builds "pages/" from GetString98 with a forward slash, not the Windows path separator.
        /// </summary>
        public static string GetString55() => GetString98() + "/";
        public static string GetString56() => ".xml.gz";
        public static string GetString84() => "project.xml";
        /// <summary>
        /// nameof yields "IndexedPages", so renaming that property changes this text as well.
        /// </summary>
        public static string GetString85() => nameof(Zendabex.Core.Models.DocumentRecord.IndexedPages);
        public static string GetString86() => ".bak";
        public static string GetString87() => ".corrupt-";
        public static string GetString89() => "snapshots";
        /// <summary>
        /// A fixed-width stamp of 17 digits, down to milliseconds, with the most significant part
        /// first. Stamps therefore sort by time when sorted as text.
        /// </summary>
        public static string GetString90() => "yyyyMMddHHmmssfff";
        public static string GetString91() => ".xml";
        public static string GetString92() => "*.xml";
        public static string GetString98() => "pages";
        /// <summary>
        /// Same text as ddh.
        /// </summary>
        public static string GetString99() => ".tmp";
        public static string GetString113() => "documents";
        public static string GetString114() => ".bin";

        // Audit entries of an import.
        public static string GetString18() => "ImportDocument";
        public static string GetString19() => "Document";

        // Messages.
        public static string GetString15() => "The document file was not found.";
        public static string GetString16() => "This file type cannot be imported.";
        public static string GetString82() => "A project folder is required.";
        public static string GetString88() => "The project file was damaged and has been restored from its backup.";
        public static string GetString93() => "A listener of the project save failed: ";
        public static string GetString95() => "The page index does not cover every page of the document.";
        public static string GetString96() => "The page index is invalid: ";
        public static string GetString97() => "The page index key is invalid.";
        public static string GetString101() => "The document has no valid relative path.";
        public static string GetString102() => "The document path leads outside the project folder.";
        public static string GetString103() => "The checksum does not match the document ";
        public static string GetString104() => "The project file was written by a newer version.";
        public static string GetString105() => "The project file holds duplicate document or snip ids.";
        public static string GetString112() => "The document has no valid SHA-256 checksum.";
        public static string GetString180() => "The rectangle must lie within the page and have a positive size.";
        public static string GetString192() => "The text is not valid base64url.";

        // Licence.
        public static string GetString168() => "No licence is installed on this computer.";
        public static string GetString169() => "This computer is not licensed.";
        public static string GetString170() => "The licence belongs to another computer.";
        /// <summary>
        /// The same condition as LookupString663 in the session messages.
        /// </summary>
        public static string GetString171() => "The system clock has been set back; the licence cannot be checked.";
        public static string GetString172() => "The licence was issued in the future.";
        public static string GetString173() => "The licence dates are inconsistent.";
        public static string GetString174() => "The licence has expired.";
        public static string GetString175() => "The licence is active.";
        public static string GetString176() => "The licence is in its offline grace period; please connect to renew it.";
        /// <summary>
        /// GetString189 and GetString190 pass on LicenseKeys.Modulus and LicenseKeys.Exponent
        /// unchanged.
        /// </summary>
        public static string GetString189() => LicenseKeys.Modulus;
        public static string GetString190() => LicenseKeys.Exponent;
    }
}
