/*
 * Exports the workbook to a folder the user picks. The folder may not be the working directory or
 * lie inside it. After the folder is checked, the publish step runs on a worker thread and the
 * session is marked unsaved. The outcome is then shown both in the status bar and in a message
 * box. A cancellation only updates the status, and any other exception goes to ShowError.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;

namespace ZendaBex.Excel
{
    internal sealed partial class ExportPanel : UserControl
    {
        /// <summary>The scope of a proof export.</summary>
        private enum ExportStatus
        {
            Selection = 0,
            All = 1,
            PickedDocuments = 2,
            Categories = 3,
        }

        private async void ExportWorkbook()
        {
            var context = new ExportContext();
            context.panel = this;
            // The lock check comes before the try block, so a locked session returns without
            // calling EndOperation.
            if (documentSession.IsLocked())
                return;

            try
            {
                PrepareContext(true);
                using (var dialog = new PathPickerDialog(documentSession.State().SharedVaultPath))
                {
                    if (dialog.ShowDialog((IWin32Window)Form.ActiveForm ?? this) != DialogResult.OK)
                        return;

                    context.vaultFolder = dialog.SelectedPath;
                    if (!string.IsNullOrEmpty(context.vaultFolder))
                    {
                        // Trailing separators are trimmed and the prefix test appends one, so
                        // "C:\Work\Out\" becomes "C:\Work\Out" and is rejected under working
                        // folder "C:\Work", while "C:\Workbooks" passes.
                        string target = Path.GetFullPath(context.vaultFolder).TrimEnd(Path.DirectorySeparatorChar);
                        string working = Path.GetFullPath(WorkbookTracker.WorkingDirectory()).TrimEnd(Path.DirectorySeparatorChar);
                        if (target.Equals(working, StringComparison.OrdinalIgnoreCase)
                            || target.StartsWith(working + Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(StringTable.LookupString864());
                        }
                    }

                    StartOperation();
                    SetStatus(StringTable.LookupString865());
                    // PublishToVault runs on the thread pool, so the form stays responsive while
                    // publishing.
                    await ControlAwaitExtensions.AwaitOnForm(Task.Run(context.PublishToVault), this);

                    documentSession.MarkUnsaved();
                    string message = string.IsNullOrEmpty(context.vaultFolder)
                        ? StringTable.LookupString868()
                        : string.Concat(StringTable.LookupString866(), context.vaultFolder, StringTable.LookupString867());
                    SetStatus(message);
                    MessageBoxHelper.ShowMessage((IWin32Window)Form.ActiveForm ?? this, message, StringTable.LookupString869(),
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (OperationCanceledException)
            {
                SetStatus(StringTable.LookupString870());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // This also runs when the dialog is dismissed without OK, even though
                // StartOperation was never called in that case.
                EndOperation();
            }
        }
    }
}
