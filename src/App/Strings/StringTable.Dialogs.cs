/*
 * Gives every dialog and control its fixed text from a method of its own, with no lookup and no
 * state, so each call returns the same value. Many methods return the same words yet stand apart
 * as separate literals. Others forward to one source: the fonts go to DefaultFontName, and the
 * dialog glyphs and message icons go to the glyph keys. Changing that source therefore changes
 * every caller. Colours are #RRGGBB strings, and several texts are a prefix and a suffix that
 * frame a count.
 */
namespace App.Strings
{
    /// <summary>The texts, names and glyph keys of the dialogs and controls.</summary>
    internal static partial class StringTable
    {
        // Fonts.
        public static string LookupString64() => DefaultFontName();
        /// <summary>
        /// Like LookupString64 above, all eight font accessors in this group return
        /// DefaultFontName(), so the dialogs share one family and a change there reaches each of
        /// them.
        /// </summary>
        public static string LookupString273() => DefaultFontName();
        public static string FontName() => DefaultFontName();
        public static string UiFontName() => DefaultFontName();
        public static string DefaultFontFamily() => DefaultFontName();
        public static string FontFamilyName() => DefaultFontName();
        public static string LabelFontFamily() => DefaultFontName();
        public static string cpx() => DefaultFontName();

        // Shared buttons, separators, formats and names.
        public static string LookupString125() => "Cancel";
        /// <summary>
        /// Four methods in this group return "Cancel" and two return "OK"; they are separate
        /// literals, so editing one caption leaves the others as they are.
        /// </summary>
        public static string CancelText() => "Cancel";
        public static string Cancel() => "Cancel";
        public static string CancelButtonText() => "Cancel";
        public static string OkCaption() => "OK";
        public static string OkText() => "OK";
        /// <summary>
        /// An empty string rather than null, so it can be concatenated or measured without a null
        /// check.
        /// </summary>
        public static string LookupString74() => string.Empty;
        /// <summary>
        /// Forwards to Licensing.CategoryLookup.Separator instead of repeating its value, so the
        /// separator the dialogs use cannot drift from that class's.
        /// </summary>
        public static string CategorySeparator() => Licensing.CategoryLookup.Separator;
        /// <summary>
        /// Both this and ListSeparator return "; ", so joining "a" and "b" with it gives "a; b".
        /// </summary>
        public static string LookupString83() => "; ";
        public static string ListSeparator() => "; ";
        /// <summary>
        /// Joining 12 and 4 with the pipe gives "12|4"; a value that itself holds '|' cannot be
        /// split back unambiguously.
        /// </summary>
        public static string KeySeparator() => "|";
        public static string LookupString115() => "!";
        /// <summary>
        /// The exclamation mark separates a sheet name from a cell address in an Excel reference,
        /// as in Sheet1!A1; LookupString115 returns the same character.
        /// </summary>
        public static string SheetAddressSeparator() => "!";
        /// <summary>
        /// A slash with a space on each side, so joining 3 and 10 gives "3 / 10".
        /// </summary>
        public static string LookupString100() => " / ";
        /// <summary>
        /// A .NET custom numeric format in which each 0 is a required digit, so 7 formats as "007",
        /// 42 as "042" and 1234 stays "1234".
        /// </summary>
        public static string LookupString109() => "000";
        /// <summary>
        /// A custom format with up to six optional decimals, where trailing zeros drop: 2.50 gives
        /// "2.5", 3.0 gives "3" and 0.1234567 rounds to "0.123457".
        /// </summary>
        public static string LookupString1098() => "0.######";
        /// <summary>
        /// nameof is resolved at compile time to "Label", so renaming VaultItem.Label changes this
        /// string with it instead of leaving a stale name.
        /// </summary>
        public static string LookupString76() => nameof(ZendaBex.Excel.VaultItem.Label);
        public static string LookupString145() => "application";
        public static string ApplicationArgumentName() => "application";
        public static string LookupString951() => "workbook";
        public static string LookupString892() => "project";
        public static string LookupString674() => "The control must be live and be used from its own thread.";

        // Folders, documents and their index status.
        public static string LookupString73() => "All folders";
        /// <summary>
        /// "Uncategorized" is also returned by UncategorizedCaption, and the "All folders" of
        /// LookupString73 by AllSourcesItem; each copy is its own literal.
        /// </summary>
        public static string LookupString75() => "Uncategorized";
        public static string AllDocumentsCaption() => "All documents";
        public static string UncategorizedCaption() => "Uncategorized";
        public static string LookupString105() => "Folder";
        public static string LookupString106() => "Document";
        public static string DocumentCaption() => "Document";
        public static string FolderCaption() => "Folder";
        public static string LookupString233() => "Index status";
        public static string LookupString111() => "Indexed";
        public static string LookupString889() => "Not indexed";
        public static string LookupString890() => "Index error";

        // Glyph keys of IconFactory: two-tone icons (DrawIcon) and line glyphs (RenderGlyph).
        public static string cjs() => "App";
        /// <summary>
        /// The keys in this group name the glyphs IconFactory draws; each is a plain word, and
        /// renaming one here changes every accessor further down that forwards to it.
        /// </summary>
        public static string cjq() => "Settings";
        public static string cjm() => "Project";
        public static string cjk() => "Open";
        public static string cjr() => "Trash";
        public static string cpz() => "Report";
        public static string cqc() => "Numbering";
        public static string cqd() => "Total";
        public static string cqf() => "Grid";
        public static string cqg() => "Done";
        public static string cqj() => "Warning";
        public static string cqa() => "Calendar";
        public static string cqh() => "Find matches";
        public static string cqi() => "Compare";
        public static string cqk() => "Import";
        public static string cql() => "Search";
        public static string cjl() => "Snip";
        public static string cqe() => "Database";
        public static string cqb() => "Network";
        public static string cju() => "Export";
        public static string cjv() => "Export selection";
        public static string cjw() => "Export folder";
        public static string cjx() => "Send";
        public static string cjy() => "Sign out";
        public static string cjb() => "Comment";
        public static string cqo() => "Delete";
        public static string cqq() => "Check";
        public static string cqr() => "Validation";
        public static string cqn() => "Exception";
        /// <summary>
        /// cqs, cqp, cqt, cqx and cqz return the same words as the snip type names cpp to cpt
        /// further down, and cqr and cqn match cpu and cpv, but every pair is two separate
        /// literals.
        /// </summary>
        public static string cqs() => "Text";
        public static string cqp() => "Number";
        public static string cqx() => "Sum";
        public static string cqt() => "Date";
        public static string cqz() => "Table";
        public static string cqu() => "Add";
        public static string cra() => "Remove";
        public static string crc() => "Back";
        public static string cqv() => "Next";
        public static string cqw() => "More";
        public static string cqy() => "Page";
        public static string cqm() => "Link";
        public static string crb() => "Copy";
        public static string crd() => "Transfer";
        public static string cji() => "Account";
        public static string cjc() => "Licence";

        // IconFactory: the combo captions (also their glyph keys; "Document" draws the default
        // glyph), the panels' names, the badge, the snip types and the comment markers.
        public static string clu() => "Folder";
        /// <summary>
        /// clu and clv hold the same words as LookupString105 and LookupString106 but also serve as
        /// glyph keys, so renaming them changes which glyph the combo draws as well as its caption.
        /// </summary>
        public static string clv() => "Document";
        public static string cpl() => "folderPanel";
        public static string cpm() => "documentPanel";
        public static string cpw() => "size";
        public static string cpy() => "Z";
        public static string cpp() => "Text";
        public static string cpq() => "Number";
        public static string cpr() => "Date";
        public static string cps() => "Sum";
        public static string cpt() => "Table";
        public static string cpu() => "Validation";
        public static string cpv() => "Exception";
        /// <summary>
        /// cpn returns the same "!" as SheetAddressSeparator, and cpo returns "?"; as comment
        /// markers they stand apart from that separator, so changing one does not move the other.
        /// </summary>
        public static string cpn() => "!";
        public static string cpo() => "?";

        // The glyphs the dialogs ask for.
        public static string NewFolderIcon() => clu();
        public static string ConfirmIcon() => cqq();
        public static string BrowseIcon() => clu();
        public static string ClearIcon() => cql();
        public static string ToggleGlyph() => cjl();
        public static string PrimaryActionGlyph() => cqm();
        public static string DeleteIcon() => cqo();
        public static string CopyIcon() => crb();

        // MessageBoxHelper: the error or warning icon, the icon of every other message, and the
        // message label's name.
        public static string LookupString224() => cqj();
        /// <summary>
        /// The two icons forward to cqj and cjs, so an error or warning shows the "Warning" glyph
        /// key and every other message the "App" key; renaming those keys changes the message boxes
        /// too.
        /// </summary>
        public static string LookupString214() => cjs();
        public static string LookupString283() => "messageLabel";

        // SnipEditorPanel.
        public static string ItemDisplayMember() => nameof(Zendabex.Core.Models.DocumentRecord.DisplayName);
        /// <summary>
        /// Unlike the line above, "Summary" is a plain literal, so the compiler does not tie it to
        /// any member and a rename elsewhere would not reach it.
        /// </summary>
        public static string ResultDisplayMember() => "Summary";
        public static string ResultListAccessibleName() => "Matches";
        public static string ItemComboAccessibleName() => "Document";
        public static string ItemComboToolTip() => "The document shown below";
        public static string SourceComboAccessibleName() => "Folder";
        public static string SourceComboToolTip() => "Show only the documents in this folder";
        public static string AllSourcesItem() => "All folders";
        public static string SearchBoxAccessibleName() => "Search";
        public static string SearchBoxToolTip() => "Search the text of the indexed documents";
        public static string ClearButtonAccessibleName() => "Clear search";
        public static string ClearButtonToolTip() => "Clear the search text";
        public static string ToggleButtonAccessibleName() => "Snip tool";
        public static string ToggleButtonToolTip() => "Turn the snip tool on or off";
        public static string DeleteButtonText() => "Delete";
        public static string CopyButtonText() => "Copy";
        public static string StatusReadyText() => "Ready";
        public static string ItemMenuText() => "Open document";
        /// <summary>
        /// The prefix ends in a left curly quote and LookupString905 is the matching right one, so
        /// with a document name between them the text reads Open “Report”.
        /// </summary>
        public static string ItemMenuPrefix() => "Open \u201C";
        public static string LookupString905() => "\u201D";
        public static string CloseSelectionText() => "Close";
        /// <summary>
        /// The three parts frame two counts: "Showing " + 3 + " of " + 10 + " documents" gives
        /// "Showing 3 of 10 documents".
        /// </summary>
        public static string CountToolTipPrefix() => "Showing ";
        public static string CountToolTipMiddle() => " of ";
        public static string CountToolTipSuffix() => " documents";
        public static string NoSelectionText() => "No matches found.";
        /// <summary>
        /// An empty prefix and the suffix " matches" turn a count of 5 into "5 matches".
        /// </summary>
        public static string SelectedCountPrefix() => string.Empty;
        public static string SelectedCountSuffix() => " matches";
        /// <summary>
        /// A bare line feed rather than Environment.NewLine, so it is the same on every platform.
        /// </summary>
        public static string LineSeparator() => "\n";
        public static string DetailSeparator() => " ";
        public static string BadgeText() => "Match";
        public static string ItemHeightLayoutReason() => "ItemHeight";

        // DocumentIdPicker: document folders.
        public static string LookupString871() => "Drag documents onto a folder to move them, or select documents and index them.";
        public static string LookupString872() => "Document folders";
        public static string LookupString873() => "New folder";
        public static string LookupString874() => "Rename";
        public static string LookupString875() => "Remove";
        public static string LookupString876() => "Move to";
        public static string LookupString877() => "Index selected";
        public static string LookupString878() => "Document folders";
        public static string LookupString1090() => "Rename folder";
        public static string LookupString1091() => "Remove this folder and its subfolders? Their documents stay in the project without them.";
        public static string LookupString1092() => "Select the documents to index first.";
        public static string LookupString1093() => "Zendabex.DocumentIds";
        public static string LookupString1094() => "Select the documents to move first.";
        /// <summary>
        /// A suffix that follows a count, so 3 gives "3 document(s) moved.".
        /// </summary>
        public static string LookupString1095() => " document(s) moved.";

        // DocumentSelectionDialog: documents to index.
        public static string LookupString879() => "Folder";
        public static string LookupString880() => "Documents";
        public static string LookupString881() => "Index";
        public static string LookupString882() => "Index documents";
        public static string LookupString883() => "Check the documents to index. Checks are kept when you switch folders.";
        public static string LookupString884() => "Check all";
        public static string LookupString885() => "Uncheck all";
        public static string LookupString886() => "Check selected";
        /// <summary>
        /// LookupString887 and LookupString888 are a prefix and a suffix, with the number of
        /// checked documents set between them.
        /// </summary>
        public static string LookupString887() => "Index (";
        public static string LookupString888() => " document(s) checked";

        // DocumentOverviewDialog: documents or folders to export.
        public static string LookupString891() => "Export";
        public static string LookupString893() => "Export folders";
        public static string LookupString894() => "Export documents";
        public static string LookupString895() => "Check the folders whose documents are exported.";
        public static string LookupString896() => "Check the documents to export.";
        public static string LookupString897() => "Documents";
        public static string LookupString898() => "Folders";
        public static string LookupString899() => "Documents";
        public static string LookupString900() => "Check all";
        public static string LookupString901() => "Uncheck all";
        /// <summary>
        /// As in the index dialog, LookupString902 precedes the count and LookupString903 or
        /// LookupString904 follows it, for folders or for documents.
        /// </summary>
        public static string LookupString902() => "Export (";
        public static string LookupString903() => " folder(s) checked";
        public static string LookupString904() => " document(s) checked";

        // ColorPickerDialog: title, palette, swatch tag, value field and messages.
        public static string LookupString410() => "Choose a colour";
        /// <summary>
        /// The eighteen swatches from LookupString411 to LookupString428 are #RRGGBB strings. Six
        /// of them equal the AppSettings defaults: 411 is the text colour, 413 the table, 414 the
        /// number, 416 the date, 418 the marked comment and 419 the sum colour.
        /// </summary>
        public static string LookupString411() => "#0F6B46";
        public static string LookupString412() => "#22C55E";
        public static string LookupString413() => "#0891B2";
        public static string LookupString414() => "#2563EB";
        public static string LookupString415() => "#4F46E5";
        public static string LookupString416() => "#7C3AED";
        public static string LookupString417() => "#DB2777";
        public static string LookupString418() => "#DC2626";
        public static string LookupString419() => "#D97706";
        public static string LookupString420() => "#CA8A04";
        public static string LookupString421() => "#65A30D";
        public static string LookupString422() => "#059669";
        public static string LookupString423() => "#0284C7";
        public static string LookupString424() => "#9333EA";
        public static string LookupString425() => "#E11D48";
        public static string LookupString426() => "#EA580C";
        public static string LookupString427() => "#475569";
        public static string LookupString428() => "#1F2937";
        public static string LookupString429() => "Colour (#RRGGBB)";
        public static string LookupString280() => "swatch";
        public static string LookupString913() => "OK";
        /// <summary>
        /// The example #0F6B46 is the first swatch, LookupString411: a '#' followed by six
        /// hexadecimal digits, two each for red, green and blue.
        /// </summary>
        public static string LookupString914() => "Enter six hexadecimal digits, for example #0F6B46.";

        // ReferenceDialog: cross-reference of a document.
        public static string LookupString915() => "Test reference";
        public static string LookupString916() => "Reference number";
        public static string LookupString917() => "Use this test reference for the whole project";
        public static string LookupString918() => "Cross-reference";
        public static string LookupString919() => "Choose the number this document gets under the test reference.";
        public static string LookupString920() => "OK";
        public static string LookupString921() => "Enter a test reference and choose a number.";
        /// <summary>
        /// LookupString230 holds "Number", the same word as the glyph key cqp, as a separate
        /// literal.
        /// </summary>
        public static string LookupString230() => "Number";

        // PathPickerDialog: publishing the project to a shared folder.
        public static string LookupString869() => "Shared folder";
        public static string LookupString922() => "Keep the project in the workbook only";
        public static string ManualPathOption() => "Also publish it to this shared folder:";
        public static string LookupString923() => "Shared folder path";
        public static string LookupString924() => "The project is currently published to a shared folder.";
        public static string LookupString925() => "The project is currently kept in the workbook only.";
        public static string LookupString926() => "The documents stay in the workbook and are not copied anywhere else.";
        /// <summary>
        /// The rule that the shared folder lies outside the add-in's working folder is only stated
        /// in this text; nothing in this file checks it.
        /// </summary>
        public static string LookupString927() => "The documents are copied into the shared folder and kept up to date when the workbook is saved. The folder must lie outside the add-in's working folder.";
        public static string LookupString928() => "OK";
        /// <summary>
        /// Three full stops, not the single ellipsis character.
        /// </summary>
        public static string Browse() => "Browse...";
        public static string LookupString929() => "Choose the shared folder for the project.";
        /// <summary>
        /// Each "\\" in the literal becomes one backslash in the shown text.
        /// </summary>
        public static string LookupString930() => "Enter a full folder path, for example C:\\Projects\\Shared.";

        // ReviewStatusDialog.
        public static string LookupString978() => "Review snip";
        public static string LookupString979() => "Status:";
        public static string LookupString980() => "Comment:";

        // TableViewerForm.
        public static string LookupString981() => "Table";
        public static string LookupString982() => "Show all";
        public static string LookupString983() => "Grid lines";
        public static string LookupString984() => "Cells";
        public static string LookupString985() => "Check the table against the page and correct any cell before inserting it.";
        public static string LookupString986() => "Insert table";
        public static string LookupString987() => "column";
        public static string LookupString988() => "Column ";
        /// <summary>
        /// LookupString989 and LookupString990 frame the table size: 3 + " rows × " + 4 + "
        /// columns" gives "3 rows × 4 columns", where × is U+00D7.
        /// </summary>
        public static string LookupString989() => " rows \u00D7 ";
        public static string LookupString990() => " columns";

        // RangePickerForm and RangeSelectionForm: shared texts.
        public static string LookupString956() => "The first row is a header";
        public static string LookupString959() => "Use selection";
        public static string LookupString960() => "Select cells in this workbook.";
        public static string LookupString962() => "Select at most 5000 rows.";
        public static string LookupString963() => "Select at least one row.";
        /// <summary>
        /// A right arrow (U+2192) with a space on each side, so joining a and b with it gives "a →
        /// b".
        /// </summary>
        public static string LookupString965() => " \u2192 ";
        public static string LookupString966() => " (no header row)";
        public static string LookupString967() => " (first row is a header)";
        public static string LookupString821() => "Both ranges must have the same number of rows.";
        public static string LookupString823() => "With a header row, the ranges need at least one more row of data.";

        // RangePickerForm: matching one column of identifiers.
        public static string DialogTitle() => "Match identifiers";
        public static string LookupString952() => "mainLayout";
        public static string LookupString953() => "Select the column of identifiers and pick it, then pick the column that receives the snip links. Both must have the same number of rows.";
        public static string LookupString954() => "Identifiers:";
        public static string LookupString955() => "Link column:";
        public static string LookupString957() => "Pick both columns to continue.";
        public static string LookupString958() => "Match";
        public static string InvalidSelectionMessage() => "Select a single range of cells.";
        public static string LookupString961() => "Select a single column.";
        public static string LookupString964() => "With a header row, each column needs at least two rows.";

        // RangeSelectionForm: matching several columns at once.
        public static string LookupString203() => "Match several columns";
        public static string LookupString968() => "rootLayout";
        /// <summary>
        /// LookupString969 and LookupString976 both state the bounds 2 and 10 for the value
        /// columns, so changing the bounds means editing both texts.
        /// </summary>
        public static string LookupString969() => "Pick the value columns (2 to 10, in one or more areas on the same rows), then the columns that receive the snip links, of the same size.";
        public static string LookupString970() => "Value columns:";
        public static string LookupString971() => "Link columns:";
        public static string LookupString972() => "Pick both ranges to continue.";
        public static string LookupString973() => "Match";
        public static string LookupString974() => "Select a range of cells.";
        public static string LookupString975() => "All areas of the selection must cover the same rows.";
        public static string LookupString976() => "Select between 2 and 10 columns.";
        /// <summary>
        /// Pairs with LookupString821: that one asks for ranges with the same number of rows, this
        /// one for ranges with the same number of columns.
        /// </summary>
        public static string LookupString977() => "Both ranges must have the same number of columns.";
    }
}
