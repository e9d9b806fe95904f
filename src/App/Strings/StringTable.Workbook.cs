/*
 * Returns the constant texts of the workbook side: extensions and names for the project's working
 * copies, the parts of proof names and of the formula that points them at a cell, Excel number
 * formats, .NET patterns for cell text, Word automation names for the PDF conversion, and
 * messages. A few members delegate instead of holding a literal. dap and daq return GetString17
 * and GetString98. DatePattern and TagPrefix read constants of other classes. Changing those
 * sources changes these results as well.
 */
namespace App.Strings
{
    /// <summary>The texts of the workbook side: the project kept in the workbook, proof names and snip cells.</summary>
    internal static partial class StringTable
    {
        // Workbooks and the project's working copies.
        public static string daf() => "Projects";
        /// <summary>
        /// The three extensions that daj names, each with its leading dot.
        /// </summary>
        public static string dag() => ".xlsx";
        public static string dah() => ".xlsm";
        public static string dai() => ".xlsb";
        public static string dak() => "N";
        public static string clq() => string.Empty;
        public static string dal() => "_Zendabex";
        public static string dao() => "project";
        public static string dap() => GetString17();
        public static string daq() => GetString98();
        public static string ckp() => string.Empty;
        public static string cme() => "!";
        public static string ddf() => ",";
        /// <summary>
        /// An XML namespace written as a URN. It is an identifier, not an address, and nothing is
        /// fetched from it.
        /// </summary>
        public static string ProjectPartNamespace() => "urn:zendabex:project";

        // Proof names: "_ZendabexProof_<snip id>_<guid>" referring to "='Sheet'!$A$1".
        public static string djf() => "_ZendabexProof_";
        public static string cls() => "_";
        public static string djh() => "='";
        public static string dji() => "'";
        /// <summary>
        /// Excel quotes a sheet name in a reference, and an apostrophe inside the name is doubled.
        /// djh, the name with each ' turned into djj, and then djk give "='Plan''s'!" for a sheet
        /// named Plan's.
        /// </summary>
        public static string djj() => "''";
        public static string djk() => "'!";

        // Cell formats and the text of cell values.
        public static string StandardNumberFormat() => "General";
        /// <summary>
        /// Excel's Text number format. A value typed into the cell stays text instead of being
        /// parsed as a number or date.
        /// </summary>
        public static string TextNumberFormat() => "@";
        public static string WholeNumberFormat() => "0";
        /// <summary>
        /// An Excel format, not a .NET one. Here lowercase mm after dd means month, whereas in
        /// GetString37 the month is MM and mm would mean minutes.
        /// </summary>
        public static string DateNumberFormat() => "dd.mm.yyyy";
        public static string DatePattern() => Licensing.DateParser.WorkbookDateFormat;
        /// <summary>
        /// A .NET custom format with up to twelve decimals and no trailing zeros: 1.25 gives
        /// "1.25", and 3 gives "3" without a decimal point.
        /// </summary>
        public static string NumberPattern() => "0.############";
        public static string NumberPadding() => "0";
        public static string TagPrefix() => App.Dialogs.SnipCellWriter.SnipPrefix;
        /// <summary>
        /// \r\n is tried before the single characters. A Windows line break therefore counts as one
        /// break, not two with an empty line between.
        /// </summary>
        public static string CommentLinePattern() => @"\r\n|\r|\n";
        /// <summary>
        /// A single line feed, so joined text uses LF even where the split accepted CRLF or CR.
        /// </summary>
        public static string CommentTagSeparator() => "\n";

        // Word files accepted for import (PDFs are known by their content), and the Word automation names of the conversion to PDF.
        public static string LookupString691() => ".doc";
        public static string LookupString692() => ".docx";
        public static string LookupString485() => "N";
        /// <summary>
        /// Names from Word's object model, which must match its spelling exactly. LookupString1072
        /// follows Options as a property name. LookupString1075, with the same text, belongs to the
        /// open arguments that follow FileName.
        /// </summary>
        public static string LookupString1070() => "AutomationSecurity";
        public static string LookupString1071() => "Options";
        public static string LookupString1072() => "ConfirmConversions";
        public static string LookupString1073() => "UpdateLinksAtOpen";
        public static string LookupString1074() => "FileName";
        public static string LookupString1075() => "ConfirmConversions";
        public static string LookupString1076() => "ReadOnly";
        public static string LookupString1077() => "AddToRecentFiles";
        public static string LookupString1078() => "NoEncodingDialog";
        public static string LookupString1079() => "PasswordDocument";
        public static string LookupString1080() => "PasswordTemplate";
        public static string LookupString1082() => "OutputFileName";
        public static string LookupString1083() => "ExportFormat";
        public static string LookupString1084() => "OpenAfterExport";
        public static string LookupString1085() => "IncludeDocProps";
        public static string LookupString1086() => "SaveChanges";

        // Messages.
        public static string dad() => "No workbook is open.";
        public static string daj() => "Save the workbook as an Excel workbook (.xlsx, .xlsm or .xlsb) first.";
        public static string dam() => "The workbook cannot be saved while an operation is running.";
        public static string dan() => "The workbook is read-only or of a type that cannot hold the project.";
        public static string dar() => "A temporary project folder could not be deleted: ";
        public static string djg() => "The range is not a single cell.";
        public static string NoProofCellSelected() => "Select a single cell.";
        public static string SelectSingleArea() => "Select a single range.";
        public static string InvalidTargetRange() => "The target is not a single range.";
        public static string SheetIsProtected() => "The sheet is protected.";
        public static string MergedCellsNotAllowed() => "Merged cells cannot take a snip.";
        public static string ArrayFormulaNotAllowed() => "A cell of an array formula cannot take a snip.";
        public static string ColumnTooNarrow() => "The column is too narrow to show the cell's value.";
        /// <summary>
        /// Ends with ": ", so the detail is appended directly.
        /// </summary>
        public static string ProjectPartDamaged() => "The project in the workbook is damaged: ";
    }
}
