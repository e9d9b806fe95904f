/*
 * Holds the nested helper types of the ExportPanel user control. Some are plain data holders for
 * pending cell writes and candidate rows. One stateless shared instance supplies the predicates
 * and projections used as delegates in LINQ queries. The remaining classes carry captured values,
 * such as a document id, snip id, page number or bounds, into their predicate methods. A few do
 * real work: running page indexing, writing snips into an export folder tree, publishing to a
 * vault folder, driving a comment edit dialog, and writing a snip into linked cells. Their public
 * fields must be set before their methods run, and several fill a delegate field on first use and
 * reuse it afterwards.
 */
using App.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace ZendaBex.Excel
{
    internal sealed partial class ExportPanel : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// One cell write waiting to be applied: the text meant for the cell, the Excel range it
        /// goes to, and the snip and document behind it. DelegateCache reads its range to sort by
        /// row and to test whether the cell already has content.
        /// </summary>
        sealed class PendingSnip
        {
            string cellText;
            ExcelInterop.Range cellRange;
            Zendabex.Core.Models.SnipRecord cellSnip;
            Zendabex.Core.Models.DocumentRecord cellDocument;
            public string CellText
            {
                get { return cellText; }
                set { cellText = value; }
            }
            public ExcelInterop.Range CellRange
            {
                get { return cellRange; }
                set { cellRange = value; }
            }
            public Zendabex.Core.Models.SnipRecord CellSnip
            {
                get { return cellSnip; }
                set { cellSnip = value; }
            }
            public Zendabex.Core.Models.DocumentRecord CellDocument
            {
                get { return cellDocument; }
                set { cellDocument = value; }
            }
        }
        /// <summary>
        /// Pairs a match candidate with the document it was found in, so a list can show both
        /// together.
        /// </summary>
        sealed class CandidateRow
        {
            Zendabex.Core.Models.MatchCandidate match;
            Zendabex.Core.Models.DocumentRecord document;
            public Zendabex.Core.Models.MatchCandidate Match
            {
                get { return match; }
                set { match = value; }
            }
            public Zendabex.Core.Models.DocumentRecord Document
            {
                get { return document; }
                set { document = value; }
            }
            public string Summary
            {
                get
                {
                    // Reads both fields, so it throws NullReferenceException if either was left
                    // unset. For a document shown as "Invoice.pdf", page 3 and evidence "Total",
                    // the result is "Invoice.pdf 3, Total".
                    return document.DisplayName + " " + match.PageNumber + ", " + match.Evidence;
                }
            }
        }
        /// <summary>
        /// Stateless predicates and projections. They are bound as delegates from the single shared
        /// DelegateSource instance, and each result depends only on its argument.
        /// </summary>
        [System.Serializable]
        sealed class DelegateCache
        {
            public static readonly DelegateCache DelegateSource = new DelegateCache();

            /// <summary>
            /// True only when indexing finished and no error was recorded; a null and an empty
            /// IndexError both count as no error.
            /// </summary>
            internal bool IsIndexedWithoutError(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.IndexComplete && string.IsNullOrEmpty(e.IndexError);
            }
            internal bool HasText(Zendabex.Core.Models.PageTextRecord e)
            {
                // Page text made only of whitespace counts as having no text, as does null.
                return !string.IsNullOrWhiteSpace(e.Text);
            }
            /// <summary>
            /// Uses the same string as both the item's key and its label.
            /// </summary>
            internal VaultItem ToVaultItem(string e)
            {
                var item = new VaultItem();
                item.SetKey(e);
                item.SetLabel(e);
                return item;
            }
            internal IEnumerable<string> SnipIdsOfLink(Zendabex.Core.Models.CellLinkRecord e)
            {
                return e.SnipIds;
            }
            /// <summary>
            /// Pairs sheet name with cell address, so snips on the same cell of the same sheet
            /// share one key when grouped.
            /// </summary>
            internal KeyPair<string, string> CellKeyOfSnip(Zendabex.Core.Models.SnipRecord e)
            {
                return new KeyPair<string, string>(e.WorksheetName, e.CellAddress);
            }
            /// <summary>
            /// Rebuilds one cell link from a group keyed by CellKeyOfSnip. Sheet and address come
            /// from the key, and SnipIds keeps the group's snip ids in enumeration order, repeats
            /// included.
            /// </summary>
            internal Zendabex.Core.Models.CellLinkRecord CellLinkFromGroup(IGrouping<KeyPair<string, string>, Zendabex.Core.Models.SnipRecord> e)
            {
                return new Zendabex.Core.Models.CellLinkRecord
                {
                    WorksheetName = e.Key.GetFirst(),
                    CellAddress = e.Key.GetSecond(),
                    SnipIds = e.Select(snip => snip.Id).ToList()
                };
            }
            internal string SnipId(Zendabex.Core.Models.SnipRecord e)
            {
                return e.Id;
            }
            /// <summary>
            /// Wraps the record in a new row with only Document set; PickedDocumentRow builds the
            /// same kind of row.
            /// </summary>
            internal ExportPanel.DocumentRow SelectedDocumentRow(Zendabex.Core.Models.DocumentRecord e)
            {
                return new ExportPanel.DocumentRow { Document = e };
            }
            internal ExportPanel.DocumentRow PickedDocumentRow(Zendabex.Core.Models.DocumentRecord e)
            {
                return new ExportPanel.DocumentRow { Document = e };
            }
            internal string SnipDocumentId(Zendabex.Core.Models.SnipRecord e)
            {
                return e.DocumentId;
            }
            internal string KeyOfDocumentGroup(IGrouping<string, Zendabex.Core.Models.SnipRecord> e)
            {
                return e.Key;
            }
            internal Zendabex.Core.Models.SnipRecord[] GroupSnips(IGrouping<string, Zendabex.Core.Models.SnipRecord> e)
            {
                return e.ToArray();
            }
            internal string DocumentIdOfRow(ExportPanel.DocumentRow e)
            {
                return e.Document.Id;
            }
            internal bool HasNonBlankText(string e)
            {
                return !string.IsNullOrWhiteSpace(e);
            }
            internal bool IsNotBlank(string e)
            {
                return !string.IsNullOrWhiteSpace(e);
            }
            internal bool HasNonEmptyText(string e)
            {
                // Unlike HasNonBlankText, a string of spaces passes here and a null string throws.
                return e.Length > 0;
            }
            internal bool HasSnipValue(Zendabex.Core.Models.SnipRecord e)
            {
                return e != null;
            }
            /// <summary>
            /// Throws on a null snip; IsNonNullSumSnip is the null-tolerant form of this test.
            /// </summary>
            internal bool IsSumSnip(Zendabex.Core.Models.SnipRecord e)
            {
                return e.Type == Zendabex.Core.Models.SnipType.Sum;
            }
            internal bool IsNotSumSnip(Zendabex.Core.Models.SnipRecord e)
            {
                // A null snip counts as not Sum here, while IsSumSnip throws on null.
                return e == null || e.Type != Zendabex.Core.Models.SnipType.Sum;
            }
            /// <summary>
            /// Same test as IsNotSumSnip: a null snip counts as not Sum.
            /// </summary>
            internal bool IsNullOrNotSumSnip(Zendabex.Core.Models.SnipRecord e)
            {
                return e == null || e.Type != Zendabex.Core.Models.SnipType.Sum;
            }
            /// <summary>
            /// Parses with the invariant culture, so "1234.50" gives 1234.50 while "1.234,50"
            /// throws FormatException, and a null value throws ArgumentNullException.
            /// </summary>
            internal decimal ParseExtractedValue(Zendabex.Core.Models.SnipRecord e)
            {
                return decimal.Parse(e.ExtractedValue, CultureInfo.InvariantCulture);
            }
            internal string IdOfDocument(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id;
            }
            /// <summary>
            /// Puts a line feed before the text, so "abc" becomes "\nabc".
            /// </summary>
            internal string PrefixWithLineBreak(string e)
            {
                return
                    "\n" + e;
            }
            /// <summary>
            /// Null-tolerant Sum test: a null snip gives false instead of throwing.
            /// </summary>
            internal bool IsNonNullSumSnip(Zendabex.Core.Models.SnipRecord e)
            {
                return e != null && e.Type == Zendabex.Core.Models.SnipType.Sum;
            }
            /// <summary>
            /// Same invariant-culture parse as ParseExtractedValue, with the same exceptions on bad
            /// or null text.
            /// </summary>
            internal decimal ExtractedValueAsDecimal(Zendabex.Core.Models.SnipRecord e)
            {
                return decimal.Parse(e.ExtractedValue, CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Excel's row number is 1-based and, for a multi-cell range, is the first row of the
            /// range.
            /// </summary>
            internal int RowOfPendingSnip(PendingSnip e)
            {
                return e.CellRange.Row;
            }
            internal int CellRowOfPendingSnip(PendingSnip e)
            {
                return e.CellRange.Row;
            }
            /// <summary>
            /// Same rule as IsIndexedWithoutError: finished and no recorded error.
            /// </summary>
            internal bool IsIndexCompleteNoError(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.IndexComplete && string.IsNullOrEmpty(e.IndexError);
            }
            internal DateTime AddedAtOfRecord(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.AddedAtUtc;
            }
            internal string DocumentIdOfRecord(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id;
            }
            /// <summary>
            /// Returns the same array, typed as a read-only list; nothing is copied.
            /// </summary>
            internal IReadOnlyList<string> AsReadOnlyList(string[] e)
            {
                return e;
            }
            /// <summary>
            /// True for exactly one candidate; zero or several give false.
            /// </summary>
            internal bool IsSingleMatch(IReadOnlyList<Zendabex.Core.Models.MatchCandidate> e)
            {
                return e.Count == 1;
            }
            internal string IdOfUnindexedDocument(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id;
            }
            internal bool IsNotBlankKey(string e)
            {
                return !string.IsNullOrWhiteSpace(e);
            }
            internal bool IsNullMatch(Zendabex.Core.Models.MatchCandidate e)
            {
                return e == null;
            }
            /// <summary>
            /// Hands the pending cell's range to SnipCellWriter.HasSnipContent and returns its
            /// answer.
            /// </summary>
            internal bool SnipCellHasContent(PendingSnip e)
            {
                return SnipCellWriter.HasSnipContent(e.CellRange);
            }
            internal DateTime AddedAtUtcOfRecord(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.AddedAtUtc;
            }
            internal string IdOfRecord(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id;
            }
            internal IReadOnlyList<string> RowAsReadOnlyList(string[] e)
            {
                return e;
            }
            internal bool HasSingleCandidate(IReadOnlyList<Zendabex.Core.Models.MatchCandidate> e)
            {
                return e.Count == 1;
            }
            internal string RecordId(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id;
            }
            internal bool TargetCellHasContent(PendingSnip e)
            {
                return SnipCellWriter.HasSnipContent(e.CellRange);
            }
            /// <summary>
            /// A LastImportedAtUtc equal to default(DateTime) is read as never imported, so the
            /// date added is used instead.
            /// </summary>
            internal DateTime LastImportedOrAdded(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.LastImportedAtUtc == default
                    ? e.AddedAtUtc
                    : e.LastImportedAtUtc;
            }
            /// <summary>
            /// Unlike IsIndexedWithoutError, this ignores IndexError, so a finished index that
            /// recorded an error still counts.
            /// </summary>
            internal bool IsIndexFinished(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.IndexComplete;
            }
            internal int ColumnOf(ExcelInterop.Range e)
            {
                return e.Column;
            }
            /// <summary>
            /// Documents still waiting for indexing: not complete and without an error, so failed
            /// documents are left out.
            /// </summary>
            internal bool IsPendingIndexNoError(Zendabex.Core.Models.DocumentRecord e)
            {
                return !e.IndexComplete && string.IsNullOrEmpty(e.IndexError);
            }
            internal ExcelInterop.Range RangeOfPendingSnip(PendingSnip e)
            {
                return e.CellRange;
            }
            internal ExcelInterop.Range CellRangeOfPendingSnip(PendingSnip e)
            {
                return e.CellRange;
            }
            internal Zendabex.Core.Models.SnipRecord SnipOfPendingSnip(PendingSnip e)
            {
                return e.CellSnip;
            }
            internal string TextOfCellInfo(CellInfo e)
            {
                return e.Text;
            }
            internal int LineOfWordRecord(Zendabex.Core.Models.WordRecord e)
            {
                return e.Line;
            }
            /// <summary>
            /// Joins the words of one line group with single spaces, in the group's order. Words
            /// "Total" and "12.00" give "Total 12.00". The group keys come from LineOfWordRecord.
            /// </summary>
            internal string JoinedLineText(IGrouping<int, Zendabex.Core.Models.WordRecord> e)
            {
                return string.Join(
                    " ",
                    e.Select(w => w.Text)
                );
            }
            internal string TextOfWordRecord(Zendabex.Core.Models.WordRecord e)
            {
                return e.Text;
            }
            internal bool HasSnipNonNull(Zendabex.Core.Models.SnipRecord e)
            {
                return e != null;
            }
        }
        /// <summary>
        /// Captures a document id and a document list for predicates that need them.
        /// </summary>
        sealed class DocumentTitleFilter
        {
            public string documentId;
            public List<Zendabex.Core.Models.DocumentRecord> documents;
            internal bool MatchesDocumentId(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == documentId;
            }
            /// <summary>
            /// Meant for the index-taking Where overload. It compares references with the list
            /// entry at the same position, so index must be inside documents.
            /// </summary>
            internal bool IsOtherDocument(Zendabex.Core.Models.DocumentRecord document, int index)
            {
                return !ReferenceEquals(document, documents[index]);
            }
        }
        sealed class DocumentIdMatcher
        {
            public string documentId;
            internal bool MatchesDocumentId(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == documentId;
            }
            internal bool HasDocumentId(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == documentId;
            }
        }
        /// <summary>
        /// Matches a vault item whose key equals categoryKey exactly, which is an ordinal,
        /// case-sensitive string comparison.
        /// </summary>
        sealed class DatabaseNameFilter
        {
            public string categoryKey;
            internal bool MatchesCategoryKey(VaultItem e)
            {
                return e.GetKey() == categoryKey;
            }
        }
        /// <summary>
        /// Indexing run built by the caller. Every field except the two delegate fields must be set
        /// before Run, which blocks until the extractor returns.
        /// </summary>
        sealed class ExtractionJob
        {
            public bool useAllDocuments;
            public List<Zendabex.Core.Models.DocumentRecord> documents;
            public ExportPanel panel;
            public bool allowOcr;
            public PageIndexer extractor;
            public CancellationToken cancellation;
            public bool forceRefresh;
            public Func<Zendabex.Core.Models.DocumentRecord, bool> documentFilter;
            public Action<string, int, int> progressReporter;
            internal List<string> Run()
            {
                var stopwatch = Stopwatch.StartNew();
                // With useAllDocuments the whole list is passed on unfiltered. Otherwise only
                // documents passing documentFilter are indexed, which defaults to NeedsIndexing
                // and is stored in the field so later runs reuse it.
                var pending =
                    useAllDocuments
                    ? documents
                    : documents.Where(documentFilter ?? (documentFilter = NeedsIndexing))
                        .ToList();
                // Logs the size of the whole document list, not of the pending subset, together
                // with the OCR flag.
                ErrorLogger.Log(
                    "\n"
                    + documents.Count
                    + "\n"
                    + allowOcr,
                    null);
                // The finally block logs the elapsed milliseconds even when indexing throws or is
                // cancelled.
                try
                {
                    // Returns the extractor's list of strings unchanged. progressReporter defaults
                    // to ReportProgress on first use and is kept in the field.
                    return extractor.IndexProjectDocuments(
                        panel.documentSession.State(),
                        progressReporter ?? (progressReporter = ReportProgress),
                        cancellation,
                        pending,
                        forceRefresh,
                        useAllDocuments,
                        allowOcr);
                }
                finally
                {
                    ErrorLogger.Log(
                        "\n"
                        + stopwatch.ElapsedMilliseconds,
                        null);
                }
            }
            /// <summary>
            /// A document needs indexing when the project archive does not consider its index
            /// valid.
            /// </summary>
            internal bool NeedsIndexing(Zendabex.Core.Models.DocumentRecord e)
            {
                return !panel.documentSession.Archive().IsIndexValid(e);
            }
            /// <summary>
            /// Posts status text whose prefix depends on allowOcr. For "a.pdf" with 2 of 5 done,
            /// the text ends with "a.pdf 2/5", followed by the extractor's thread count.
            /// </summary>
            internal void ReportProgress(string documentName, int done, int total)
            {
                panel.PostStatus(
                    (allowOcr == true ? App.Strings.StringTable.IndexingProgressPrefix() : App.Strings.StringTable.ReadingProgressPrefix())
                    + documentName + " " + done + "/" + total
                    + App.Strings.StringTable.ThreadCountPrefix() + extractor.GetMaxDegree() + App.Strings.StringTable.LookupString262());
            }
        }
        /// <summary>
        /// Finds the page text record with the captured page number.
        /// </summary>
        sealed class PageFinder
        {
            public int pageNumber;
            internal bool MatchesPageNumber(Zendabex.Core.Models.PageTextRecord e)
            {
                return e.PageNumber == pageNumber;
            }
        }
        /// <summary>
        /// Captures a selection rectangle in page coordinates to pick words inside it and rescale
        /// them.
        /// </summary>
        sealed class RectFilter
        {
            public RectangleF bounds;
            internal bool IsWordInBounds(Zendabex.Core.Models.WordRecord e)
            {
                // A word counts as inside when its centre lies within bounds, edges included. A
                // word at X=10 with Width=20 has its centre at 20, so it is inside bounds running
                // from 15 to 40 even though it starts left of them.
                return e.X + (e.Width / 2d) >= bounds.Left
                    && e.X + (e.Width / 2d) <= bounds.Right
                    && e.Y + (e.Height / 2d) >= bounds.Top
                    && e.Y + (e.Height / 2d) <= bounds.Bottom;
            }
            /// <summary>
            /// Rescales a word to the range 0 to 1 relative to bounds. Position is clamped at 0,
            /// and size covers only the part inside bounds. With bounds X=100, Width=200 and a word
            /// at X=90, Width=40: X=max(0,-10/200)=0 and
            /// Width=min(130,300)/200-max(90,100)/200=0.15. Bounds of zero size give infinite or
            /// NaN values.
            /// </summary>
            internal Zendabex.Core.Models.WordRecord ToRelativeWord(Zendabex.Core.Models.WordRecord e)
            {
                return new Zendabex.Core.Models.WordRecord
                {
                    Text = e.Text,
                    Line = e.Line,
                    X = Math.Max(0d, (e.X - bounds.X) / bounds.Width),
                    Y = Math.Max(0d, (e.Y - bounds.Y) / bounds.Height),
                    Width = (Math.Min(e.X + e.Width, bounds.Right) / bounds.Width) - (Math.Max(e.X, bounds.Left) / bounds.Width),
                    Height = (Math.Min(e.Y + e.Height, bounds.Bottom) / bounds.Height) - (Math.Max(e.Y, bounds.Top) / bounds.Height),
                    Confidence = e.Confidence
                };
            }
        }
        /// <summary>
        /// Matches the snip with the captured id.
        /// </summary>
        sealed class SnipIdFilter
        {
            public string snipId;
            internal bool MatchesSnipId(Zendabex.Core.Models.SnipRecord e)
            {
                return e.Id == snipId;
            }
        }
        /// <summary>
        /// Finds the document that owns the captured snip.
        /// </summary>
        sealed class SnipDocumentFilter
        {
            public Zendabex.Core.Models.SnipRecord snip;
            internal bool MatchesSnipDocument(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == snip.DocumentId;
            }
        }
        /// <summary>
        /// Reads the picker's current node key on every test, so a change of node between tests is
        /// seen.
        /// </summary>
        sealed class DbKeyFilter
        {
            public DocumentIdPicker picker;
            internal bool MatchesCurrentNode(VaultItem e)
            {
                return e.GetKey() == picker.GetCurrentNodeKey();
            }
        }
        /// <summary>
        /// Maps source files found under rootFolder onto categories below outputFolder.
        /// </summary>
        sealed class FolderImportContext
        {
            public string rootFolder;
            public string outputFolder;
            internal string ToOutputFolder(string e)
            {
                // Cuts the root prefix off the file's directory by length, so e must lie under
                // rootFolder. For root "C:\In\" and file "C:\In\A\B\f.pdf", the trimmed root
                // "C:\In" has length 5, the directory "C:\In\A\B" becomes "A\B", and the result is
                // outputFolder, A and B joined by the category separator.
                var subPath = Path.GetDirectoryName(e)
                    .Substring(rootFolder.TrimEnd(Path.DirectorySeparatorChar).Length)
                    .Trim(Path.DirectorySeparatorChar);
                // A file directly in the root goes to outputFolder. For a deeper file each folder
                // level below the root becomes a subcategory of outputFolder.
                return
                    string.IsNullOrWhiteSpace(subPath) == false
                    ? outputFolder + App.Strings.StringTable.CategorySeparator() + subPath.Replace(Path.DirectorySeparatorChar.ToString(), App.Strings.StringTable.CategorySeparator())
                    : outputFolder;
            }
        }
        /// <summary>
        /// Captures the panel and the dialog whose FileName names the save target.
        /// </summary>
        sealed class ReportSaveRunner
        {
            public ExportPanel panel;
            public SaveFileDialog saveDialog;
            internal void Save()
            {
                // Saves the archive and project state to the dialog's file name. It uses the
                // panel's cancellation token, so cancelling the panel also stops the save.
                Licensing.ProjectArchive.SaveArchive(panel.documentSession.Archive(), panel.documentSession.State(), saveDialog.FileName, panel.cancellationSource.Token);
            }
        }
        /// <summary>
        /// Holds id and key sets whose members are skipped when links are collected; both sets must
        /// be non-null before either test runs.
        /// </summary>
        sealed class LinkCollector
        {
            public System.Collections.Generic.HashSet<string> excludedIds;
            public System.Collections.Generic.HashSet<string> excludedKeys;
            public System.Func<string, bool> keyFilter;
            internal bool IsNotExcludedSnip(Zendabex.Core.Models.SnipRecord e)
            {
                return !excludedIds.Contains(e.Id);
            }
            internal bool IsNotExcludedKey(string e)
            {
                return !excludedKeys.Contains(e);
            }
        }
        /// <summary>
        /// Holds the snip ids listed for one cell.
        /// </summary>
        sealed class CellLinkState
        {
            public System.Collections.Generic.List<string> snipIds;
            public System.Func<Zendabex.Core.Models.SnipRecord, bool> snipPredicate;
            internal bool IsListedSnip(Zendabex.Core.Models.SnipRecord e)
            {
                // List.Contains does a linear, ordinal search over the listed ids.
                return snipIds.Contains(e.Id);
            }
        }
        /// <summary>
        /// Finds the document that owns the captured snip.
        /// </summary>
        sealed class SnipLinkState
        {
            public Zendabex.Core.Models.SnipRecord snip;
            internal bool IsSnipOwner(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == snip.DocumentId;
            }
        }
        /// <summary>
        /// Writes each document row's snips below baseFolder, mirroring each row's FolderPath.
        /// </summary>
        sealed class ExportFolderWriter
        {
            public ExportPanel panel;
            public System.Collections.Generic.List<DocumentRow> rows;
            public System.Threading.CancellationToken cancellation;
            public string baseFolder;
            public System.Collections.Generic.Dictionary<string, Zendabex.Core.Models.SnipRecord[]> snipsByDocument;
            /// <summary>
            /// Returns one message per document that failed. An empty list means every row was
            /// written.
            /// </summary>
            internal System.Collections.Generic.List<string> WriteFolders()
            {
                var errors = new System.Collections.Generic.List<string>();
                foreach (var item in rows)
                {
                    // Cancellation is checked before each document, so a cancelled export stops
                    // between files.
                    cancellation.ThrowIfCancellationRequested();
                    var document = item.Document;
                    // A row's FolderPath, when present, names the subfolder under baseFolder; an empty
                    // FolderPath writes into baseFolder itself.
                    var outputFolder = string.IsNullOrEmpty(item.FolderPath)
                        ? baseFolder
                        : Path.Combine(baseFolder, item.FolderPath);
                    // A failure on one document is recorded and the loop goes on with the next
                    // row.
                    try
                    {
                        Directory.CreateDirectory(outputFolder);
                        var outputPath = UniqueFilePath(outputFolder, document.DisplayName);
                        // Documents without snips get an empty array, so they are still exported.
                        if (!snipsByDocument.TryGetValue(document.Id, out var documentSnips))
                        {
                            documentSnips = new Zendabex.Core.Models.SnipRecord[0];
                        }

                        // The archive makes sure the document's source file is available before
                        // the snips are written to outputPath.
                        SnipWriter.Export(
                            panel.documentSession.Archive().EnsureDocumentFile(document),
                            document,
                            documentSnips,
                            outputPath,
                            cancellation);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it ends the whole export instead of being
                        // listed as a per-file error.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The message names the file relative to baseFolder, for example
                        // "Sub\Invoice.pdf: " followed by the exception text.
                        var relativePath = string.IsNullOrEmpty(item.FolderPath)
                            ? document.DisplayName
                            : item.FolderPath + Path.DirectorySeparatorChar + document.DisplayName;
                        errors.Add(relativePath + ": " + ex.Message);
                    }

                    // Status is posted after every row, failed or not.
                    panel.PostStatus("Anhang: " + document.DisplayName);
                }
                return errors;
            }
        }
        /// <summary>
        /// Tests candidate categories against the captured category of a document.
        /// </summary>
        sealed class CategoryMatch
        {
            public string documentCategory;
            internal bool CoversDocumentCategory(string e)
            {
                // An empty category is rejected before the lookup is asked.
                return e.Length > 0
                    && Licensing.CategoryLookup.IsInCategory(documentCategory, e);
            }
        }
        sealed class ExportContext
        {
            public ExportPanel panel;
            public string vaultFolder;
            /// <summary>
            /// Publishes the project to the shared vault folder: the folder is kept as the
            /// project's vault and the documents are copied into it; an empty name keeps the
            /// project in the workbook only.
            /// </summary>
            internal void PublishToVault()
            {
                var state = panel.documentSession.State();
                // An empty folder name is stored as null, which keeps the project out of any
                // shared vault.
                state.SharedVaultPath = string.IsNullOrEmpty(vaultFolder) ? null : vaultFolder;
                if (!string.IsNullOrEmpty(vaultFolder))
                    Licensing.DocumentStore.CopyDocumentsToStore(vaultFolder, panel.documentSession.Archive(), state, panel.cancellationSource.Token);
                // Saving runs only after copying succeeded, since a throwing copy skips it.
                panel.documentSession.Archive().SaveProject(state, true);
            }
        }
        /// <summary>
        /// Matches the snip with the captured id.
        /// </summary>
        sealed class SnipIdMatcher
        {
            public string snipId;
            internal bool MatchesSnipId(Zendabex.Core.Models.SnipRecord e)
            {
                return e.Id == snipId;
            }
        }
        sealed class RangeSnipMatcher
        {
            public ExportPanel panel;
            public Zendabex.Core.Models.SnipRecord snip;
            internal bool RangeHasSnip(ExcelInterop.Range e)
            {
                // True when the cell linker's tags on the range include the snip's id.
                return panel.cellLinker.GetTags(e).Contains(snip.Id);
            }
            internal bool RangeDocumentMatches(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == snip.DocumentId;
            }
        }
        /// <summary>
        /// Shared state for the comment dialog's handlers; the inputs, dialog, comment and panel
        /// must be set before any handler runs.
        /// </summary>
        sealed class CommentEditorContext
        {
            public ExportPanel panel;
            public Zendabex.Core.Models.DocumentComment comment;
            public BorderlessDialog dialog;
            public System.Drawing.Font previewFont;
            public System.Windows.Forms.NumericUpDown sizeInput;
            public System.Windows.Forms.TextBox textBox;
            public System.Action onApply;
            public System.Windows.Forms.NumericUpDown widthInput;
            public System.Windows.Forms.NumericUpDown heightInput;
            /// <summary>
            /// Builds the new font before disposing the old one, so the text box never holds a
            /// disposed font; on the first call there is no old font.
            /// </summary>
            internal void UpdatePreviewFont()
            {
                System.Drawing.Font oldFont = previewFont;
                previewFont =
                    new System.Drawing.Font(
                        "Segoe UI",
                        (float)sizeInput.Value);
                textBox.Font = previewFont;
                if (oldFont == null)
                {
                    return;
                }
                oldFont.Dispose();
            }
            internal void ApplyClicked(object sender, System.EventArgs e)
            {
                onApply();
            }
            internal void DialogShown(object sender, System.EventArgs e)
            {
                textBox.Focus();
            }
            /// <summary>
            /// Validates only when the dialog is closing with OK; any other result closes without
            /// checks.
            /// </summary>
            internal void ValidateOnClose(object sender, System.Windows.Forms.FormClosingEventArgs e)
            {
                if (dialog.DialogResult != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                try
                {
                    if (string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        throw new System.InvalidOperationException(
                            App.Strings.StringTable.CommentTextRequired());
                    }
                    // Width and height inputs are percentages, so they are divided by 100 to give
                    // the page-relative size the page viewer works with.
                    var suggestedBounds =
                        panel.pageViewer.DocumentTextBoxRectangle(
                            new System.Drawing.RectangleF(
                                (float)comment.X,
                                (float)comment.Y,
                                (float)widthInput.Value / 100f,
                                (float)heightInput.Value / 100f),
                            textBox.Text,
                            (double)sizeInput.Value);
                    // Converts the suggested height back to a percentage and clamps it to the
                    // input's range, since NumericUpDown.Value throws outside Minimum..Maximum. A
                    // suggested height of 0.123 becomes 12.3.
                    heightInput.Value = Math.Min(
                        heightInput.Maximum,
                        Math.Max(heightInput.Minimum, (decimal)suggestedBounds.Height * 100m));
                }
                catch (System.Exception ex)
                {
                    // Any failure, blank text included, keeps the dialog open and shows the
                    // message instead.
                    e.Cancel = true;
                    MessageBoxHelper.ShowMessage(
                        dialog,
                        ex.Message,
                        "Hinweis",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information
                    );
                }
            }
        }
        /// <summary>
        /// Matches the comment with the captured id.
        /// </summary>
        sealed class CommentIdFilter
        {
            public string commentId;
            internal bool MatchesCommentId(Zendabex.Core.Models.DocumentComment e)
            {
                return e.Id == commentId;
            }
        }
        /// <summary>
        /// Matches the comment with the captured id.
        /// </summary>
        sealed class CommentIdLookup
        {
            public string commentId;
            internal bool IsLookedUpComment(Zendabex.Core.Models.DocumentComment e)
            {
                return e.Id == commentId;
            }
        }
        /// <summary>
        /// Shared captured state for rewriting cells linked to one snip; snipLookup is filled with
        /// FindSnipById on first use.
        /// </summary>
        sealed class SnipRangeResolver
        {
            public string snipId;
            public Zendabex.Core.Models.SnipRecord snip;
            public ExportPanel panel;
            public RectangleF bounds;
            public Zendabex.Core.Models.DocumentRecord document;
            public Func<string, Zendabex.Core.Models.SnipRecord> snipLookup;
            internal bool MatchesSnipId(Zendabex.Core.Models.SnipRecord e)
            {
                return e.Id == snipId;
            }
            internal bool MatchesSnipDocument(Zendabex.Core.Models.DocumentRecord e)
            {
                return e.Id == snip.DocumentId;
            }
            internal bool RangeHasSnipId(ExcelInterop.Range e)
            {
                return panel.cellLinker.GetTags(e).Contains(snipId);
            }
            /// <summary>
            /// Returns the panel's DiffersFromSnip verdict for the range and the captured snip.
            /// </summary>
            internal bool RangeDiffersFromSnip(ExcelInterop.Range e)
            {
                return panel.DiffersFromSnip(e, snip);
            }
            /// <summary>
            /// Searches the project's snips linearly by id and gives null when no snip has that id.
            /// </summary>
            internal Zendabex.Core.Models.SnipRecord FindSnipById(string e)
            {
                return panel.documentSession.State().Snips.FirstOrDefault(s => s.Id == e);
            }
        }
        sealed class PageContext
        {
            public System.Collections.Generic.List<ExcelInterop.Range> ranges;
            public SnipRangeResolver resolver;
            /// <summary>
            /// Writes the snip into every captured range, replacing the old content through the
            /// cell linker.
            /// </summary>
            internal void WriteSnipToCells(Zendabex.Core.Models.SnipRecord e)
            {
                foreach (var range in ranges)
                {
                    // Resolves the range's tags to snips before writing, dropping tag ids that
                    // match no project snip.
                    var oldSnips =
                        resolver.panel.cellLinker.GetTags(range)
                            .Select(resolver.snipLookup ?? (resolver.snipLookup = resolver.FindSnipById))
                            .Where(snip => snip != null)
                            .ToList();
                    resolver.panel.cellLinker.WriteSnipCell(range, e, resolver.document, true);
                    // Only a Sum snip, or a Number snip merged with other numbers into a sum,
                    // can turn a cell into a formula; every other type keeps the value the
                    // writer put there.
                    if (e.Type != Zendabex.Core.Models.SnipType.Sum && !(e.Type == Zendabex.Core.Models.SnipType.Number && oldSnips.Count > 1))
                    {
                        continue;
                    }

                    // The cell's tags hold this snip too, already updated, so the formula is
                    // rebuilt from every snip of the cell, and only when all of them have its
                    // type; a mix leaves the written value as it is.
                    if (oldSnips.All(snip => snip.Type == e.Type))
                    {
                        // Builds the formula from the resolved snips of the cell and overwrites
                        // the value the writer just put there.
                        range.Formula = Licensing.DateParser.BuildFormula(oldSnips);
                    }
                }
            }
        }
    }
}
