using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using Licensing;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The pane's constructor and wiring, the members that TaskPaneManager and the other partial
    /// files call, and the starts of the commands whose bodies are the state machines in
    /// ExportPanel.Closures.cs.
    /// </summary>
    internal sealed partial class ExportPanel
    {
        private readonly SelectionVersion versionCounter = new SelectionVersion();
        private int operationDepth;
        private string lastSelectionAddress;

        /// <summary>
        /// Builds the pane around the snip editor panel for one Excel window and its workbook;
        /// the workbook's project is opened on first use (PrepareContext).
        /// </summary>
        public ExportPanel(Excel.Application application, Excel.Workbook workbook, WorkbookTracker session)
        {
            excelApp = application;
            this.workbook = workbook;
            documentSession = session;
            cellLinker = new SnipCellWriter(application);
            ocrClient = new OcrClient();
            cancellationSource = new CancellationTokenSource();
            editorPanel = new SnipEditorPanel();
            pageViewer = editorPanel.pageViewer;
            documentComboBox = editorPanel.itemCombo;
            searchTextBox = editorPanel.searchBox;
            resultListBox = editorPanel.resultList;
            statusLabel = editorPanel.statusLabel;
            actionButton = editorPanel.primaryActionButton;
            pageViewer.Session = session;
            Dock = DockStyle.Fill;
            Controls.Add(editorPanel);
            BindEvents();
            BindCategoryChanged();

            editorPanel.ToggleRequested += _ => RefreshSnipState();
            editorPanel.clearButton.Click += (_, _) => { searchTextBox.Text = string.Empty; ClearResults(); };
            editorPanel.cancelButton.Click += (_, _) => cancellationSource.Cancel();
            searchTextBox.KeyDown += OnSearchKeyDown;
            documentComboBox.SelectedIndexChanged += (_, _) => { if (!listingDocuments) OpenSelectedDocument(); };
            resultListBox.SelectedIndexChanged += (_, _) => editorPanel.SetActionButtonsEnabled(resultListBox.SelectedItem != null);
            resultListBox.DoubleClick += (_, _) => OpenSelectedResult();
            actionButton.Click += (_, _) => LinkSelectedResult();
            editorPanel.copyButton.Click += (_, _) => { if (resultListBox.SelectedItem is CandidateRow row) Clipboard.SetText(row.Match.Evidence ?? string.Empty); };
            editorPanel.deleteButton.Click += (_, _) => RemoveSelectedResult();
            pageViewer.AddSelectionCompletedHandler(StartCreateSnipAsync);
            pageViewer.AddReviewRequestedHandler(ReviewSnip);
        }

        /// <summary>Read before and after a search; a change of the selected cell in between makes the results stale.</summary>
        private sealed class SelectionVersion
        {
            private long value;

            public long Current() => Interlocked.Read(ref value);

            public void Next() => Interlocked.Increment(ref value);
        }

        /// <summary>A document to export with the folder (relative path) it goes into; null or empty is the base folder.</summary>
        internal sealed class DocumentRow
        {
            public DocumentRecord Document;
            public string FolderPath;
        }

        /// <summary>The document chosen in the pane's document list.</summary>
        private DocumentRecord SelectedDocument => documentComboBox.SelectedItem as DocumentRecord;

        /// <summary>Set while the document list is refilled, so only a changed choice opens a document.</summary>
        private bool listingDocuments;

        // ---- What TaskPaneManager calls --------------------------------------------------------

        /// <summary>The licence gate: without a valid session the pane takes no input.</summary>
        public void SetActive(bool active)
        {
            editorPanel.Enabled = active;
            if (!active) SetStatus(StringTable.LicenceRequiredStatus());
        }

        /// <summary>Reloads the project's folders and documents, then repaints.</summary>
        public override void Refresh()
        {
            if (!documentSession.IsLocked())
            {
                try
                {
                    PrepareContext(true);
                    ReloadDocumentChoices();
                    RefreshDocuments(SelectedDocument?.Id);
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message);
                }
            }

            base.Refresh();
        }

        public void Reload() => Refresh();

        /// <summary>The snip type new snips get; null switches the snip tool off.</summary>
        public void SetSnipType(SnipType? snipType)
        {
            lastSnipType = snipType;
            if (snipType.HasValue)
            {
                AppSettings settings = AppSettings.Load();
                settings.SnipType = snipType.Value;
                settings.Save();
                editorPanel.SetSnipType(snipType);
            }
            else
            {
                editorPanel.SetSuspended(true);
            }
        }

        public bool IsSnipType(SnipType snipType) => lastSnipType == snipType && !pageViewer.Suspended;

        public void ResetSelection()
        {
            pageViewer.ClearSelection();
            ClearResults();
        }

        /// <summary>Opens the multi-column matching picker.</summary>
        public void ShowMatches()
        {
            if (rangeSelectionForm == null || rangeSelectionForm.IsDisposed)
            {
                rangeSelectionForm = new RangeSelectionForm(excelApp, workbook);
                rangeSelectionForm.RangeSelected += (_, args) => HandleSnipPickedAsync(args);
            }

            rangeSelectionForm.Show(this);
            rangeSelectionForm.Activate();
        }

        public void ReloadDocuments()
        {
            try
            {
                PrepareContext(true);
                RefreshDocuments(SelectedDocument?.Id);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>Opens the single-column matching picker.</summary>
        public void LinkSelectedRangeCommand()
        {
            if (rangePickerForm == null || rangePickerForm.IsDisposed)
            {
                rangePickerForm = new RangePickerForm(excelApp, workbook);
                rangePickerForm.AddConfirmedHandler((_, args) => HandleFormPickedAsync(args));
            }

            rangePickerForm.Show(this);
            rangePickerForm.Activate();
        }

        /// <summary>Reviews the snip linked to the selected cell.</summary>
        public void EditSnip()
        {
            try
            {
                PrepareContext(true);
                ReviewSnip(ChooseSnipId(cellLinker.GetSelectedRange()));
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>Shows the snip linked to the selected cell: its document, its page and its box.</summary>
        public void OnRangeSelected(Excel.Range range)
        {
            ReadActiveSelection();
            if (range == null || documentSession.State() == null || !ProofTracker.HasProofCell(range)) return;
            SnipRecord snip = FindSnipById(cellLinker.GetLastTag(range));
            DocumentRecord document = snip == null ? null : documentSession.State().Documents.FirstOrDefault(d => d.Id == snip.DocumentId);
            if (document == null) return;
            lastSnipId = snip.Id;
            SelectDocument(document.Id);
            pageViewer.SelectSnip(documentSession.Archive().GetDocumentPath(document), snip);
            SetStatus(document.DisplayName + StringTable.PageSeparator() + snip.PageNumber);
        }

        /// <summary>True when the cell's tags lead to a snip of the project.</summary>
        public bool HasLinkedSnip(Excel.Range range)
        {
            return range != null && documentSession.State() != null && cellLinker.GetTags(range).Any(id => FindSnipById(id) != null);
        }

        public void ClearMatch() => ClearResults();

        // ---- Shared members of the partial files -----------------------------------------------

        private void ShowError(Exception ex)
        {
            ErrorLogger.Log(ex.Message, ex);
            SetStatus(ex.Message);
            if (!IsDisposed) MessageBoxHelper.ShowMessage(this, ex.Message, StringTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void SetStatus(string text)
        {
            if (!IsDisposed) statusLabel.Text = text;
        }

        /// <summary>Sets the status from any thread.</summary>
        private void PostStatus(string text)
        {
            if (IsHandleCreated && InvokeRequired) BeginInvoke(new Action(() => SetStatus(text)));
            else SetStatus(text);
        }

        /// <summary>Opens the workbook's project on first use and fills the pane's lists.</summary>
        private void PrepareContext(bool openProject)
        {
            if (!openProject || documentSession.State() != null) return;
            documentSession.Open(workbook);
            ReloadDocumentChoices();
            RefreshDocuments(null);
        }

        /// <summary>Throws unless a valid licence session grants the add-in's features.</summary>
        private void RequireLicense()
        {
            Account account = TokenManager.Current.BuildSessionResult();
            if (!account.HasKey || !LicenseValidator.HasFeature(account.Profile, account.Detail, StringTable.LicenseScope()))
                throw new InvalidOperationException(StringTable.LicenceRequiredStatus());
        }

        /// <summary>
        /// Marks the workbook's project busy (saving and closing are refused meanwhile) and gives
        /// the operation a fresh cancellation; calls nest.
        /// </summary>
        private void StartOperation()
        {
            if (operationDepth++ > 0) return;
            if (cancellationSource.IsCancellationRequested) cancellationSource = new CancellationTokenSource();
            documentSession.SetLocked(true);
            editorPanel.SetBusy(true);
        }

        /// <summary>Ends an operation; a call without a matching StartOperation does nothing.</summary>
        private void EndOperation()
        {
            if (operationDepth == 0 || --operationDepth > 0) return;
            documentSession.SetLocked(false);
            if (IsDisposed) return;
            editorPanel.SetBusy(false);
            editorPanel.SetActionButtonsEnabled(resultListBox.SelectedItem != null);
        }

        /// <summary>Lists the documents of the chosen folder and selects the given one, else the current one.</summary>
        private void RefreshDocuments(string selectId)
        {
            if (documentSession.State() == null) return;
            string keep = selectId ?? SelectedDocument?.Id;
            List<DocumentRecord> documents = GetDocumentsForSelection().OrderBy(d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            listingDocuments = true;
            try
            {
                documentComboBox.DisplayMember = StringTable.ItemDisplayMember();
                documentComboBox.DataSource = documents;
                documentComboBox.SelectedItem = documents.FirstOrDefault(d => d.Id == keep) ?? documents.FirstOrDefault();
            }
            finally { listingDocuments = false; }
            OpenSelectedDocument();
            editorPanel.SetTooltipCounts(documents.Count, documentSession.State().Documents.Count);
        }

        /// <summary>Selects the document in the list (showing all folders when its folder is not chosen) and opens it.</summary>
        private void SelectDocument(string documentId)
        {
            if (documentComboBox.Items.OfType<DocumentRecord>().All(d => d.Id != documentId) && editorPanel.sourceCombo.Items.Count > 0)
            {
                suppressCategoryRefresh = true;
                try { editorPanel.sourceCombo.SelectedIndex = 0; }
                finally { suppressCategoryRefresh = false; }
            }

            RefreshDocuments(documentId);
        }

        private void OpenSelectedDocument()
        {
            DocumentRecord document = SelectedDocument;
            if (document == null || documentSession.State() == null) return;
            try
            {
                string path = documentSession.Archive().EnsureDocumentFile(document);
                if (pageViewer.CurrentDocumentId() != path) pageViewer.OpenAndGoToPage(path, 1);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>Redraws the snips and comments of the page shown.</summary>
        private void RedrawPage() => pageViewer.Invalidate();

        /// <summary>Throws when this pane's workbook is no longer the active one, so nothing is written into another workbook.</summary>
        private void EnsureActiveWorkbook()
        {
            if (!Equals(excelApp.ActiveWorkbook, workbook)) throw new InvalidOperationException(StringTable.WorkbookNotActive());
        }

        /// <summary>
        /// Indexes the documents on a worker thread: all of them, or only those whose index is
        /// not valid; with forceRefresh failed ones are retried; allowOcr lets scanned pages be
        /// read by OCR.
        /// </summary>
        private Task<List<string>> ScanDocumentsAsync(IEnumerable<DocumentRecord> documents, bool useAllDocuments, bool forceRefresh, bool allowOcr)
        {
            var job = new ExtractionJob
            {
                panel = this,
                documents = documents.ToList(),
                useAllDocuments = useAllDocuments,
                forceRefresh = forceRefresh,
                allowOcr = allowOcr,
                extractor = new PageIndexer(documentSession.Archive(), ocrClient),
                cancellation = cancellationSource.Token
            };
            return Task.Run(job.Run);
        }

        /// <summary>Waits for the OCR runtime's installation, stopping on the pane's cancellation.</summary>
        private void EnsureOcrRuntimeInstalled() => OcrRuntime.EnsureInstalled(cancellationSource.Token);

        private void SetProgress(int done, int total) => PostStatus(StringTable.IndexingProgressPrefix() + done + "/" + total);

        /// <summary>The text of the region from the document's index; null when the index holds no text there.</summary>
        private PageTextRecord FindPageText(DocumentRecord document, int pageNumber, RectangleF bounds)
        {
            try
            {
                PageTextRecord page = document.IndexedPages.FirstOrDefault(new PageFinder { pageNumber = pageNumber }.MatchesPageNumber);
                PageTextRecord region = CropPageText(page, bounds);
                return region == null || string.IsNullOrWhiteSpace(region.Text) ? null : region;
            }
            finally
            {
                document.ReleaseIndex();
            }
        }

        /// <summary>The words whose centre lies in the bounds, placed relative to the bounds; null when there are none.</summary>
        private static PageTextRecord CropPageText(PageTextRecord page, RectangleF bounds)
        {
            if (page == null) return null;
            var filter = new RectFilter { bounds = bounds };
            List<WordRecord> words = (page.Words ?? new List<WordRecord>()).Where(filter.IsWordInBounds).Select(filter.ToRelativeWord).ToList();
            if (words.Count == 0) return null;
            var region = new PageTextRecord { PageNumber = page.PageNumber, Confidence = page.Confidence, Words = words };
            region.Text = GetPageText(region);
            return region;
        }

        /// <summary>The words joined line by line: words of a line with spaces, lines with line breaks.</summary>
        private static string GetPageText(PageTextRecord page)
        {
            return string.Join(StringTable.LineBreak(), (page.Words ?? new List<WordRecord>())
                .GroupBy(DelegateCache.DelegateSource.LineOfWordRecord)
                .Select(DelegateCache.DelegateSource.JoinedLineText));
        }

        /// <summary>The range at the address on the named sheet of this pane's workbook.</summary>
        private Excel.Range GetCell(string sheetName, string address)
        {
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                if (sheet.Name == sheetName) return sheet.Range[address];
            }

            throw new InvalidOperationException(StringTable.SheetNotFound() + sheetName);
        }

        /// <summary>One column of 1 to 5000 rows in one area.</summary>
        private static void ValidateRange(Excel.Range range, string name)
        {
            if (range == null || range.Areas.Count != 1 || range.Columns.Count != 1 || range.Rows.Count < 1 || range.Rows.Count > 5000)
                throw new InvalidOperationException(name + StringTable.SingleColumnRequired());
        }

        /// <summary>Areas side by side on the same rows, 1 to 10 columns and 1 to 5000 rows in all.</summary>
        private static void ValidateSelection(Excel.Range range, string name)
        {
            List<Excel.Range> areas = range == null ? new List<Excel.Range>() : range.Areas.Cast<Excel.Range>().ToList();
            int columns = areas.Sum(area => area.Columns.Count);
            if (areas.Count == 0 || areas.Any(area => area.Row != areas[0].Row || area.Rows.Count != areas[0].Rows.Count)
                || columns < 1 || columns > 10 || areas[0].Rows.Count > 5000)
                throw new InvalidOperationException(name + StringTable.ColumnsRequired());
        }

        private static int GetRowCount(Excel.Range range) => range.Areas.Cast<Excel.Range>().First().Rows.Count;

        private static int GetColumnCount(Excel.Range range) => range.Areas.Cast<Excel.Range>().Sum(area => area.Columns.Count);

        /// <summary>Each column of each area, without the header rows, as a range of recordRows cells.</summary>
        private static List<Excel.Range> SplitIntoColumns(Excel.Range range, int headerRows, int recordRows)
        {
            var columns = new List<Excel.Range>();
            foreach (Excel.Range area in range.Areas)
            {
                for (int column = 1; column <= area.Columns.Count; column++)
                    columns.Add(((Excel.Range)area.Cells[1 + headerRows, column]).get_Resize(recordRows, 1));
            }

            return columns;
        }

        private static SnipType ParseSnipType(string text) => DateParser.InferType(text);

        /// <summary>
        /// Builds a snip of the region for the cell (not yet stored). The requested type is kept
        /// as its source type, so number snips can later be summed in one cell.
        /// </summary>
        private PendingSnip CreateSnip(Excel.Range cell, DocumentRecord document, int pageNumber, RectangleF region, SnipType snipType, string text)
        {
            SnipRecord snip = documentSession.Writer().CreateSnip(documentSession.State(), document.Id, pageNumber,
                new NormalizedRect(region.X, region.Y, region.Width, region.Height), snipType, text,
                cell.Worksheet.Name, cell.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], Environment.UserName);
            snip.SourceType = snip.SourceType ?? snipType;
            return new PendingSnip { CellRange = cell, CellSnip = snip, CellDocument = document };
        }

        /// <summary>Creates a snip of the viewer's selection in the current snip type.</summary>
        private async void CreateSnip()
        {
            await ControlAwaitExtensions.AwaitOnForm(ApplySnipTypeAsync(lastSnipType ?? AppSettings.Load().SnipType), this);
        }

        /// <summary>Asks before cells with content would be overwritten; a merge into a sum is expected and not asked.</summary>
        private bool ConfirmOverwrite(List<PendingSnip> snips, bool merge, List<Excel.Range> extraCells)
        {
            if (merge || !snips.Any(DelegateCache.DelegateSource.SnipCellHasContent) && !extraCells.Any(SnipCellWriter.HasSnipContent)) return true;
            return MessageBoxHelper.ShowMessage(this, StringTable.OverwriteCellsPrompt(), StringTable.OverwriteCellsCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Stores the snips in the project and writes each into its cell (a merge keeps the
        /// cell's other tags and writes the sum formula); the extra cells lose their content and
        /// links. A failure puts every cell and the project back.
        /// </summary>
        private void WriteSnips(List<PendingSnip> snips, bool merge, List<Excel.Range> extraCells)
        {
            EnsureActiveWorkbook();
            List<SnipCellWriter.RangeSnapshot> snapshots = snips.Select(snip => snip.CellRange).Concat(extraCells).Select(cellLinker.CaptureSnapshot).ToList();
            bool eventsEnabled = excelApp.EnableEvents;
            excelApp.EnableEvents = false;
            bool added = false;
            try
            {
                foreach (Excel.Range cell in extraCells)
                {
                    cellLinker.ClearSnipTag(cell);
                    cell.ClearContents();
                }

                documentSession.Writer().AddSnips(documentSession.State(), snips.Select(DelegateCache.DelegateSource.SnipOfPendingSnip).ToList());
                added = true;
                foreach (PendingSnip snip in snips)
                {
                    cellLinker.WriteSnipCell(snip.CellRange, snip.CellSnip, snip.CellDocument, merge);
                    if (!string.IsNullOrEmpty(snip.CellText)) snip.CellRange.Formula = snip.CellText;
                }

                documentSession.SyncCellLinks();
                workbook.Saved = false;
            }
            catch
            {
                foreach (SnipCellWriter.RangeSnapshot snapshot in snapshots)
                {
                    try { snapshot.Restore(); }
                    catch (Exception restoreError) { ErrorLogger.Log(restoreError.Message, restoreError); }
                }

                if (added) documentSession.State().Snips.RemoveAll(record => snips.Any(snip => snip.CellSnip == record));
                throw;
            }
            finally
            {
                excelApp.EnableEvents = eventsEnabled;
            }
        }

        /// <summary>Remembers the selected cell; a change of cell makes running searches stale.</summary>
        private void ReadActiveSelection()
        {
            string address = null;
            try
            {
                Excel.Range range = excelApp.Selection as Excel.Range;
                address = range == null ? null : range.Worksheet.Name + StringTable.SheetAddressSeparator() + range.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }

            if (address != lastSelectionAddress)
            {
                lastSelectionAddress = address;
                versionCounter.Next();
            }
        }

        private void ClearResults()
        {
            resultListBox.DataSource = null;
            editorPanel.CancelSelection();
        }

        private SnipRecord FindSnipById(string snipId) => documentSession.State()?.Snips.FirstOrDefault(new SnipIdFinder { SnipId = snipId }.MatchesSnipIdValue);

        /// <summary>The snip the cell names last, else the remembered one.</summary>
        private string ChooseSnipId(Excel.Range cell)
        {
            string tag = cell == null ? null : cellLinker.GetLastTag(cell);
            return string.IsNullOrEmpty(tag) ? lastSnipId : tag;
        }

        private CellLinkRecord CreateCellLink(Excel.Range cell)
        {
            return new CellLinkRecord
            {
                WorksheetName = cell.Worksheet.Name,
                WorksheetCodeName = cell.Worksheet.CodeName,
                CellAddress = cell.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                SnipIds = cellLinker.GetTags(cell).ToList()
            };
        }

        // ---- Handlers and commands -------------------------------------------------------------

        /// <summary>A new folder chosen: its documents are listed.</summary>
        private void OnCategoryChanged(object sender, EventArgs e)
        {
            if (!suppressCategoryRefresh) RefreshDocuments(null);
        }

        /// <summary>The browse button imports documents.</summary>
        private void OnBrowseClicked(object sender, EventArgs e) => ImportFiles();

        /// <summary>The document list's menu re-indexes the chosen document.</summary>
        private void OnReindexRequested() => ReindexSelectedDocumentAsync();

        /// <summary>A snip clicked in the viewer: its cell is shown, or its link restored.</summary>
        private void SelectSnipById(string snipId)
        {
            SnipRecord snip = FindSnipById(snipId);
            if (snip == null) return;
            lastSnipId = snipId;
            JumpToSnip(snip);
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            OnRefreshClicked(sender, e);
        }

        /// <summary>Opens the page of the chosen search result with its words selected.</summary>
        private void OpenSelectedResult()
        {
            if (!(resultListBox.SelectedItem is CandidateRow row)) return;
            try
            {
                SelectDocument(row.Document.Id);
                pageViewer.OpenAndGoToPage(documentSession.Archive().EnsureDocumentFile(row.Document), row.Match.PageNumber);
                if (row.Match.HasLocation) pageViewer.SetSelection(new RectangleF((float)row.Match.X, (float)row.Match.Y, (float)row.Match.Width, (float)row.Match.Height));
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>Writes the chosen search result into the active cell as a snip of its words.</summary>
        private void LinkSelectedResult()
        {
            if (!(resultListBox.SelectedItem is CandidateRow row) || documentSession.IsLocked()) return;
            try
            {
                PrepareContext(true);
                EnsureActiveWorkbook();
                MatchCandidate match = row.Match;
                var region = new RectangleF((float)match.X, (float)match.Y, (float)Math.Max(0.0001, match.Width), (float)Math.Max(0.0001, match.Height));
                var snips = new List<PendingSnip> { CreateSnip(cellLinker.GetSelectedRange(), row.Document, match.PageNumber, region, ParseSnipType(match.Evidence), match.Evidence) };
                if (!ConfirmOverwrite(snips, false, new List<Excel.Range>())) return;
                WriteSnips(snips, false, new List<Excel.Range>());
                RedrawPage();
                SetStatus(snips.Count + StringTable.LookupString758());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void RemoveSelectedResult()
        {
            if (!(resultListBox.DataSource is List<CandidateRow> rows) || !(resultListBox.SelectedItem is CandidateRow row)) return;
            List<CandidateRow> kept = rows.Where(candidate => candidate != row).ToList();
            resultListBox.DataSource = kept;
            editorPanel.SetSelectedCount(kept.Count);
        }

        /// <summary>Sets a snip's review status and comment (ReviewStatusDialog).</summary>
        private void ReviewSnip(string snipId)
        {
            SnipRecord snip = FindSnipById(snipId);
            if (snip == null) throw new InvalidOperationException(StringTable.SelectSnipFirst());
            using (var dialog = new ReviewStatusDialog(snip))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                RequireLicense();
                documentSession.Writer().SetSnipReview(documentSession.State(), snip.Id, dialog.Status, dialog.Comment, Environment.UserName);
            }

            documentSession.MarkUnsaved();
            ApplySnipColors();
            SetStatus(StringTable.ReviewSavedStatus());
        }

        private void ReloadAsync() => Refresh();

        private void RunAnalysisAsync() => IndexSelectedCategoryAsync();

        private void StartWorkAsync() => ImportFiles();

        private void RefreshRibbon() => Zendabex.AddIn.Ribbon.ZendabexRibbon.Current?.RefreshUi();

        /// <summary>After a settings change: the cells take the palette's tints again.</summary>
        private void RefreshView() => ApplySnipColors();

        /// <summary>After a settings change: an active snip tool takes the snip type set.</summary>
        private void ReloadSnips()
        {
            if (lastSnipType.HasValue && !pageViewer.Suspended) SetSnipType(AppSettings.Load().SnipType);
            RedrawPage();
        }

        /// <summary>Saves the project as an archive file (the body is ImportProjectState).</summary>
        private void SaveProjectArchiveAsync()
        {
            var machine = new ImportProjectState { Owner = this, State = -1, Builder = AsyncVoidMethodBuilder.Create() };
            machine.Builder.Start(ref machine);
        }

        /// <summary>Turns the viewer's selection into a comment or a snip (the body is PendingRefreshStateMachine).</summary>
        private void StartCreateSnipAsync()
        {
            var machine = new PendingRefreshStateMachine { Owner = this, State = -1, Builder = AsyncVoidMethodBuilder.Create() };
            machine.Builder.Start(ref machine);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                rangePickerForm?.Dispose();
                rangeSelectionForm?.Dispose();
                ocrClient.Dispose();
                cancellationSource.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
