/*
 * Exports documents into a folder tree, and imports documents from picked files or from a whole
 * folder. Export gathers rows in one of four modes and asks for a target folder. It then hands the
 * rows, the cancellation token and the snips grouped by document to a writer that runs on a worker
 * thread. Both import paths go through ImportDocumentsAsync. That method runs the lookup off the
 * UI thread, reloads and reselects documents, and can then index the records the import added.
 * Each dialog-driven entry point returns early while the document session is locked.
 */
using App.Dialogs;
using App.Strings;
using Zendabex.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZendaBex.Excel
{
    internal sealed partial class ExportPanel : UserControl
    {
        /// <summary>
        /// Walks the tree depth-first with an explicit stack and yields supported files lazily.
        /// Because the walk is lazy, errors only fills while the caller enumerates the result. A
        /// folder that can't be read adds "folder, separator, message" to errors, and the walk
        /// carries on with the remaining folders. Subfolders that are reparse points are not
        /// pushed, so a junction or link that points back into an ancestor can't loop the walk.
        /// </summary>
        private static IEnumerable<string> EnumerateSupportedFiles(string searchRoot, List<string> errors)
        {
            Stack<string> pendingFolders = new Stack<string>();
            pendingFolders.Push(searchRoot);
            while (pendingFolders.Count > 0)
            {
                string folder = pendingFolders.Pop();
                // The file list is kept outside the try because C# forbids yield return inside a
                // try block that has a catch clause.
                string[] files = null;
                try
                {
                    files = Directory.GetFiles(folder);
                    foreach (string subFolder in Directory.GetDirectories(folder))
                    {
                        // If GetAttributes or GetDirectories throws here, the remaining subfolders
                        // of this folder are never pushed. Files already read by GetFiles are
                        // still yielded below.
                        if ((File.GetAttributes(subFolder) & FileAttributes.ReparsePoint) == 0)
                        {
                            pendingFolders.Push(subFolder);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    errors.Add(folder + StringTable.PathErrorSeparator() + ex.Message);
                }
                // files stays null only when GetFiles itself threw, and the empty array makes that
                // folder yield nothing.
                foreach (string file in files ?? new string[0])
                {
                    if (DocumentRecordResolver.IsSupportedFile(file))
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions are caught inside, so none escape this async void method. The writer object
        /// carries rows, base folder, token and snips into the background WriteFolders call.
        /// </summary>
        private async void ExportToFolderAsync(ExportStatus mode)
        {
            ExportFolderWriter writer = new ExportFolderWriter();
            writer.panel = this;
            if (documentSession.IsLocked())
            {
                return;
            }
            try
            {
                PrepareContext(true);
                string folderDescription;
                switch (mode)
                {
                    case ExportStatus.Selection:
                        // Selection maps the selected documents to rows, and All pairs every
                        // session document with its category. PickedDocuments and Categories ask
                        // through the overview dialog and leave on anything but OK.
                        writer.rows = GetDocumentsForSelection().Select(DelegateCache.DelegateSource.SelectedDocumentRow).ToList();
                        folderDescription = StringTable.LookupString761();
                        break;
                    case ExportStatus.All:
                        writer.rows = PairRecordsWithCategories(documentSession.State().Documents);
                        folderDescription = StringTable.LookupString762();
                        break;
                    case ExportStatus.PickedDocuments:
                        using (DocumentOverviewDialog documentDialog = new DocumentOverviewDialog(documentSession.State(), LoadMode.Documents))
                        {
                            if (documentDialog.ShowDialog(this) != DialogResult.OK)
                            {
                                return;
                            }
                            writer.rows = documentDialog.GetMatchingDocuments().Select(DelegateCache.DelegateSource.PickedDocumentRow).ToList();
                        }
                        folderDescription = StringTable.LookupString763();
                        break;
                    case ExportStatus.Categories:
                        List<string> categories;
                        using (DocumentOverviewDialog categoryDialog = new DocumentOverviewDialog(documentSession.State(), LoadMode.Categories))
                        {
                            if (categoryDialog.ShowDialog(this) != DialogResult.OK)
                            {
                                return;
                            }
                            categories = categoryDialog.GetCategories();
                        }
                        // Categories mode keeps only the session documents that match the
                        // categories chosen in the dialog.
                        writer.rows = PairRecordsWithFilter(documentSession.State().Documents, categories);
                        folderDescription = StringTable.LookupString764();
                        break;
                    default:
                        return;
                }
                // An empty row set ends with a status message before any folder is asked for.
                if (writer.rows.Count == 0)
                {
                    SetStatus(StringTable.LookupString765());
                    return;
                }
                using (FolderBrowserDialog folderDialog = new FolderBrowserDialog { Description = folderDescription })
                {
                    if (folderDialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // The license check and the cell-link sync only happen once a target folder
                    // has been chosen.
                    RequireLicense();
                    documentSession.SyncCellLinks();
                    StartOperation();
                    writer.baseFolder = folderDialog.SelectedPath;
                    writer.cancellation = cancellationSource.Token;
                    // The snips are grouped by document id into a dictionary on the UI thread
                    // before the worker starts, so WriteFolders receives the dictionary already
                    // built.
                    writer.snipsByDocument = documentSession.State().Snips
                        .GroupBy(DelegateCache.DelegateSource.SnipDocumentId)
                        .ToDictionary(DelegateCache.DelegateSource.KeyOfDocumentGroup, DelegateCache.DelegateSource.GroupSnips);
                    // WriteFolders runs on the thread pool and returns its error list, and
                    // AwaitOnForm resumes on this form.
                    List<string> errors = await ControlAwaitExtensions.AwaitOnForm(Task.Run(() => writer.WriteFolders()), this);
                    // Counts one failure per error. For example, 10 rows with 2 errors report 8
                    // written.
                    int written = writer.rows.Count - errors.Count;
                    // Document ids are compared ignoring case, so 5 rows over ids "A1", "a1" and
                    // "B2" count 2 documents.
                    int documentCount = writer.rows.Select(DelegateCache.DelegateSource.DocumentIdOfRow).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    SetStatus(written.ToString() + StringTable.LookupString766() + documentCount.ToString() + StringTable.LookupString767());
                    if (errors.Count > 0)
                    {
                        // Only the first 40 errors are listed in the message box.
                        MessageBoxHelper.ShowMessage(this, string.Join(StringTable.ListSeparator(), errors.Take(40)), StringTable.LookupString768(), MessageBoxButtons.OK, MessageBoxIcon.None);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token is shown as a status message rather than as an
                // error.
                SetStatus(StringTable.LookupString769());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Unlike the other entry points, this one tells the user through the status line that an
        /// operation is running.
        /// </summary>
        private async void ImportFiles()
        {
            if (documentSession.IsLocked())
            {
                SetStatus(StringTable.OperationInProgress());
                return;
            }
            try
            {
                PrepareContext(true);
                string lastFolder = AppSettings.Load().LastImportFolder();
                using (OpenFileDialog openDialog = new OpenFileDialog { Title = StringTable.LookupString770(), Filter = StringTable.LookupString771(), Multiselect = true, CheckFileExists = true })
                {
                    // Falls back to the user's Personal folder when the saved folder is blank or
                    // no longer exists.
                    openDialog.InitialDirectory = !string.IsNullOrWhiteSpace(lastFolder) && Directory.Exists(lastFolder) ? lastFolder : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (openDialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    // A null selector means no category is derived from each file's path.
                    await ControlAwaitExtensions.AwaitOnForm(ImportDocumentsAsync(openDialog.FileNames, null), this);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Asks for a root folder, then for an output name, and imports every supported file found
        /// under the root.
        /// </summary>
        private async void ImportFolder()
        {
            if (documentSession.IsLocked())
            {
                return;
            }
            try
            {
                PrepareContext(true);
                using (FolderBrowserDialog folderDialog = new FolderBrowserDialog { Description = StringTable.LookupString772(), ShowNewFolderButton = false })
                {
                    FolderImportContext context = new FolderImportContext();
                    if (folderDialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // The name defaults to the last segment of the chosen path, so
                    // C:\Data\Invoices offers "Invoices". A null result means the prompt was
                    // cancelled.
                    context.outputFolder = PromptForText(this, StringTable.LookupString773(), StringTable.LookupString774(), Path.GetFileName(folderDialog.SelectedPath));
                    if (context.outputFolder == null)
                    {
                        return;
                    }
                    context.rootFolder = folderDialog.SelectedPath;
                    List<string> errors = new List<string>();
                    // errors is filled lazily while ImportDocumentsAsync enumerates the walk, so it
                    // is only read after that await has finished.
                    await ControlAwaitExtensions.AwaitOnForm(ImportDocumentsAsync(EnumerateSupportedFiles(context.rootFolder, errors), context.ToOutputFolder), this);
                    if (errors.Count > 0)
                    {
                        // Only the first 30 folder errors are shown.
                        MessageBoxHelper.ShowMessage(this, string.Join(StringTable.ListSeparator(), errors.Take(30)), StringTable.LookupString775(), MessageBoxButtons.OK, MessageBoxIcon.None);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Records the ids of the documents that exist before the import. Afterwards, any document
        /// whose id is not in that set counts as new. That set drives the optional indexing pass
        /// and the final summary.
        /// </summary>
        private async Task ImportDocumentsAsync(IEnumerable<string> documentPaths, Func<string, string> pathSelector)
        {
            DocumentExportState state = new DocumentExportState();
            state.Owner = this;
            state.FilePaths = documentPaths;
            state.CategorySelector = pathSelector;
            // The fallback is the key of the combo's selected item. It is null when nothing is
            // selected or the item is not a VaultItem.
            state.FallbackCategory = (editorPanel.sourceCombo.SelectedItem as VaultItem)?.GetKey();
            state.ExcludedIds = new HashSet<string>(documentSession.State().Documents.Select(DelegateCache.DelegateSource.IdOfDocument));
            StartOperation();
            // Reset to null so the null-conditional calls in the finally block cope with a lookup
            // that throws. In that case the exception propagates after the finally block, and the
            // code below it never runs.
            state.ImportResult = null;
            try
            {
                DocumentLookup lookup = new DocumentLookup();
                lookup.State = state;
                lookup.Token = cancellationSource.Token;
                state.ImportResult = await ControlAwaitExtensions.AwaitOnForm(Task.Run(() => lookup.ImportDocuments()), this);
            }
            finally
            {
                EndOperation();
                // The control can be disposed while the lookup is awaited, for example when the
                // form closes, so the UI refresh is skipped then.
                if (!IsDisposed)
                {
                    ReloadDocumentChoices();
                    // When the last imported document is not among the documents currently
                    // selected, the source combo is reset to its first item so that document can
                    // be shown.
                    if (state.ImportResult?.GetLastDocumentId() != null && !GetDocumentsForSelection().Any(state.IsSelectedDocument))
                    {
                        // Suppresses the document-list refresh that a programmatic selection change
                        // would otherwise set off, and the finally block restores it even if
                        // setting the index throws.
                        suppressCategoryRefresh = true;
                        try
                        {
                            editorPanel.sourceCombo.SelectedIndex = 0;
                        }
                        finally
                        {
                            suppressCategoryRefresh = false;
                        }
                    }
                    // Refreshes the list with the last imported id, or null when nothing was
                    // imported or the lookup failed.
                    RefreshDocuments(state.ImportResult?.GetLastDocumentId());
                }
            }
            if (IsDisposed)
            {
                return;
            }
            // New documents are those whose ids were not recorded before the import.
            List<DocumentRecord> newDocuments = documentSession.State().Documents.Where(state.IsNotExcluded).ToList();
            // Indexing runs only when the import was not cancelled, the setting asks for it, and
            // at least one document was added.
            if (!state.ImportResult.IsCancelled() && AppSettings.Load().IndexAfterImport() && newDocuments.Count > 0)
            {
                StartOperation();
                try
                {
                    try
                    {
                        SetStatus(StringTable.LookupString776() + newDocuments.Count.ToString() + StringTable.LookupString777());
                        List<string> scanErrors = await ControlAwaitExtensions.AwaitOnForm(ScanDocumentsAsync(newDocuments, true, false, true), this);
                        // Scan errors are prefixed and appended to the import's own error list, so
                        // a single message box reports both.
                        state.ImportResult.GetErrors().AddRange(scanErrors.Select(DelegateCache.DelegateSource.PrefixWithLineBreak));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling the indexing only sets a status message; the summary below
                        // still replaces it.
                        SetStatus(StringTable.LookupString778());
                    }
                }
                finally
                {
                    EndOperation();
                }
            }
            // The summary is built from the cancelled or finished text, the processed count, the
            // error count and a tail chosen by the indexing setting.
            SetStatus(string.Concat(new string[]
            {
                state.ImportResult.IsCancelled() ? StringTable.LookupString780() : StringTable.LookupString779(),
                state.ImportResult.GetProcessedCount().ToString(),
                StringTable.LookupString781(),
                state.ImportResult.GetErrors().Count.ToString(),
                StringTable.LookupString782(),
                AppSettings.Load().IndexAfterImport() ? StringTable.LookupString784() : StringTable.LookupString783()
            }));
            if (state.ImportResult.GetErrors().Count > 0)
            {
                // At most 30 errors are listed.
                MessageBoxHelper.ShowMessage(this, string.Join(StringTable.ListSeparator(), state.ImportResult.GetErrors().Take(30)), StringTable.LookupString785(), MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        /// <summary>
        /// Scans the records once, then finds the records still pending indexing that have no
        /// error. After the user confirms, it rescans only those with the last flag set and merges
        /// both error lists. Declining throws OperationCanceledException, so callers handle it like
        /// a cancelled token.
        /// </summary>
        private async Task<List<string>> CollectDocumentTextAsync(IEnumerable<DocumentRecord> records)
        {
            List<DocumentRecord> recordList = records.ToList();
            SetStatus(StringTable.LookupString786() + recordList.Count.ToString() + StringTable.LookupString787());
            List<string> errors = await ControlAwaitExtensions.AwaitOnForm(ScanDocumentsAsync(recordList, false, false, false), this);
            // Throws if cancellation arrived during the first pass, so the confirmation prompt is
            // not shown after a cancel.
            cancellationSource.Token.ThrowIfCancellationRequested();
            List<DocumentRecord> pending = recordList.Where(DelegateCache.DelegateSource.IsPendingIndexNoError).ToList();
            // When nothing is left pending, only the first pass's errors are returned and no
            // prompt is shown.
            if (pending.Count == 0)
            {
                return errors;
            }
            if (MessageBoxHelper.ShowMessage(this, StringTable.LookupString788() + pending.Count.ToString() + StringTable.LookupString789(), StringTable.LookupString790(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                throw new OperationCanceledException();
            }
            SetStatus(StringTable.LookupString791() + pending.Count.ToString() + StringTable.LookupString792());
            errors.AddRange(await ControlAwaitExtensions.AwaitOnForm(ScanDocumentsAsync(pending, false, false, true), this));
            return errors;
        }
    }
}
