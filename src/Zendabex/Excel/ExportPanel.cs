/*
 * Implements a WinForms panel hosted inside Excel that turns named commands into changes to the
 * project state held by a WorkbookTracker, saves that state through its archive, and writes snip
 * tags into worksheet cells. RunCommand is the single entry point: it does nothing while the
 * session is locked, and any exception a handler throws is shown through ShowError. Handlers that
 * change both project data and the workbook record the prior values first and put them back if a
 * later step throws. They also switch off Excel events while writing and restore the earlier
 * setting in a finally block. The category combo on the editor panel is shared state, and code
 * that refills or reselects it sets suppressCategoryRefresh around those programmatic updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    internal sealed partial class ExportPanel : UserControl
    {
        /// <summary>
        /// True only while code replaces the category combo's items or selection; both places that
        /// set it clear it again in a finally block.
        /// </summary>
        private bool suppressCategoryRefresh;
        /// <summary>
        /// Excel application whose EnableEvents flag is switched off while handlers write cells or
        /// save, then set back to the value read beforehand.
        /// </summary>
        private readonly Excel.Application excelApp;
        /// <summary>
        /// Supplies the lock check, the project state, the archive used for saving and the unsaved
        /// marker that the handlers consult.
        /// </summary>
        private readonly WorkbookTracker documentSession;
        /// <summary>
        /// Reads and writes snip tags on worksheet ranges and captures the range snapshots used to
        /// roll cells back.
        /// </summary>
        private readonly SnipCellWriter cellLinker;
        private readonly OcrClient ocrClient;
        private readonly SnipEditorPanel editorPanel;
        private string lastSnipId;
        private readonly PdfPageViewer pageViewer;
        private readonly ComboBox documentComboBox;
        private TextBox searchTextBox;
        private readonly ListBox resultListBox;
        private readonly Label statusLabel;
        private SnipType? lastSnipType;
        private readonly Excel.Workbook workbook;
        private CancellationTokenSource cancellationSource;
        private string currentFileName;
        private int pendingCount;
        private ProjectState lastProjectState;
        private string lastRevision;
        private readonly Button actionButton;
        private RangePickerForm rangePickerForm;
        private RangeSelectionForm rangeSelectionForm;

        /// <summary>
        /// Answers true in one case only: the refresh-snips command while the page viewer is
        /// suspended. Any other command, or the same command while the viewer is not suspended,
        /// gives false.
        /// </summary>
        public bool CanRunCommand(string command)
        {
            return command == StringTable.CommandRefreshSnips() && pageViewer.Suspended;
        }

        /// <summary>
        /// Compares the command text against the StringTable values in order, and the first match
        /// runs. Text that matches none does nothing. The operations command and the partial-run
        /// command each also accept an alias.
        /// </summary>
        public void RunCommand(string command)
        {
            // While the session is locked, every command is ignored silently, with no status or
            // error shown.
            if (documentSession.IsLocked())
            {
                return;
            }

            try
            {
                if (command == StringTable.CommandRefreshSnips())
                {
                    RefreshSnipState();
                }
                else if (command == StringTable.CommandEditTestReference())
                {
                    EditTestReference();
                }
                else if (command == StringTable.CommandReload())
                {
                    ReloadAsync();
                }
                else if (command == StringTable.CommandSyncLinks())
                {
                    IndexDocumentsAsync(null);
                }
                else if (command == StringTable.CommandThreadCount())
                {
                    ShowThreadCountDialog();
                }
                else if (command == StringTable.CommandShowSetup())
                {
                    ShowOperationDialog(StringTable.SetupDialogTitle());
                }
                else if (command == StringTable.CommandShowOperations() || command == StringTable.CommandShowOperationsAlias())
                {
                    ShowOperationDialog(StringTable.OperationsDialogTitle());
                }
                else if (command == StringTable.CommandSelectionChange())
                {
                    UnlinkSelection();
                }
                else if (command == StringTable.CommandLinkSelectedCells())
                {
                    UnlinkSelectedCells();
                }
                else if (command == StringTable.CommandAnalyze())
                {
                    RunAnalysisAsync();
                }
                else if (command == StringTable.CommandMapping())
                {
                    ShowMappingDialog();
                }
                else if (command == StringTable.CommandEditDocument())
                {
                    EditDocumentRecord();
                }
                else if (command == StringTable.CommandRunPending())
                {
                    // Four export commands share ExportToFolderAsync and differ only in the
                    // ExportStatus value passed.
                    ExportToFolderAsync(ExportStatus.Selection);
                }
                else if (command == StringTable.CommandRunPartial() || command == StringTable.CommandRunPartialAlias())
                {
                    ExportToFolderAsync(ExportStatus.All);
                }
                else if (command == StringTable.CommandRunComplete())
                {
                    ExportToFolderAsync(ExportStatus.PickedDocuments);
                }
                else if (command == StringTable.CommandRunStale())
                {
                    ExportToFolderAsync(ExportStatus.Categories);
                }
                else if (command == StringTable.CommandStartWork())
                {
                    StartWorkAsync();
                }
                else if (command == StringTable.CommandImportProject())
                {
                    SaveProjectArchiveAsync();
                }
                else if (command == StringTable.CommandOpenProject())
                {
                    OpenProjectFile();
                }
                else if (command == StringTable.CommandSyncCells())
                {
                    SyncCellLinks();
                }
                else if (command == StringTable.CommandOpenLogFolder())
                {
                    // The log directory is created first so the folder browser is given an
                    // existing path; CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(ErrorLogger.LogDirectory());
                    Process.Start(StringTable.FolderBrowserProgram(), ErrorLogger.LogDirectory());
                }
                else if (command == StringTable.CommandOpenWorkingFolder())
                {
                    Process.Start(StringTable.FolderBrowserProgram(), WorkbookTracker.WorkingDirectory());
                }
                else if (command == StringTable.CommandImportFolder())
                {
                    ImportFolder();
                }
                else if (command == StringTable.CommandPublishProject())
                {
                    ExportWorkbook();
                }
                else if (command == StringTable.CommandCreateSnip())
                {
                    StartCreateSnipAsync();
                }
                else if (command == StringTable.CommandCreateSnipDirect())
                {
                    CreateSnip();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Shows a modal HostWindow with the given title and hands it the refresh-ribbon,
        /// refresh-view and reload-snips callbacks so it can update this panel; the window is
        /// disposed when it closes.
        /// </summary>
        private void ShowOperationDialog(string title)
        {
            using (HostWindow window = new HostWindow(RefreshRibbon, RefreshView, ReloadSnips, title))
            {
                window.ShowDialog(this);
            }
        }

        /// <summary>
        /// Recolours every tagged range in the workbook from the snip it is tagged with, and
        /// returns before touching any range when no project state is loaded.
        /// </summary>
        private void ApplySnipColors()
        {
            if (documentSession.State() == null)
            {
                return;
            }

            foreach (Excel.Range range in cellLinker.GetTaggedRanges(workbook))
            {
                // A COM failure on one range is swallowed so the remaining ranges are still
                // coloured.
                try
                {
                    var snipIds = cellLinker.GetTags(range);
                    // LastOrDefault means that when a range's tags match several snips, the one
                    // latest in the Snips list sets the colour; for tags a and b, with snip a
                    // listed before snip b, b wins.
                    SnipRecord snip = documentSession.State().Snips.LastOrDefault(new SnipIdInListFilter { SnipIds = snipIds }.IsInSnipIds);
                    if (snip == null)
                    {
                        // A range whose tags match no current snip loses its fill rather than
                        // keeping its old colour.
                        range.Interior.Pattern = Excel.XlPattern.xlPatternNone;
                        continue;
                    }

                    range.Interior.Color = ColorTranslator.ToOle(IconFactory.RecordTintColor(snip));
                }
                catch (COMException)
                {
                }
            }

            // The viewer is invalidated once, after the loop, so it repaints with the new colours.
            pageViewer.Invalidate();
        }

        /// <summary>
        /// Asks for a worker thread count between 1 and AppLimits.MaxThreadCount and shows the
        /// processor count, available memory and default count as guidance. The value is stored
        /// only when the dialog returns OK.
        /// </summary>
        private void ShowThreadCountDialog()
        {
            using (BorderlessDialog dialog = new BorderlessDialog
            {
                Text = StringTable.ThreadDialogTitle(),
                ClientSize = new Size(540, 225),
                StartPosition = FormStartPosition.CenterParent,
                Font = new Font(StringTable.DialogFontName(), 10f),
                Padding = new Padding(14),
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                Label infoLabel = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 125,
                    Text = Environment.ProcessorCount.ToString() + StringTable.ThreadInfoProcessors()
                        + AppLimits.AvailableMemory().ToString(StringTable.MemoryFormat()) + StringTable.ThreadInfoMemory()
                        + AppLimits.DefaultThreadCount().ToString() + StringTable.ThreadInfoDefault()
                };
                // Minimum and Maximum are assigned before Value in the initializer because
                // NumericUpDown rejects a Value outside its current range with
                // ArgumentOutOfRangeException.
                NumericUpDown threadCount = new NumericUpDown
                {
                    Minimum = decimal.One,
                    Maximum = AppLimits.MaxThreadCount(),
                    Value = AppLimits.ThreadCount(),
                    Dock = DockStyle.Top,
                    AccessibleName = StringTable.ThreadCountAccessibleName()
                };
                Button okButton = new Button
                {
                    Text = StringTable.OkButtonText(),
                    AutoSize = true,
                    Dock = DockStyle.Bottom,
                    DialogResult = DialogResult.OK
                };
                // WinForms docks the last-added control first, so infoLabel, added after
                // threadCount, takes the top edge and the number box sits beneath it.
                dialog.Controls.Add(threadCount);
                dialog.Controls.Add(infoLabel);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AppLimits.SetThreadCount((int)threadCount.Value);
                    SetStatus(threadCount.Value.ToString() + StringTable.ThreadCountSavedSuffix());
                }
            }
        }

        /// <summary>
        /// Each call attaches OnCategoryChanged once more, so calling it twice would run the
        /// handler twice per selection change.
        /// </summary>
        private void BindCategoryChanged()
        {
            editorPanel.sourceCombo.SelectedIndexChanged += OnCategoryChanged;
        }

        /// <summary>
        /// Shows a modal one-line text prompt centred on owner. It returns the entered text,
        /// possibly empty, when OK is pressed; closing the dialog any other way returns null.
        /// </summary>
        private static string PromptForText(IWin32Window owner, string title, string prompt, string defaultText = "")
        {
            using (BorderlessDialog dialog = new BorderlessDialog
            {
                Text = title,
                Width = 530,
                Height = 175,
                StartPosition = FormStartPosition.CenterParent,
                Font = new Font(StringTable.DialogFontName(), 10f),
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                TextBox input = new TextBox { Text = defaultText, Dock = DockStyle.Top };
                Label promptLabel = new Label { Text = prompt, Dock = DockStyle.Top, AutoSize = true };
                Button okButton = new Button
                {
                    Text = StringTable.PromptOkButtonText(),
                    Dock = DockStyle.Bottom,
                    DialogResult = DialogResult.OK,
                    AutoSize = true
                };
                dialog.Padding = new Padding(12);
                // As in the thread dialog, adding input before promptLabel places the label above
                // the text box.
                dialog.Controls.Add(input);
                dialog.Controls.Add(promptLabel);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;
                return dialog.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
            }
        }

        /// <summary>
        /// Rebuilds the category list in three parts: an all-categories entry with a null key, an
        /// uncategorized entry keyed by StringTable.BlankText, then the categories of the current
        /// state. The previous selection is kept when its key still matches an entry.
        /// </summary>
        private void ReloadDocumentChoices()
        {
            string categoryKey = (editorPanel.sourceCombo.SelectedItem as VaultItem)?.GetKey();
            // The flag stays true while the combo's data source and selection are replaced,
            // because both changes raise SelectedIndexChanged, which is wired to OnCategoryChanged.
            // The finally block clears it even when loading categories throws.
            suppressCategoryRefresh = true;
            try
            {
                VaultItem allItem = new VaultItem();
                allItem.SetKey(null);
                allItem.SetLabel(StringTable.AllCategoriesLabel());
                VaultItem blankItem = new VaultItem();
                blankItem.SetKey(StringTable.BlankText());
                blankItem.SetLabel(StringTable.UncategorizedLabel());

                List<VaultItem> choices = new[] { allItem, blankItem }
                    .Concat(Licensing.CategoryLookup.GetCategories(documentSession.State()).Select(DelegateCache.DelegateSource.ToVaultItem))
                    .ToList();
                editorPanel.sourceCombo.DisplayMember = StringTable.CategoryDisplayMember();
                editorPanel.sourceCombo.DataSource = choices;
                // If no entry matches the earlier key, selection falls back to choices[0], the
                // all-categories entry.
                editorPanel.sourceCombo.SelectedItem = choices.FirstOrDefault(new DatabaseNameFilter { categoryKey = categoryKey }.MatchesCategoryKey) ?? choices[0];
            }
            finally
            {
                suppressCategoryRefresh = false;
            }
        }

        /// <summary>
        /// Filters the state's documents by the selected category key. The key is null when the
        /// all-categories entry is chosen or when the selected item is not a VaultItem.
        /// </summary>
        private IEnumerable<DocumentRecord> GetDocumentsForSelection()
        {
            string categoryKey = (editorPanel.sourceCombo.SelectedItem as VaultItem)?.GetKey();
            return Licensing.DocumentFilter.FilterDocuments(documentSession.State(), categoryKey, null);
        }

        private ProjectState BuildProjectState()
        {
            // ToList fixes the document set at call time, so later changes to the combo do not
            // alter this ProjectState.
            return new ProjectState { Documents = GetDocumentsForSelection().ToList() };
        }

        /// <summary>
        /// Opens the document picker, then rebuilds categories, restores the picker's current
        /// category, refreshes the list and opens the document the picker reports. The project is
        /// marked unsaved afterwards.
        /// </summary>
        private void ShowMappingDialog()
        {
            if (documentSession.IsLocked())
            {
                return;
            }

            try
            {
                string[] selectedIds = null;
                PrepareContext(true);
                using (DocumentIdPicker picker = new DocumentIdPicker(documentSession.Archive(), documentSession.State(), RequireLicense))
                {
                    picker.ShowDialog(this);
                    // The ids are read after ShowDialog returns, whatever result it gave.
                    selectedIds = picker.GetSelectedIds();
                    ReloadDocumentChoices();
                    // As in ReloadDocumentChoices, the flag keeps this reselection from being
                    // treated as a user's change of category. RefreshDocuments is called explicitly
                    // afterwards.
                    suppressCategoryRefresh = true;
                    try
                    {
                        // The picker's current node chooses the entry; if none matches, Items[0],
                        // which is the all-categories entry after the rebuild above, is selected.
                        editorPanel.sourceCombo.SelectedItem = editorPanel.sourceCombo.Items.Cast<VaultItem>()
                            .FirstOrDefault(new DbKeyFilter { picker = picker }.MatchesCurrentNode) ?? editorPanel.sourceCombo.Items[0];
                    }
                    finally
                    {
                        suppressCategoryRefresh = false;
                    }

                    RefreshDocuments(null);
                    if (picker.GetOpenedDocumentId() != null)
                    {
                        SelectDocument(picker.GetOpenedDocumentId());
                    }
                }

                // The project is marked unsaved and the status is set even when the picker was
                // simply closed.
                documentSession.MarkUnsaved();
                SetStatus(StringTable.MappingSavedStatus());
                // The picked documents are indexed only when the picker returned ids. A null result
                // skips the indexing, but the mapping is still marked unsaved.
                if (selectedIds != null)
                {
                    IndexDocumentsAsync(selectedIds);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Prompts for the project-wide test reference, with the current one as the default, then
        /// saves it. Returns false without saving when the prompt is cancelled or the input is
        /// empty or whitespace; in that case the license is not checked.
        /// </summary>
        private bool EditTestReference()
        {
            PrepareContext(true);
            string reference = PromptForText(this, StringTable.TestReferenceTitle(), StringTable.TestReferencePrompt(), documentSession.State().TestReference);
            if (string.IsNullOrWhiteSpace(reference))
            {
                return false;
            }

            RequireLicense();
            // Trimming happens before the length check, so "  ABC  " is stored as "ABC" and
            // surrounding spaces don't count toward the limit; 81 characters after trimming
            // throws.
            reference = reference.Trim();
            if (reference.Length > 80)
            {
                throw new InvalidOperationException(StringTable.TestReferenceTooLong());
            }

            // The old value is kept so that a failed save leaves the in-memory reference as it was
            // before the edit, while the exception still reaches RunCommand.
            string previousReference = documentSession.State().TestReference;
            documentSession.State().TestReference = reference;
            try
            {
                documentSession.Archive().SaveProject(documentSession.State(), true);
            }
            catch
            {
                documentSession.State().TestReference = previousReference;
                throw;
            }

            // MarkUnsaved and the status update run only after a successful save, because a failed
            // save rethrows above.
            documentSession.MarkUnsaved();
            SetStatus(StringTable.TestReferenceSavedPrefix() + reference);
            return true;
        }

        /// <summary>
        /// Edits the selected document's test reference and number through ReferenceDialog,
        /// optionally making the reference the project default, and saves. Nothing happens when no
        /// document is selected or the dialog is not confirmed.
        /// </summary>
        private void EditDocumentRecord()
        {
            if (documentSession.IsLocked())
            {
                return;
            }

            try
            {
                PrepareContext(true);
                DocumentRecord document = SelectedDocument;
                if (document == null)
                {
                    return;
                }

                using (ReferenceDialog dialog = new ReferenceDialog(documentSession.State(), document))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    RequireLicense();
                    string previousReference = document.TestReference;
                    int previousNumber = document.ReferenceNumber;
                    string previousProjectReference = documentSession.State().TestReference;
                    // Only the reservation count is stored, and rollback removes the entries
                    // appended after it: 3 before and 5 after gives RemoveRange(3, 2).
                    int reservationCount = documentSession.State().XrefReservations.Count;
                    List<SnipCellWriter.RangeSnapshot> snapshots = new List<SnipCellWriter.RangeSnapshot>();
                    // The earlier EnableEvents value is read here so the outer finally restores it
                    // whether the save succeeds, fails, or the rollback itself throws.
                    bool eventsEnabled = excelApp.EnableEvents;
                    try
                    {
                        try
                        {
                            Licensing.XrefNumbering.ReserveReferenceIfUnused(documentSession.State(), document, dialog.GetReferenceText(), dialog.GetSelectedNumber());
                            if (dialog.IsProjectDefaultChecked())
                            {
                                documentSession.State().TestReference = dialog.GetReferenceText();
                            }

                            // Events are switched off only for the save, after the reservation and
                            // the project default have been applied.
                            excelApp.EnableEvents = false;
                            documentSession.Archive().SaveProject(documentSession.State(), true);
                        }
                        catch (Exception ex)
                        {
                            // Rollback puts back the document's reference and number, the project
                            // default and the reservation list as they were before the reservation
                            // call.
                            document.TestReference = previousReference;
                            document.ReferenceNumber = previousNumber;
                            documentSession.State().TestReference = previousProjectReference;
                            documentSession.State().XrefReservations.RemoveRange(reservationCount, documentSession.State().XrefReservations.Count - reservationCount);
                            List<string> restoreErrors = new List<string>();
                            foreach (SnipCellWriter.RangeSnapshot snapshot in snapshots)
                            {
                                try
                                {
                                    snapshot.Restore();
                                }
                                catch (Exception restoreException)
                                {
                                    restoreErrors.Add(restoreException.Message);
                                }
                            }

                            // When any snapshot fails to restore, the original message and every
                            // restore message are joined into one InvalidOperationException that
                            // wraps the original. Otherwise the original exception is rethrown
                            // unchanged.
                            if (restoreErrors.Count > 0)
                            {
                                throw new InvalidOperationException(ex.Message + StringTable.RollbackFailedSeparator() + string.Join(StringTable.ErrorListSeparator(), restoreErrors), ex);
                            }

                            throw;
                        }
                    }
                    finally
                    {
                        excelApp.EnableEvents = eventsEnabled;
                    }

                    // After a successful save, the combo, document list and page are redrawn, and
                    // the document's file is reopened at page 1.
                    documentComboBox.Refresh();
                    RefreshDocuments(null);
                    RedrawPage();
                    pageViewer.OpenAndGoToPage(documentSession.Archive().GetDocumentPath(document), 1);
                    documentSession.MarkUnsaved();
                    SetStatus(StringTable.DocumentUpdatedPrefix() + document.DisplayName);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Opens a project chosen by the user after a Yes confirmation. A file whose extension
        /// matches the archive extension, compared case-insensitively, is loaded as an archive; any
        /// other file goes through ImportFromVault.
        /// </summary>
        private void OpenProjectFile()
        {
            if (documentSession.IsLocked())
            {
                return;
            }

            try
            {
                PrepareContext(true);
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = StringTable.ProjectFileFilter() })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    if (MessageBoxHelper.ShowMessage(this, StringTable.OpenProjectConfirmation(), StringTable.CommandOpenProject(), MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes)
                    {
                        return;
                    }

                    RequireLicense();
                    if (Path.GetExtension(dialog.FileName).Equals(StringTable.ArchiveExtension(), StringComparison.OrdinalIgnoreCase))
                    {
                        documentSession.LoadArchive(dialog.FileName);
                    }
                    else
                    {
                        documentSession.ImportFromVault(dialog.FileName);
                    }

                    // The viewer is reset and categories and documents are rebuilt before
                    // SyncCellLinks. That method asks its own confirmation and reports its own
                    // errors, so a declined or failed sync still ends with the opened-project
                    // status.
                    pageViewer.Reset();
                    ReloadDocumentChoices();
                    RefreshDocuments(null);
                    SyncCellLinks();
                    SetStatus(StringTable.ProjectOpenedStatus());
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Writes snip tags into the cells named by the project's cell links, plus links built from
        /// snips grouped by cell key, then tells the session to sync its links. Each cell is
        /// snapshotted before writing so that an exception restores the cells written so far.
        /// </summary>
        private void SyncCellLinks()
        {
            if (documentSession.IsLocked())
            {
                return;
            }

            List<SnipCellWriter.RangeSnapshot> snapshots = new List<SnipCellWriter.RangeSnapshot>();
            bool eventsEnabled = excelApp.EnableEvents;
            try
            {
                PrepareContext(true);
                if (MessageBoxHelper.ShowMessage(this, StringTable.SyncCellsConfirmation(), StringTable.SyncCellsCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes)
                {
                    return;
                }

                RequireLicense();
                excelApp.EnableEvents = false;
                int linkedCount = 0;
                List<string> missingSheets = new List<string>();
                // Collects the ids already tagged on some range in the workbook; together with
                // linkedIds, they are handed to the LinkCollector filters below.
                HashSet<string> taggedIds = new HashSet<string>(cellLinker.GetTaggedRanges(workbook).SelectMany(range => cellLinker.GetTags(range)));
                HashSet<string> orphanedNames = ProofTracker.FindOrphanedNames(workbook);
                HashSet<string> skippedIds = new HashSet<string>();
                List<CellLinkRecord> links = documentSession.State().CellLinks.ToList();
                HashSet<string> linkedIds = new HashSet<string>(links.SelectMany(DelegateCache.DelegateSource.SnipIdsOfLink));
                // Snips that pass the LinkCollector filter are grouped by cell key, and each group
                // becomes one extra link appended to the copied list. The state's own CellLinks
                // list is not changed here.
                links.AddRange(documentSession.State().Snips
                    .Where(new LinkCollector { excludedIds = linkedIds, excludedKeys = taggedIds }.IsNotExcludedSnip)
                    .GroupBy(DelegateCache.DelegateSource.CellKeyOfSnip)
                    .Select(DelegateCache.DelegateSource.CellLinkFromGroup));

                foreach (CellLinkRecord link in links)
                {
                    // The license is checked again for every link, so a failure midway stops the
                    // loop and rolls back the cells already written.
                    RequireLicense();
                    List<string> snipIds = link.SnipIds.Where(new LinkCollector { excludedIds = linkedIds, excludedKeys = taggedIds }.IsNotExcludedKey).ToList();
                    if (snipIds.Count == 0)
                    {
                        continue;
                    }

                    // skippedIds is a set, so an orphaned id found in several links is counted
                    // once in the status.
                    foreach (string id in snipIds.Where(orphanedNames.Contains))
                    {
                        skippedIds.Add(id);
                    }

                    snipIds.RemoveAll(orphanedNames.Contains);
                    if (snipIds.Count == 0)
                    {
                        continue;
                    }

                    Excel.Worksheet sheet = null;
                    foreach (Excel.Worksheet candidate in workbook.Worksheets)
                    {
                        // A non-empty stored code name decides the match; the sheet name is
                        // compared only when the code name is null or empty.
                        if (!string.IsNullOrEmpty(link.WorksheetCodeName) ? candidate.CodeName == link.WorksheetCodeName : candidate.Name == link.WorksheetName)
                        {
                            sheet = candidate;
                            break;
                        }
                    }

                    if (sheet == null)
                    {
                        // A missing sheet does not stop the sync; its name is collected and
                        // reported, without duplicates, in the warning after the loop.
                        missingSheets.Add(link.WorksheetName);
                        continue;
                    }

                    Excel.Range cell = sheet.Range[link.CellAddress];
                    // The address must name one cell: "B4" passes, while "B4:C5" counts 4 cells
                    // and throws, which rolls back earlier cells.
                    if (cell.Cells.CountLarge != 1)
                    {
                        throw new InvalidDataException(StringTable.SingleCellRequired());
                    }

                    SnipCellWriter.ValidateWritable(cell);
                    // The snapshot is captured before any tag is written, so restoring it returns
                    // the cell to its state before this sync.
                    snapshots.Add(cellLinker.CaptureSnapshot(cell));
                    foreach (SnipRecord snip in documentSession.State().Snips.Where(new CellLinkState { snipIds = snipIds }.IsListedSnip))
                    {
                        // First throws when no document owns the snip, and the catch below treats
                        // that like any other failure.
                        cellLinker.ApplySnipTag(cell, snip, documentSession.State().Documents.First(new SnipLinkState { snip = snip }.IsSnipOwner), true);
                    }

                    // linkedCount counts cells, not snips, so one cell tagged with three snips
                    // adds one.
                    linkedCount++;
                }

                documentSession.SyncCellLinks();
                if (linkedCount > 0)
                {
                    // Saved is cleared only when some cell was linked, so Excel then treats the
                    // workbook as having unsaved changes.
                    workbook.Saved = false;
                }

                // Clearing the list after the writes means that a failure while showing the status
                // or warning no longer rolls the cells back.
                snapshots.Clear();
                SetStatus(linkedCount.ToString() + StringTable.LinkedCellsSuffix() + skippedIds.Count.ToString() + StringTable.SkippedSuffix());
                if (missingSheets.Count > 0 || skippedIds.Count > 0)
                {
                    MessageBoxHelper.ShowMessage(
                        this,
                        StringTable.SyncWarningIntro()
                            + (missingSheets.Count > 0
                                ? StringTable.MissingSheetsPrefix() + string.Join(StringTable.SheetListSeparator(), missingSheets.Distinct())
                                : StringTable.BlankText())
                            + StringTable.SyncWarningOutro(),
                        StringTable.SyncWarningCaption(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None);
                }
            }
            catch (Exception ex)
            {
                // Restoration is best effort: a snapshot that fails to restore is skipped so that
                // the remaining ones are still attempted, and its failure is added to the message.
                List<string> restoreErrors = new List<string>();
                foreach (SnipCellWriter.RangeSnapshot snapshot in snapshots)
                {
                    try
                    {
                        snapshot.Restore();
                    }
                    catch (Exception restoreError)
                    {
                        restoreErrors.Add(restoreError.Message);
                    }
                }

                // Without restore failures, the original exception is shown as it is. Otherwise a
                // new exception joins both messages, without the original attached as its inner
                // exception.
                ShowError(restoreErrors.Count == 0 ? ex : new InvalidOperationException(ex.Message + StringTable.RollbackFailedSeparator() + string.Join(StringTable.ErrorListSeparator(), restoreErrors)));
            }
            finally
            {
                // This also runs after the early return on a declined confirmation, so
                // EnableEvents is put back on every path inside the try.
                excelApp.EnableEvents = eventsEnabled;
            }
        }
    }
}
