/*
 * Turns document records into rows pairing a document with a folder path for export, with helpers
 * that make folder names and export file names usable on disk, and handles the panel's snip and
 * comment actions inside Excel. Rows come from PairRecordsWithCategories, or from
 * PairRecordsWithFilter for a chosen set of category keys. Both build paths through
 * BuildCategoryPath and CleanFolderSegment and finish in DistinctPairs. The comment actions share
 * one sequence: PrepareContext, use SelectedDocument, change the comment through CommentService,
 * then redraw the page, mark the session unsaved and set a status. JumpToSnip finds the cell
 * linked to a snip, offering to relink the selected cell when none is found, and puts Excel's
 * event flag back however it exits.
 */
using App.Dialogs;
using App.Strings;
using Zendabex.Core.Models;
using Licensing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZendaBex.Excel
{
    internal sealed partial class ExportPanel : UserControl
    {
        /// <summary>
        /// Gives each document one row per distinct non-blank category, with the category turned
        /// into a folder path; categories are compared case-insensitively. A document with no
        /// usable category gets a single row under the unfiled folder. Example: categories "Tax",
        /// "tax" and " " give one row, for "Tax".
        /// </summary>
        private static List<DocumentRow> PairRecordsWithCategories(IEnumerable<DocumentRecord> documents)
        {
            List<DocumentRow> result = new List<DocumentRow>();
            foreach (DocumentRecord document in documents)
            {
                // Distinct keeps the first spelling seen, so the earlier of "Tax" and "tax"
                // decides the folder name.
                List<string> categories = document.Categories.Where(category => string.IsNullOrWhiteSpace(category) == false).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (categories.Count == 0)
                {
                    result.Add(new DocumentRow { Document = document, FolderPath = StringTable.UnfiledCategory() });
                    continue;
                }

                foreach (string category in categories)
                {
                    result.Add(new DocumentRow { Document = document, FolderPath = BuildCategoryPath(category) });
                }
            }
            // Drops repeated document and path pairs, such as two categories that clean to the
            // same folder path.
            return DistinctPairs(result);
        }

        /// <summary>
        /// Keeps only rows whose category equals a key or lies under it. Key "Tax" matches "Tax"
        /// and "Tax" + separator + "Invoices" but not "Taxes". Unfiled documents are included only
        /// when the key set holds the empty string. Null keys become an empty set, so no rows
        /// result.
        /// </summary>
        private static List<DocumentRow> PairRecordsWithFilter(IEnumerable<DocumentRecord> documents, IEnumerable<string> keys)
        {
            HashSet<string> normalizedKeys = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            List<DocumentRow> result = new List<DocumentRow>();
            foreach (DocumentRecord document in documents)
            {
                // Blank categories are dropped as in the method above, so a document whose
                // categories are all blank counts as unfiled here too.
                if (document.Categories.All(string.IsNullOrWhiteSpace))
                {
                    // The empty string in the key set stands for the unfiled folder.
                    if (normalizedKeys.Contains(string.Empty)) result.Add(new DocumentRow { Document = document, FolderPath = StringTable.UnfiledCategory() });
                    continue;
                }

                foreach (string category in document.Categories.Where(value => string.IsNullOrWhiteSpace(value) == false).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // The separator is appended to the key so that a key matches only whole
                    // leading segments; without it "Tax" would also match "Taxes".
                    if (normalizedKeys.Any(key => category.Equals(key, StringComparison.OrdinalIgnoreCase) || category.StartsWith(key + StringTable.CategorySeparator(), StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(new DocumentRow { Document = document, FolderPath = BuildCategoryPath(category) });
                    }
                }
            }
            return DistinctPairs(result);
        }

        /// <summary>
        /// Keeps the first row for each document id and folder path and preserves input order. The
        /// comparison ignores case, so rows for document 7 with "Tax" and with "TAX" collapse to
        /// the first one.
        /// </summary>
        private static List<DocumentRow> DistinctPairs(IEnumerable<DocumentRow> rows)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<DocumentRow> result = new List<DocumentRow>();
            foreach (DocumentRow row in rows)
            {
                string key = row.Document.Id + StringTable.KeySeparator() + row.FolderPath;
                if (seen.Add(key)) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Splits on the category separator, dropping empty pieces, then cleans each piece and
        /// joins the survivors as nested folders. Example: "Tax" + separator + separator +
        /// "Invoices" gives the segments "Tax" and "Invoices", which Path.Combine joins into one
        /// path. When every segment cleans to blank, the unfiled folder is used instead.
        /// </summary>
        private static string BuildCategoryPath(string categoryName)
        {
            string[] segments = (categoryName ?? String.Empty).Split(new[] { StringTable.CategorySeparator() }, StringSplitOptions.RemoveEmptyEntries);
            string[] safeSegments = segments.Select(CleanFolderSegment).Where(segment => string.IsNullOrWhiteSpace(segment) == false).ToArray();
            return safeSegments.Length == 0 ? StringTable.UnfiledCategory() : Path.Combine(safeSegments);
        }

        /// <summary>
        /// Produces one folder name. The name is sanitized and trimmed, the single and double dot
        /// names are rewritten with a prefix so they cannot act as current or parent folder
        /// references, blanks become a placeholder name, and the result is cut to 80 characters.
        /// </summary>
        private static string CleanFolderSegment(string segment)
        {
            string safe = XrefNumbering.SanitizeFileName(segment ?? String.Empty).Trim();
            if (safe == StringTable.SingleDot() || safe == StringTable.DoubleDot()) safe = StringTable.ReservedSegmentPrefix() + safe.Replace(StringTable.SingleDot(), StringTable.DotReplacement());
            if (safe.Length == 0) safe = StringTable.EmptySegmentName();
            // Trimmed again because the cut can leave trailing spaces. Leading whitespace was
            // already trimmed, so the cut text is not left empty.
            if (safe.Length > 80) safe = safe.Substring(0, 80).Trim();
            return safe.Length == 0 ? StringTable.EmptySegmentName() : safe;
        }

        /// <summary>
        /// Builds a path in directory from preferredName's base name (extension dropped, sanitized,
        /// at most 120 characters) plus the export suffix. If that file exists, it tries numbered
        /// variants from 2 to 9999 in order and returns the first that is free. When "Report" is
        /// taken, for example, "Report" + duplicate separator + 2 is tried next. It only checks
        /// whether files exist and creates none.
        /// </summary>
        private static string UniqueFilePath(string directory, string preferredName)
        {
            string baseName = XrefNumbering.SanitizeFileName(Path.GetFileNameWithoutExtension(preferredName ?? String.Empty)).Trim();
            if (baseName.Length == 0) baseName = StringTable.DefaultDocumentName();
            if (baseName.Length > 120) baseName = baseName.Substring(0, 120).Trim();
            string filePath = Path.Combine(directory, baseName + StringTable.ExportFileSuffix());
            if (File.Exists(filePath) == false) return filePath;

            for (int suffix = 2; suffix < 10000; suffix++)
            {
                filePath = Path.Combine(directory, baseName + StringTable.DuplicateSeparator() + suffix.ToString(StringTable.DuplicateNumberFormat()) + StringTable.ExportFileSuffix());
                if (File.Exists(filePath) == false) return filePath;
            }
            // Reached only when the plain name and all 9998 numbered names already exist.
            throw new IOException(StringTable.UniquePathFailed() + baseName);
        }

        /// <summary>
        /// Each call adds another subscription to every handler, so a second call would run each
        /// handler twice per event.
        /// </summary>
        private void BindEvents()
        {
            editorPanel.browseButton.Click += OnBrowseClicked;
            editorPanel.ItemMenuClicked += OnReindexRequested;
            pageViewer.AddUnlinkRequestedHandler(UnlinkSnip);
            pageViewer.AddCommentEditHandler(EditCommentText);
            pageViewer.AddCommentResizeHandler(ResizeComment);
            pageViewer.AddSnipMoveHandler(MoveSnipAsync);
            pageViewer.AddCommentDeleteHandler(DeleteComment);
            pageViewer.AddSnipClickedHandler(SelectSnipById);
        }

        private void RefreshSnipState()
        {
            // Nothing changes while the session is locked.
            if (documentSession.IsLocked()) return;
            // suspend is the inverse of the viewer's current flag, while the status line below
            // reports the viewer's flag itself.
            bool suspend = !pageViewer.Suspended;
            SnipType snipType = AppSettings.Load().SnipType;
            // The snip type is remembered only while snips are active. It is cleared when the
            // tool is suspended.
            lastSnipType = suspend ? null : snipType;
            editorPanel.SetSuspended(suspend);
            if (!suspend) editorPanel.SetSnipType(snipType);
            // The ribbon is refreshed only when one is current.
            Zendabex.AddIn.Ribbon.ZendabexRibbon.Current?.RefreshUi();
            SetStatus(pageViewer.Suspended ? StringTable.SnipToolSuspendedStatus() : StringTable.SnipToolActiveStatus());
        }

        /// <summary>
        /// Finds the cell linked to the snip and selects it. It checks the current selection first,
        /// then the snip's recorded sheet and address, then any tagged range that matches the snip.
        /// If none is found, it offers to link the snip to the selected proof cell. Errors are
        /// shown, not thrown, and EnableEvents goes back to its earlier value on every exit,
        /// including the early returns.
        /// </summary>
        private void JumpToSnip(SnipRecord snip)
        {
            RangeSnipMatcher jump = new RangeSnipMatcher();
            jump.panel = this;
            jump.snip = snip;
            bool previousEvents = excelApp.EnableEvents;
            try
            {
                EnsureActiveWorkbook();
                ProofTracker.Invalidate(workbook);
                Microsoft.Office.Interop.Excel.Range selectedRange = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                // The selection is already a proof cell tagged with this snip, so nothing moves
                // and no status is set.
                if (ProofTracker.HasProofCell(selectedRange) && cellLinker.GetTags(selectedRange).Contains(jump.snip.Id)) return;

                Microsoft.Office.Interop.Excel.Range target = null;
                foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in workbook.Worksheets)
                {
                    // Sheet names are compared exactly, case included.
                    if (sheet.Name != jump.snip.WorksheetName) continue;
                    Microsoft.Office.Interop.Excel.Range cell = sheet.Range[jump.snip.CellAddress];
                    if (ProofTracker.HasProofCell(cell) && cellLinker.GetTags(cell).Contains(jump.snip.Id)) target = ProofTracker.ResolveProofCell(cell);
                }

                // Fallback search over all tagged ranges, taking the first one the matcher
                // accepts.
                if (target == null) target = cellLinker.GetTaggedRanges(workbook).FirstOrDefault(jump.RangeHasSnip);
                if (target == null)
                {
                    // Only this recovery branch writes to the workbook, and only it checks the
                    // license.
                    RequireLicense();
                    if (!ProofTracker.HasProofCell(selectedRange)) throw new InvalidOperationException(StringTable.SelectRestoreCellFirst());
                    SnipCellWriter.ValidateWritable(selectedRange);
                    // Declining the prompt ends the jump with nothing changed.
                    if (MessageBoxHelper.ShowMessage(this, StringTable.SnipMissingPromptStart() + selectedRange.Worksheet.Name + StringTable.SheetAddressSeparator() + selectedRange.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing] + StringTable.SnipMissingPromptEnd(), StringTable.SnipRecoveryTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                    // The snapshot is taken before tagging so that any failure puts the cell back
                    // before the error is rethrown. This includes First finding no matching
                    // document.
                    SnipCellWriter.RangeSnapshot capture = cellLinker.CaptureSnapshot(selectedRange);
                    // Events are turned off so that Excel raises none for the tag write.
                    excelApp.EnableEvents = false;
                    try
                    {
                        cellLinker.ApplySnipTag(selectedRange, jump.snip, documentSession.State().Documents.First(jump.RangeDocumentMatches), true);
                        documentSession.SyncCellLinks();
                        // Clearing Saved makes Excel treat the workbook as changed.
                        workbook.Saved = false;
                    }
                    catch
                    {
                        capture.Restore();
                        throw;
                    }
                    target = selectedRange;
                }

                // A target on a hidden or very hidden sheet is reported as an error instead of
                // being selected.
                if (target.Worksheet.Visible != Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible)
                    throw new InvalidOperationException(StringTable.HiddenSheetStart() + target.Worksheet.Name + StringTable.HiddenSheetEnd());

                excelApp.EnableEvents = false;
                // With Scroll set to true, Goto scrolls the window so the target sits at its
                // top-left.
                excelApp.Goto(target, true);
                SetStatus(StringTable.JumpedToStatus() + target.Worksheet.Name + StringTable.SheetAddressSeparator() + target.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing]);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                excelApp.EnableEvents = previousEvents;
            }
        }

        /// <summary>
        /// Shows a modal editor seeded from input and returns a new comment with the edited text,
        /// size and font size, keeping input's id, page and position. It returns null when the
        /// dialog is cancelled. Width and height are shown as percentages of the page.
        /// </summary>
        private DocumentComment EditComment(DocumentComment input)
        {
            CommentEditorContext editor = new CommentEditorContext();
            editor.panel = this;
            editor.comment = input;
            editor.dialog = new BorderlessDialog
            {
                Text = StringTable.FormatCommentTitle(),
                ClientSize = new Size(520, 330),
                MinimumSize = new Size(460, 300),
                StartPosition = FormStartPosition.CenterParent,
                Font = new Font(StringTable.DefaultFontName(), 10F),
                Padding = new Padding(12),
                MinimizeBox = false,
                MaximizeBox = false
            };

            try
            {
                editor.textBox = new TextBox
                {
                    Text = editor.comment.Text,
                    Multiline = true,
                    AcceptsReturn = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    MaxLength = 2000,
                    ForeColor = Color.Red
                };

                FlowLayoutPanel metrics = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 8) };
                // The font size is clamped to 6–72, the range of its spinner.
                editor.sizeInput = new NumericUpDown { Minimum = 6, Maximum = 72, Value = (decimal)Math.Max(6, Math.Min(72, editor.comment.FontSize)), Width = 64 };
                // The width limit is the part of the page to the right of X, in whole percent and
                // at least 1: an X of 0.25 gives a maximum of 75. Height uses Y the same way.
                editor.widthInput = new NumericUpDown { Minimum = 1, Maximum = (decimal)Math.Max(1, Math.Floor((1 - editor.comment.X) * 100)), DecimalPlaces = 1, Width = 70 };
                editor.heightInput = new NumericUpDown { Minimum = 1, Maximum = (decimal)Math.Max(1, Math.Floor((1 - editor.comment.Y) * 100)), DecimalPlaces = 1, Width = 70 };
                // The stored fraction is shown in percent and clamped into the spinner's range. A
                // Width of 0.5 shows 50, while a Width of 0.9 at an X of 0.25 shows 75.
                editor.widthInput.Value = Math.Min(editor.widthInput.Maximum, Math.Max(1, (decimal)editor.comment.Width * 100));
                editor.heightInput.Value = Math.Min(editor.heightInput.Maximum, Math.Max(1, (decimal)editor.comment.Height * 100));
                metrics.Controls.Add(new Label { Text = StringTable.FontSizeLabel(), AutoSize = true });
                metrics.Controls.Add(editor.sizeInput);
                metrics.Controls.Add(new Label { Text = StringTable.WidthPercentLabel(), AutoSize = true });
                metrics.Controls.Add(editor.widthInput);
                metrics.Controls.Add(new Label { Text = StringTable.HeightPercentLabel(), AutoSize = true });
                metrics.Controls.Add(editor.heightInput);

                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                Button ok = new Button { Text = StringTable.OkButton(), AutoSize = true, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = StringTable.CancelButton(), AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                // The fill-docked text box is added before the top and bottom panels, so layout
                // docks those panels first and the text box takes only the space left.
                editor.dialog.Controls.Add(editor.textBox);
                editor.dialog.Controls.Add(metrics);
                editor.dialog.Controls.Add(buttons);
                // Escape closes the dialog with Cancel.
                editor.dialog.CancelButton = cancel;
                editor.previewFont = null;
                // onApply updates the preview font. It runs once here before the dialog opens, and
                // ApplyClicked is hooked to size changes.
                editor.onApply = editor.UpdatePreviewFont;
                editor.sizeInput.ValueChanged += editor.ApplyClicked;
                editor.onApply();
                editor.dialog.Shown += editor.DialogShown;
                editor.dialog.FormClosing += editor.ValidateOnClose;
                try
                {
                    // Any result other than OK, including closing the window, gives null.
                    if (editor.dialog.ShowDialog(this) != DialogResult.OK) return null;

                    // Percentages go back to fractions, so 50.0 becomes 0.5, while id, page and
                    // position are copied unchanged.
                    return new DocumentComment
                    {
                        Id = editor.comment.Id,
                        PageNumber = editor.comment.PageNumber,
                        X = editor.comment.X,
                        Y = editor.comment.Y,
                        Width = (double)editor.widthInput.Value / 100,
                        Height = (double)editor.heightInput.Value / 100,
                        FontSize = (double)editor.sizeInput.Value,
                        Text = editor.textBox.Text
                    };
                }
                finally
                {
                    // The text box is pointed back at the dialog font before the preview font is
                    // disposed, so it never holds a disposed font.
                    editor.textBox.Font = editor.dialog.Font;
                    editor.previewFont?.Dispose();
                }
            }
            finally
            {
                // The dialog does not dispose the font it was given, so it is released here.
                Font dialogFont = editor.dialog?.Font;
                editor.dialog?.Dispose();
                dialogFont?.Dispose();
            }
        }

        /// <summary>
        /// Adds a comment over the viewer's current selection on the current page. Having no
        /// document or no selection, or cancelling the editor, leaves everything unchanged. The
        /// license is checked only after the editor returns.
        /// </summary>
        private void AddComment()
        {
            try
            {
                PrepareContext(true);
                DocumentRecord document = SelectedDocument;
                if (document == null || pageViewer.HasSelection() == false) return;

                RectangleF normalized = pageViewer.GetSelection();
                DocumentComment input = EditComment(new DocumentComment { X = normalized.X, Y = normalized.Y, Width = normalized.Width, Height = normalized.Height });
                if (input == null) return;

                RequireLicense();
                // The stored rectangle is the one DocumentTextBoxRectangle returns for the text
                // and font size, not the dialog's raw values.
                RectangleF persisted = pageViewer.DocumentTextBoxRectangle(new RectangleF((float)input.X, (float)input.Y, (float)input.Width, (float)input.Height), input.Text, input.FontSize);
                // The id passed here is null, while the edit path passes the existing comment's
                // id.
                new CommentService(documentSession.Archive()).AddComment(documentSession.State(), document.Id, pageViewer.CurrentPage(), new NormalizedRect(persisted.X, persisted.Y, persisted.Width, persisted.Height), input.Text, null, input.FontSize);
                pageViewer.ClearSelection();
                RedrawPage();
                documentSession.MarkUnsaved();
                SetStatus(StringTable.CommentAddedStatus());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Opens the editor on an existing comment and stores the result under the same id. It uses
        /// the comment's own page rather than the viewer's current page.
        /// </summary>
        private void EditCommentText(string commentId)
        {
            if (documentSession.IsLocked()) return;
            try
            {
                PrepareContext(true);
                DocumentRecord document = SelectedDocument;
                DocumentComment current = document != null ? document.Comments.FirstOrDefault(comment => comment.Id == commentId) : null;
                if (current == null) return;
                DocumentComment edited = EditComment(current);
                if (edited == null) return;
                RequireLicense();
                RectangleF persisted = pageViewer.DocumentTextBoxRectangle(new RectangleF((float)edited.X, (float)edited.Y, (float)edited.Width, (float)edited.Height), edited.Text, edited.FontSize);
                new CommentService(documentSession.Archive()).AddComment(documentSession.State(), document.Id, current.PageNumber, new NormalizedRect(persisted.X, persisted.Y, persisted.Width, persisted.Height), edited.Text, commentId, edited.FontSize);
                RedrawPage();
                documentSession.MarkUnsaved();
                SetStatus(StringTable.CommentUpdatedStatus());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Stores new bounds from the viewer while keeping the comment's text, font size and page.
        /// Bounds are rejected when the text needs a taller box than given, with a 0.002 tolerance
        /// in the units of bounds. Example: bounds 0.100 high pass if the text needs 0.101 and fail
        /// if it needs 0.103.
        /// </summary>
        private void ResizeComment(string commentId, RectangleF bounds)
        {
            if (documentSession.IsLocked()) return;
            try
            {
                PrepareContext(true);
                DocumentRecord document = SelectedDocument;
                DocumentComment current = document != null ? document.Comments.FirstOrDefault(comment => comment.Id == commentId) : null;
                if (current == null) return;
                if (pageViewer.DocumentTextBoxRectangle(bounds, current.Text, current.FontSize).Height > bounds.Height + 0.002) throw new InvalidOperationException(StringTable.CommentTooSmall());
                new CommentService(documentSession.Archive()).AddComment(documentSession.State(), document.Id, current.PageNumber, new NormalizedRect(bounds.X, bounds.Y, bounds.Width, bounds.Height), current.Text, commentId, current.FontSize);
                RedrawPage();
                documentSession.MarkUnsaved();
                SetStatus(StringTable.CommentResizedStatus());
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // Repaints the viewer after a failure, since nothing was stored.
                pageViewer.Invalidate();
            }
        }

        /// <summary>
        /// Asks for confirmation before removing the comment, and answering No leaves it in place.
        /// Removal uses the comment id together with SelectedDocument's id.
        /// </summary>
        private void DeleteComment(string commentId)
        {
            if (documentSession.IsLocked()) return;
            try
            {
                PrepareContext(true);
                if (SelectedDocument == null) return;
                if (MessageBoxHelper.ShowMessage(this, StringTable.DeleteCommentPrompt(), StringTable.DeleteCommentTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes) return;
                new CommentService(documentSession.Archive()).RemoveComment(documentSession.State(), SelectedDocument.Id, commentId);
                RedrawPage();
                documentSession.MarkUnsaved();
                SetStatus(StringTable.CommentDeletedStatus());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
    }
}
