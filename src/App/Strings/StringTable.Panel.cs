/*
 * Supplies the fixed texts of the task pane. These are the command ids that RunCommand compares,
 * dialog titles and captions, status, warning and error messages, separators, number and date
 * formats, file dialog filters, and the pieces of messages that are assembled from parts. Each
 * member is a parameterless static method with no shared state. Most return a string literal; a
 * few return another member's value or a nameof expression. Many texts are fragments that begin or
 * end with a space, a colon or a line break so that a number, name or path fits between them.
 * Changing that spacing changes every message built from them.
 */
namespace App.Strings
{
    /// <summary>The texts, command ids, names and formats of the task pane (ExportPanel and its parts).</summary>
    internal static partial class StringTable
    {
        // Command ids: RunCommand compares them, the ribbon maps its button ids to them.
        public static string CommandRefreshSnips() => "RefreshSnips";
        /// <summary>
        /// Every id in this group differs from all the others. A new id has to differ from each of
        /// them, or a comparison meant for it would also catch another command.
        /// </summary>
        public static string CommandEditTestReference() => "EditTestReference";
        public static string CommandReload() => "Reload";
        public static string CommandSyncLinks() => "SyncLinks";
        public static string CommandThreadCount() => "ThreadCount";
        public static string CommandShowSetup() => "ShowSetup";
        public static string CommandShowOperations() => "ShowOperations";
        /// <summary>
        /// Its text differs from CommandShowOperations, so code that is to handle both ids alike
        /// has to compare against each one.
        /// </summary>
        public static string CommandShowOperationsAlias() => "ShowSettings";
        public static string CommandSelectionChange() => "SelectionChange";
        public static string CommandLinkSelectedCells() => "LinkSelectedCells";
        public static string CommandAnalyze() => "Analyze";
        public static string CommandMapping() => "Mapping";
        public static string CommandEditDocument() => "EditDocument";
        public static string CommandRunPending() => "RunPending";
        public static string CommandRunPartial() => "RunPartial";
        /// <summary>
        /// "RunAll" shares no text with "RunPartial", so it matches only where it is compared on
        /// its own.
        /// </summary>
        public static string CommandRunPartialAlias() => "RunAll";
        public static string CommandRunComplete() => "RunComplete";
        public static string CommandRunStale() => "RunStale";
        public static string CommandStartWork() => "StartWork";
        public static string CommandImportProject() => "ImportProject";
        // Also the caption of the confirmation before a project is opened.
        public static string CommandOpenProject() => "Open project";
        public static string CommandSyncCells() => "SyncCells";
        public static string CommandOpenLogFolder() => "OpenLogFolder";
        public static string CommandOpenWorkingFolder() => "OpenWorkingFolder";
        public static string CommandImportFolder() => "ImportFolder";
        public static string CommandPublishProject() => "PublishProject";
        public static string CommandCreateSnip() => "CreateSnip";
        /// <summary>
        /// This id starts with the full text of CommandCreateSnip. Only an exact comparison tells
        /// the two apart; a StartsWith test on "CreateSnip" matches both.
        /// </summary>
        public static string CommandCreateSnipDirect() => "CreateSnipDirect";

        // Settings window sections, the program that opens a folder, the built-in OCR engine.
        public static string SetupDialogTitle() => SettingsSetupSection();
        public static string OperationsDialogTitle() => SettingsOperationsSection();
        public static string FolderBrowserProgram() => "xdg-open";
        /// <summary>
        /// Returns the same text as BuiltInOcrEngineName but as a separate literal, so changing one
        /// leaves the other as it is.
        /// </summary>
        public static string DefaultIndexFolder() => "Tesseract";

        // Licence gate and shared captions.
        public static string LicenceRequiredStatus() => "A valid licence is required. Sign in from the ribbon's account button.";
        public static string ErrorCaption() => "Error";
        public static string OperationInProgress() => "Another operation is running. Wait until it has finished.";
        public static string LookupString156() => "Another operation is running. Wait until it has finished.";
        public static string WorkbookNotActive() => "The workbook of this pane is no longer the active workbook. Activate it and try again.";
        /// <summary>
        /// Ends with a colon and a space, so a sheet name can follow directly: for a sheet "Data",
        /// the text reads "Sheet not found: Data".
        /// </summary>
        public static string SheetNotFound() => "Sheet not found: ";
        public static string SelectSnipFirst() => "Select a snip first.";
        public static string ReviewSavedStatus() => "Review saved.";

        // Separators and formats.
        public static string BlankText() => string.Empty;
        /// <summary>
        /// nameof yields the simple property name "Label" as a compile-time constant, so renaming
        /// that property without changing this line stops the build instead of leaving a stale
        /// name.
        /// </summary>
        public static string CategoryDisplayMember() => nameof(ZendaBex.Excel.VaultItem.Label);
        /// <summary>
        /// Only a line feed, not Environment.NewLine. On Windows, text joined with it holds "\n"
        /// where Environment.NewLine would give "\r\n".
        /// </summary>
        public static string LineBreak() => "\n";
        public static string LookupString184() => "\n";
        public static string LookupString96() => ", ";
        /// <summary>
        /// Each of these two fragments sits between two values. 3, this text and 10 read "3 of 10",
        /// and a file name, PageSeparator and 2 read "a.pdf, page 2".
        /// </summary>
        public static string CountSeparator() => " of ";
        public static string PageSeparator() => ", page ";
        public static string PathErrorSeparator() => ": ";
        public static string SheetListSeparator() => ", ";
        /// <summary>
        /// Joins errors with a semicolon where SheetListSeparator and LookupString96 use a comma:
        /// errors "x" and "y" joined read "x; y".
        /// </summary>
        public static string ErrorListSeparator() => "; ";
        /// <summary>
        /// Both texts begin with a space, so they can follow the full stop of a first message, as
        /// in "Write failed. Restoring the cells failed too: locked".
        /// </summary>
        public static string ErrorDetailSeparator() => " Restoring the cells failed too: ";
        public static string RollbackFailedSeparator() => " Restoring the cells failed too: ";
        /// <summary>
        /// A custom numeric format with exactly one decimal place: 3 gives "3.0" and 1.234 gives
        /// "1.2". The decimal mark follows the culture used for formatting.
        /// </summary>
        public static string MemoryFormat() => "0.0";
        public static string DialogFontName() => DefaultFontName();

        // Folder and file names of the export (UniqueFilePath, BuildCategoryPath).
        public static string UnfiledCategory() => "Unfiled";
        public static string EmptySegmentName() => "Unnamed";
        /// <summary>
        /// "." and ".." name the current and parent directory in a file path, so a folder segment
        /// equal to either does not make a folder of its own. ReservedSegmentPrefix and
        /// DotReplacement give an underscore, which has no such meaning.
        /// </summary>
        public static string SingleDot() => ".";
        public static string DoubleDot() => "..";
        public static string ReservedSegmentPrefix() => "_";
        public static string DotReplacement() => "_";
        public static string DefaultDocumentName() => "Document";
        /// <summary>
        /// Holds its leading dot, so it is appended as is: "Document" and this suffix give
        /// "Document.pdf".
        /// </summary>
        public static string ExportFileSuffix() => ".pdf";
        /// <summary>
        /// A taken name, this separator and a number give "Document_2". DuplicateNumberFormat "0"
        /// writes a whole number with no group separators, so 1000 gives "1000", not "1,000".
        /// </summary>
        public static string DuplicateSeparator() => "_";
        public static string DuplicateNumberFormat() => "0";
        /// <summary>
        /// Ends with "for " and a space, so the path that found no free name follows directly.
        /// </summary>
        public static string UniquePathFailed() => "No free file name was found for ";

        // Folder choices of the pane.
        public static string AllCategoriesLabel() => "All folders";
        public static string UncategorizedLabel() => "Uncategorized";
        public static string MappingSavedStatus() => "Document folders saved.";

        // Worker threads dialog.
        public static string ThreadDialogTitle() => "Worker threads";
        /// <summary>
        /// Each text begins with a space and the first two end with a line break. A number put
        /// before each one makes one line per text, as in "8 processors".
        /// </summary>
        public static string ThreadInfoProcessors() => " processors\n";
        public static string ThreadInfoMemory() => " GB of memory available\n";
        /// <summary>
        /// The line break before the prompt puts "Number of worker threads:" on its own last line.
        /// </summary>
        public static string ThreadInfoDefault() => " worker threads are recommended for this computer.\nNumber of worker threads:";
        public static string ThreadCountAccessibleName() => "Worker threads";
        public static string OkButtonText() => "OK";
        public static string ThreadCountSavedSuffix() => " worker threads saved.";
        /// <summary>
        /// OkButtonText, PromptOkButtonText and OkButton each return "OK" from a separate literal,
        /// so changing one leaves the others unchanged.
        /// </summary>
        public static string PromptOkButtonText() => "OK";

        // Test reference and cross-reference.
        public static string TestReferenceTitle() => "Test reference";
        public static string TestReferencePrompt() => "Test reference of the project:";
        /// <summary>
        /// The limit of 80 appears here only as text. A length check that uses another number
        /// elsewhere would not change this message.
        /// </summary>
        public static string TestReferenceTooLong() => "The test reference may have at most 80 characters.";
        /// <summary>
        /// Both prefixes end with a colon and a space, so the saved value follows directly: "Test
        /// reference saved: T-1".
        /// </summary>
        public static string TestReferenceSavedPrefix() => "Test reference saved: ";
        public static string DocumentUpdatedPrefix() => "Cross-reference saved: ";

        // Opening a project: the state file (project.xml) of a project folder, or a saved package.
        public static string ProjectFileFilter() => "Zendabex projects (*.zdxp, project.xml)|*.zdxp;*.xml|All files (*.*)|*.*";
        public static string OpenProjectConfirmation() => "The project of this workbook is replaced by the project you opened. Continue?";
        /// <summary>
        /// Holds ".xml" with its dot, the extension of the state file. The package extension is
        /// dkb. ProjectFileFilter is pairs of description and pattern joined by "|", with several
        /// patterns in one pair joined by ";".
        /// </summary>
        public static string ArchiveExtension() => ".xml";
        public static string ProjectOpenedStatus() => "Project opened.";

        // Saving the project as a package (SaveProjectArchiveAsync).
        public static string djy() => "Zendabex project (*.zdxp)|*.zdxp";
        /// <summary>
        /// Holds no leading dot, unlike dkb. djy above uses the same extension in its pattern
        /// "*.zdxp".
        /// </summary>
        public static string djz() => "zdxp";
        public static string dka() => "Zendabex project ";
        /// <summary>
        /// A custom date format: four-digit year, then two-digit month and day, joined by hyphens.
        /// Upper-case MM is the month; lower-case mm would be minutes.
        /// </summary>
        public static string dcq() => "yyyy-MM-dd";
        public static string dkb() => ".zdxp";
        public static string dkc() => "Project saved.";
        public static string dkd() => "Saving the project cancelled.";
        public static string djw() => "The operation failed.";

        // Re-applying the cell links.
        public static string SyncCellsConfirmation() => "Write the links of all snips into their cells again? Cells that are already linked are kept.";
        public static string SyncCellsCaption() => "Re-apply cell links";
        public static string SingleCellRequired() => "A stored cell link must name a single cell.";
        /// <summary>
        /// With counts placed before each fragment, this text and SkippedSuffix read "12 cells
        /// linked, 3 snips skipped."
        /// </summary>
        public static string LinkedCellsSuffix() => " cells linked, ";
        public static string SkippedSuffix() => " snips skipped.";
        public static string SyncWarningIntro() => "Some links could not be restored.";
        /// <summary>
        /// This text and SyncWarningOutro start with a line break, so after SyncWarningIntro each
        /// begins its own line.
        /// </summary>
        public static string MissingSheetsPrefix() => "\nMissing sheets: ";
        public static string SyncWarningOutro() => "\nSnips whose cells are gone were skipped. Link them again where needed.";
        public static string SyncWarningCaption() => "Cell links";

        // Snip tool, jumping to a snip's cell and restoring its link.
        public static string SnipToolActiveStatus() => "Snip tool on: select a region on the page.";
        public static string SnipToolSuspendedStatus() => "Snip tool off.";
        public static string SelectRestoreCellFirst() => "Select the cell that is to receive the snip's link first.";
        /// <summary>
        /// Ends with "to " and a space, and SnipMissingPromptEnd is only "?", so a cell address
        /// fits between them: "... Link it to B4?".
        /// </summary>
        public static string SnipMissingPromptStart() => "No cell in the workbook is linked to this snip. Link it to ";
        public static string SnipMissingPromptEnd() => "?";
        public static string SnipRecoveryTitle() => "Restore snip link";
        /// <summary>
        /// The two texts close around a sheet name with quotes: "The sheet "Data" is hidden. Unhide
        /// it to go to the snip's cell."
        /// </summary>
        public static string HiddenSheetStart() => "The sheet \"";
        public static string HiddenSheetEnd() => "\" is hidden. Unhide it to go to the snip's cell.";
        /// <summary>
        /// Ends with a space, so a cell address follows directly: "Went to B4".
        /// </summary>
        public static string JumpedToStatus() => "Went to ";

        // Comments on a page.
        public static string FormatCommentTitle() => "Comment";
        public static string FontSizeLabel() => "Font size";
        public static string WidthPercentLabel() => "Width %";
        public static string HeightPercentLabel() => "Height %";
        public static string OkButton() => "OK";
        public static string CancelButton() => "Cancel";
        public static string CommentTextRequired() => "Enter the text of the comment.";
        public static string CommentAddedStatus() => "Comment added.";
        public static string CommentUpdatedStatus() => "Comment updated.";
        public static string CommentResizedStatus() => "Comment resized.";
        public static string CommentDeletedStatus() => "Comment deleted.";
        /// <summary>
        /// Unlike the other comment texts in this group, this one is a complaint about space, not
        /// an outcome of an action.
        /// </summary>
        public static string CommentTooSmall() => "The box is too small for the text of the comment.";
        public static string DeleteCommentPrompt() => "Delete this comment?";
        public static string DeleteCommentTitle() => "Delete comment";

        // Snip menu of the page viewer.
        public static string GoToCellMenu() => "Go to cell";
        public static string ReviewMenu() => "Review...";
        public static string RemoveLinkMenu() => "Remove link";

        // Indexing progress (prefix, file, done/total, thread count, then ")").
        public static string IndexingProgressPrefix() => "Indexing ";
        public static string ReadingProgressPrefix() => "Reading ";
        /// <summary>
        /// Opens a parenthesis that this group leaves open; its own comment says a ")" follows the
        /// count, as in " (threads: 4)".
        /// </summary>
        public static string ThreadCountPrefix() => " (threads: ";

        // Overwriting cells and checking picked ranges.
        public static string OverwriteCellsPrompt() => "The target cells already hold content or snips. Overwrite them?";
        public static string OverwriteCellsCaption() => "Overwrite cells";
        /// <summary>
        /// Both texts begin with a space and have no subject, so a range name such as
        /// LookupString819's text goes before them: "The identifier range must be one column of 1
        /// to 5000 rows."
        /// </summary>
        public static string SingleColumnRequired() => " must be one column of 1 to 5000 rows.";
        public static string ColumnsRequired() => " must be 1 to 10 columns side by side on the same rows, with at most 5000 rows.";

        // Creating a snip (ApplySnipTypeAsync); the log lines go to the error log.
        public static string LookupString739() => "Open a document and select a region on the page first.";
        public static string LookupString740() => "Snip: type ";
        public static string LookupString741() => ", page ";
        /// <summary>
        /// This text and LookupString760 end with ": " and a space, so a value such as True follows
        /// directly.
        /// </summary>
        public static string LookupString742() => "Excel window was topmost: ";
        public static string LookupString743() => "Reading the text of the region...";
        public static string LookupString744() => "Snip: loading the region text from the document";
        public static string LookupString745() => "Recognising the text of the region...";
        public static string LookupString746() => "Snip: recognising the region text";
        /// <summary>
        /// Both messages state that nothing was written, for a busy Excel and for a cell that
        /// changed in the meantime.
        /// </summary>
        public static string LookupString747() => "Excel is busy (a cell may be in edit mode); nothing was written.";
        public static string LookupString748() => "The cell changed meanwhile; nothing was written.";
        public static string LookupString749() => "No words were found in the selected region.";
        public static string LookupString750() => "The table could not be read.";
        public static string LookupString751() => "The table does not fit on the sheet from the selected cell.";
        /// <summary>
        /// Ends with a space, so the recognised text follows directly.
        /// </summary>
        public static string LookupString752() => "Read as: ";
        public static string LookupString753() => "The region holds no text.";
        public static string LookupString754() => "The cell's value is no longer the sum of its snips; it was changed by hand.";
        public static string LookupString755() => "The cell's formula was changed by hand.";
        public static string LookupString756() => "Snip: writing snips: ";
        public static string LookupString757() => "Snip: snips written";
        /// <summary>
        /// Begins with a space, so a count goes before it: "3 snip(s) written."
        /// </summary>
        public static string LookupString758() => " snip(s) written.";
        public static string LookupString759() => "Snip cancelled.";
        public static string LookupString760() => "Excel window topmost restored: ";

        // Exporting documents with their snips (ExportToFolderAsync).
        public static string LookupString761() => "Choose the folder for the documents of the selected folder.";
        /// <summary>
        /// The four folder prompts differ only in which documents they name: the selected folder,
        /// all documents, the chosen documents, or the chosen folders.
        /// </summary>
        public static string LookupString762() => "Choose the folder for all documents, sorted into their folders.";
        public static string LookupString763() => "Choose the folder for the chosen documents.";
        public static string LookupString764() => "Choose the folder for the documents of the chosen folders.";
        public static string LookupString765() => "There are no documents to export.";
        /// <summary>
        /// With counts placed before each fragment, this text and LookupString767 read "14 files
        /// written for 5 documents."
        /// </summary>
        public static string LookupString766() => " files written for ";
        public static string LookupString767() => " documents.";
        public static string LookupString768() => "Export errors";
        public static string LookupString769() => "Export cancelled.";

        // Importing documents and folders.
        public static string LookupString770() => "Import documents";
        /// <summary>
        /// One filter pair lists seven document patterns joined by ";", and a second pair lists all
        /// files.
        /// </summary>
        public static string LookupString771() => "Documents (*.pdf;*.doc;*.docx;*.docm;*.dot;*.dotx;*.rtf)|*.pdf;*.doc;*.docx;*.docm;*.dot;*.dotx;*.rtf|All files (*.*)|*.*";
        public static string LookupString772() => "Choose the folder whose documents (with its subfolders) are imported.";
        public static string LookupString773() => "Import folder";
        public static string LookupString774() => "Project folder for the imported documents:";
        public static string LookupString775() => "Folders that could not be read";
        public static string djx() => "Importing document ";
        /// <summary>
        /// crx is ": ", the same text as PathErrorSeparator and FailureSeparator but a separate
        /// method. djx ends with a space, so a number or name follows directly.
        /// </summary>
        public static string crx() => ": ";
        public static string LookupString776() => "Indexing ";
        public static string LookupString777() => " new documents...";
        public static string LookupString778() => "Indexing cancelled; the documents were imported.";
        /// <summary>
        /// This prefix, or LookupString780, then a count with LookupString781, a count with
        /// LookupString782 and LookupString783 read "Import finished: 8 documents, 2 errors."
        /// </summary>
        public static string LookupString779() => "Import finished: ";
        public static string LookupString780() => "Import cancelled: ";
        public static string LookupString781() => " documents, ";
        public static string LookupString782() => " errors";
        public static string LookupString783() => ".";
        /// <summary>
        /// Begins with a semicolon, so it can continue a sentence that ends just before it.
        /// </summary>
        public static string LookupString784() => "; new documents are indexed after import.";
        public static string LookupString785() => "Import errors";

        // Reading and indexing document text.
        public static string LookupString786() => "Reading the text of ";
        public static string LookupString787() => " documents...";
        public static string LookupString788() => "The text of ";
        /// <summary>
        /// Placed around a count, the two texts read "The text of 4 documents is not indexed yet.
        /// Index them now? This can take a while."
        /// </summary>
        public static string LookupString789() => " documents is not indexed yet. Index them now? This can take a while.";
        public static string LookupString790() => "Index documents";
        public static string LookupString791() => "Indexing ";
        public static string LookupString792() => " documents...";
        public static string LookupString793() => "The OCR engine ";
        /// <summary>
        /// Placed around an engine name, this text and LookupString793 read "The OCR engine X is
        /// not installed yet; installing it...".
        /// </summary>
        public static string LookupString794() => " is not installed yet; installing it...";
        public static string LookupString795() => "Indexing with ";
        public static string LookupString796() => "...";
        public static string LookupString797() => "Indexed: ";
        public static string LookupString798() => " documents.";
        public static string LookupString799() => "Indexing warnings";
        public static string LookupString800() => "Indexing cancelled.";
        /// <summary>
        /// Begins with a space and needs a count before it: "2 documents could not be indexed."
        /// </summary>
        public static string LookupString801() => " documents could not be indexed.";
        public static string LookupString802() => "All documents are indexed.";
        public static string LookupString803() => "Indexing errors";
        public static string LookupString804() => "Indexing cancelled.";
        public static string LookupString805() => "The document is already indexed.";
        public static string LookupString806() => "The document is already indexed and has text.";
        /// <summary>
        /// Begins with a colon, so a document name goes before it: "a.pdf: indexing the document
        /// again...".
        /// </summary>
        public static string LookupString807() => ": indexing the document again...";
        public static string LookupString808() => "The document was indexed again.";
        public static string LookupString809() => "Indexing cancelled.";

        // Moving a snip's region (MoveSnipAsync).
        public static string LookupString810() => "Snip move: start";
        /// <summary>
        /// This question and LookupString812 go together as the text and caption of one prompt
        /// about cells edited by hand.
        /// </summary>
        public static string LookupString811() => "A cell linked to this snip no longer shows the snip's value; it was changed by hand. Overwrite it?";
        public static string LookupString812() => "Overwrite edited cells";
        public static string LookupString813() => "Reading the text of the new region...";
        public static string LookupString814() => "Recognising the text of the page...";
        public static string LookupString815() => "Snip move: done";
        public static string LookupString816() => "Snip moved; ";
        /// <summary>
        /// After LookupString816 and a count, the text reads "Snip moved; 3 linked cells updated."
        /// </summary>
        public static string LookupString817() => " linked cells updated.";
        public static string LookupString818() => "Moving the snip cancelled.";

        // Matching identifiers (one column) and several columns against the documents.
        public static string LookupString202() => "Match identifiers";
        /// <summary>
        /// These two range names carry no trailing space or full stop: each is a subject to be put
        /// in front of a fragment such as SingleColumnRequired.
        /// </summary>
        public static string LookupString819() => "The identifier range";
        public static string LookupString820() => "The link range";
        public static string LookupString822() => "Both ranges must have the same number of columns.";
        public static string LookupString824() => "The link range must not overlap the identifier range.";
        public static string LookupString825() => "Matching against ";
        public static string LookupString846() => "Matching against ";
        /// <summary>
        /// After LookupString825 and a count, the text reads "Matching against 40 indexed
        /// documents...".
        /// </summary>
        public static string LookupString826() => " indexed documents...";
        public static string LookupString827() => " rows matched in ";
        /// <summary>
        /// Ends with a full stop and a space, so a further sentence such as LookupString829's can
        /// follow it.
        /// </summary>
        public static string LookupString828() => " indexed documents. ";
        public static string LookupString829() => " documents are not indexed yet. Index them and match again?";
        public static string LookupString830() => "Documents not indexed";
        public static string LookupString847() => "Documents not indexed";
        public static string LookupString831() => "Some documents could not be indexed:\n";
        public static string LookupString832() => "Indexing errors";
        public static string LookupString833() => "Matched on ";
        /// <summary>
        /// Placed around a count, this text and LookupString833 read "Matched on 3 columns".
        /// </summary>
        public static string LookupString834() => " columns";
        public static string LookupString848() => "Matched by identifier";
        /// <summary>
        /// Begins with a space and sits in parentheses, so it can be appended to a match text.
        /// </summary>
        public static string LookupString835() => " (position not found)";
        public static string LookupString836() => "Some link cells already hold content or snips. Overwrite them?";
        public static string LookupString849() => "Some link cells already hold content or snips. Overwrite them?";
        public static string LookupString837() => " rows linked, ";
        /// <summary>
        /// Placed after counts, the two fragments read "10 rows linked, 2 rows without a match".
        /// </summary>
        public static string LookupString838() => " rows without a match";
        public static string LookupString850() => " cells linked, ";
        public static string LookupString851() => " identifiers without a match";
        public static string LookupString839() => " (header row skipped)";
        public static string LookupString840() => "; ";
        public static string LookupString841() => " documents not indexed were left out.";
        public static string LookupString842() => " rows found no single match for all ";
        /// <summary>
        /// Placed around the column count, this text and LookupString842 read "2 rows found no
        /// single match for all 3 columns; their link cells were cleared."
        /// </summary>
        public static string LookupString843() => " columns; their link cells were cleared.";
        public static string LookupString844() => "Rows without a match";
        public static string LookupString845() => "Matching cancelled.";
        /// <summary>
        /// Ends with a colon and a space, so a list of rows can follow directly.
        /// </summary>
        public static string LookupString852() => "These rows found no match: ";
        public static string LookupString853() => "Identifiers without a match";
        public static string LookupString854() => "Matching cancelled.";

        // Searching the documents.
        public static string LookupString855() => "Enter a search text first.";
        /// <summary>
        /// The message states that results were discarded because the selected cell changed during
        /// the search.
        /// </summary>
        public static string LookupString856() => "The selected cell changed during the search; the results were discarded.";
        public static string LookupString857() => " matches";
        /// <summary>
        /// The 200 in this text is part of the text only. Any cap on the number of listed matches
        /// sits elsewhere, and a different number there does not change this text.
        /// </summary>
        public static string LookupString858() => " (showing the first 200)";
        public static string LookupString859() => "No matches found.";
        public static string LookupString860() => "; ";
        /// <summary>
        /// Begins with a space and needs a count before it. After LookupString860's "; ", it
        /// continues a match line: "5 matches; 1 documents could not be read."
        /// </summary>
        public static string LookupString861() => " documents could not be read.";
        public static string LookupString862() => "Search cancelled.";
        public static string LookupString863() => "The selected cell is empty.";

        // Publishing the project to a shared folder (ExportWorkbook).
        public static string LookupString864() => "The shared folder must lie outside the add-in's working folder.";
        public static string LookupString865() => "Publishing the project...";
        /// <summary>
        /// LookupString867 is only ".", so a folder path between the two texts ends the sentence:
        /// "The project was published to X."
        /// </summary>
        public static string LookupString866() => "The project was published to ";
        public static string LookupString867() => ".";
        public static string LookupString868() => "The project is now kept in the workbook only.";
        public static string LookupString870() => "Publishing cancelled.";
    }
}
