/*
 * Removes links between worksheet cells and snips, either for every tagged cell overlapping a
 * multi-cell selection or for every cell tagged with one snip, and checks whether a linked cell's
 * content still matches its snip. Both unlink paths collect the tagged cells and validate them,
 * ask for confirmation, require a license and capture snapshots before changing anything. With
 * Excel events off, they change tags and optionally clear contents, then write the removal to the
 * session store. If any step throws, every captured snapshot is restored and the error is shown.
 * The caller's EnableEvents value is put back in every case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Dialogs;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    internal sealed partial class ExportPanel : UserControl
    {
        /// <summary>
        /// Returns true on a mismatch, in three cases: a formula cell, a numeric (Sum or Number)
        /// value, or plain text. For example, a Sum cell tagged with Sum snips "2.5" and "4"
        /// expects 6.5, and a Value2 of 6.5 gives false.
        /// </summary>
        private bool DiffersFromSnip(Excel.Range cell, SnipRecord snip)
        {
            if (cell.HasFormula == true)
            {
                // A formula in a cell linked to a snip that is neither a Sum nor a Number merged
                // into a sum always counts as a mismatch.
                if (snip.Type != SnipType.Sum && snip.Type != SnipType.Number) return true;
                // An id with no matching snip yields null, which the next line treats as a snip of
                // another type.
                var taggedSnips = cellLinker.GetTags(cell).Select(FindSnipById).ToList();
                bool hasOtherType = taggedSnips.Any(v => v == null || v.Type != snip.Type);
                // A formula cell counts as a mismatch when any referenced snip is not of the
                // snip's type, or when its formula text differs from the one rebuilt from those
                // snips.
                return (hasOtherType || (System.Convert.ToString(cell.Formula) != Licensing.DateParser.BuildFormula(taggedSnips)));
            }
            if ((snip.Type == SnipType.Sum) || (snip.Type == SnipType.Number))
            {
                // decimal.Parse throws on a non-numeric ExtractedValue, and the exception goes to
                // the caller.
                decimal expectedValue = decimal.Parse(snip.ExtractedValue, CultureInfo.InvariantCulture);
                // For a Sum, the expected value becomes the total of every snip tagged on the
                // cell, not this snip's own value.
                if (snip.Type == SnipType.Sum)
                {
                    var taggedSnips = cellLinker.GetTags(cell).Select(FindSnipById).ToList();
                    if (taggedSnips.Any(v => v == null || v.Type != SnipType.Sum)) return true;
                    expectedValue = taggedSnips.Sum(v => decimal.Parse(v.ExtractedValue, CultureInfo.InvariantCulture));
                }
                // A null Value2 converts to an empty string, which fails to parse, so an empty
                // numeric cell counts as a mismatch.
                return (!decimal.TryParse(System.Convert.ToString(cell.Value2, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cellValue) || (cellValue != expectedValue));
            }
            return SnipCellWriter.GetCellText(cell, false) != snip.ExtractedValue;
        }

        /// <summary>
        /// Unlinks every tagged cell on the selection's sheet that overlaps the selection, whatever
        /// snips it is tagged with.
        /// </summary>
        private void UnlinkSelectedCells()
        {
            // A locked session exits silently, with no dialog or status.
            if (documentSession.IsLocked()) return;
            var snapshots = new List<SnipCellWriter.RangeSnapshot>();
            // Captured before the try, so the finally can restore it even after an early return.
            bool eventsEnabled = excelApp.EnableEvents;

            try
            {
                PrepareContext(true);
                var selection = excelApp.Selection as Excel.Range ?? throw new InvalidOperationException("Select one or more cells first.");
                var linkedCells = new List<Excel.Range>();
                foreach (Excel.Range cell in cellLinker.GetTaggedRanges(workbook))
                {
                    // Filtering by sheet first means Intersect is only given ranges on the same
                    // worksheet.
                    if (cell.Worksheet.CodeName != selection.Worksheet.CodeName) continue;
                    if (excelApp.Intersect(cell, selection) is null) continue;
                    // Validation runs on every cell before the dialog and any change, so a failure
                    // here leaves nothing to restore.
                    SnipCellWriter.ValidateWritable(cell);
                    linkedCells.Add(cell);
                }

                if (linkedCells.Count == 0)
                {
                    SetStatus("No existing cell linking found in the selected cell(s).");
                    return;
                }

                bool clearContents;
                using (var dialog = new ChoiceDialog(linkedCells.Count, false))
                {
                    // Cancelling returns before anything is changed.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    clearContents = dialog.IsOptionChecked();
                }

                RequireLicense();
                documentSession.SyncCellLinks();
                // Links and snapshots are built while the cells still carry their tags, before
                // ClearSnipTag removes them.
                var cellLinks = linkedCells.Select(cell => CreateCellLink(cell)).ToList();
                foreach (var cell in linkedCells) snapshots.Add(cellLinker.CaptureSnapshot(cell));

                // With events off, tag and content changes don't trigger workbook event handlers
                // cell by cell.
                excelApp.EnableEvents = false;
                foreach (var cell in linkedCells)
                {
                    cellLinker.ClearSnipTag(cell);
                    if (clearContents) cell.ClearContents();
                }

                // Snapshots are cleared only after the store write succeeds; if RemoveCellLinksAndSnips
                // throws, the catch still holds every snapshot and restores the cells whose tags
                // or contents were already changed.
                var removedRows = documentSession.Writer().RemoveCellLinksAndSnips(documentSession.State(), cellLinks, Environment.UserName);
                snapshots.Clear();
                lastSnipId = null;
                pageViewer.ClearSelection();
                RedrawPage();
                documentSession.MarkUnsaved();
                SetStatus(linkedCells.Count + " linked cell(s) removed from DB. " + removedRows + " DB row(s) removed. " + (clearContents ? "Data cleared." : "Data kept."));
            }
            catch (Exception ex)
            {
                // Each snapshot is restored independently, so one failed restore doesn't stop the
                // rest. Its message is appended to the original error.
                var undoErrors = new List<string>();
                foreach (var snapshot in snapshots)
                {
                    try { snapshot.Restore(); }
                    catch (Exception undoEx) { undoErrors.Add(undoEx.Message); }
                }

                ShowError(undoErrors.Count == 0 ? ex : new InvalidOperationException(ex.Message + Environment.NewLine + string.Join(Environment.NewLine, undoErrors)));
            }
            finally { excelApp.EnableEvents = eventsEnabled; }
        }

        /// <summary>
        /// A multi-cell selection goes to UnlinkSelectedCells. A single cell or a non-range
        /// selection unlinks lastSnipId, which UnlinkSnip replaces through ChooseSnipId when it is
        /// null or empty.
        /// </summary>
        private void UnlinkSelection()
        {
            try
            {
                var selection = excelApp.Selection as Excel.Range;
                if (selection != null && selection.Cells.CountLarge > 1) UnlinkSelectedCells();
                else UnlinkSnip(lastSnipId);
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Removes one snip and unlinks it from every tagged cell in the workbook, not just the
        /// selection.
        /// </summary>
        private void UnlinkSnip(string snipId)
        {
            if (documentSession.IsLocked()) return;
            var snapshots = new List<SnipCellWriter.RangeSnapshot>();
            bool eventsEnabled = excelApp.EnableEvents;

            try
            {
                PrepareContext(true);
                if (string.IsNullOrEmpty(snipId)) snipId = ChooseSnipId(cellLinker.GetSelectedRange());
                // The id must belong to a snip in the current session state, whether it was passed
                // in or chosen.
                if (string.IsNullOrEmpty(snipId) || !documentSession.State().Snips.Any(snip => snip.Id == snipId)) throw new InvalidOperationException("Select a snip in the Snip panel first.");
                var linkedCells = new List<Excel.Range>();
                foreach (Excel.Range cell in cellLinker.GetTaggedRanges(workbook))
                {
                    if (!cellLinker.GetTags(cell).Contains(snipId)) continue;
                    SnipCellWriter.ValidateWritable(cell);
                    linkedCells.Add(cell);
                }

                bool clearContents;
                // Unlike the selection path, the dialog appears even when no cells are linked,
                // because the snip itself is still removed.
                using (var dialog = new ChoiceDialog(linkedCells.Count, true))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    clearContents = dialog.IsOptionChecked();
                }

                RequireLicense();
                foreach (var cell in linkedCells) snapshots.Add(cellLinker.CaptureSnapshot(cell));

                excelApp.EnableEvents = false;
                foreach (var cell in linkedCells)
                {
                    // Instead of clearing all of the cell's tags, ApplyProjectTags rewrites them
                    // from the removed snip id and the current state.
                    cellLinker.ApplyProjectTags(cell, snipId, documentSession.State());
                    if (clearContents) cell.ClearContents();
                }

                // The status reports only the number of cells, because RemoveSnip's result is not
                // used.
                documentSession.Writer().RemoveSnip(documentSession.State(), snipId, Environment.UserName);
                snapshots.Clear();
                lastSnipId = null;
                pageViewer.ClearSelection();
                RedrawPage();
                documentSession.MarkUnsaved();
                SetStatus(linkedCells.Count + " linked cell(s) removed from DB. " + (clearContents ? "Data cleared." : "Data kept."));
            }
            catch (Exception ex)
            {
                var undoErrors = new List<string>();
                foreach (var snapshot in snapshots)
                {
                    try { snapshot.Restore(); }
                    catch (Exception undoEx) { undoErrors.Add(undoEx.Message); }
                }

                ShowError(undoErrors.Count == 0 ? ex : new InvalidOperationException(ex.Message + Environment.NewLine + string.Join(Environment.NewLine, undoErrors)));
            }
            finally { excelApp.EnableEvents = eventsEnabled; }
        }
    }
}
