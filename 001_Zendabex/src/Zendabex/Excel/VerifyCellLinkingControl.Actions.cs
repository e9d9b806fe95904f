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
        private bool MatchesSnip(Excel.Range cell, SnipRecord sr)
        {
            if (cell.HasFormula == true)
            {
                // A formula in a cell linked to a snip that is neither a Sum nor a Number merged
                // into a sum always counts as a mismatch.
                if (sr.Type != SnipType.Sum && sr.Type != SnipType.Number) return true;
                var vRef_ = cellLinker.GetTags(cell).Select(FindSnipById).ToList();
                bool vOther_ = vRef_.Any(v => v == null || v.Type != sr.Type);
                // A formula cell counts as a mismatch when any referenced snip is not of the
                // snip's type, or when its formula text differs from the one rebuilt from those
                // snips.
                return (vOther_ || (System.Convert.ToString(cell.Formula) != Licensing.DateParser.BuildFormula(vRef_)));
            }
            if ((sr.Type == SnipType.Sum) || (sr.Type == SnipType.Number))
            {
                // Stored values are parsed with the invariant culture, so a value that does not
                // parse throws here instead of being reported as a mismatch.
                decimal vExpected_ = decimal.Parse(sr.ExtractedValue, CultureInfo.InvariantCulture);
                if (sr.Type == SnipType.Sum)
                {
                    var vRef_ = cellLinker.GetTags(cell).Select(FindSnipById).ToList();
                    if (vRef_.Any(v => v == null || v.Type != SnipType.Sum)) return true;
                    // For a formula result the expected value is the sum of every tagged snip,
                    // e.g. tags "12.5" and "7.5" expect 20; any non-formula snip among them makes
                    // the cell a mismatch.
                    vExpected_ = vRef_.Sum(v => decimal.Parse(v.ExtractedValue, CultureInfo.InvariantCulture));
                }
                // A cell value that cannot be read as a number is a mismatch, so an empty or text
                // cell never matches a numeric snip.
                return (!decimal.TryParse(System.Convert.ToString(cell.Value2, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vActual_) || (vActual_ != vExpected_));
            }
            // Any other snip type is compared as display text against the stored value.
            return SnipCellWriter.GetCellText(cell, false) != sr.ExtractedValue;
        }

        private void LinkSelectedCells()
        {
            if (documentSession.IsLocked()) return;
            var vCreated_ = new List<SnipCellWriter.RangeSnapshot>();
            bool vEvents_ = excelApp.EnableEvents;

            try
            {
                PrepareContext(true);
                var vSelection_ = excelApp.Selection as Excel.Range ?? throw new InvalidOperationException("Select one or more cells first.");
                var vCandidates_ = new List<Excel.Range>();
                foreach (Excel.Range vCell_ in cellLinker.GetTaggedRanges(workbook))
                {
                    // The worksheets are compared first because Intersect needs both ranges on the
                    // same sheet.
                    if (vCell_.Worksheet.CodeName != vSelection_.Worksheet.CodeName) continue;
                    if (excelApp.Intersect(vCell_, vSelection_) is null) continue;
                    // Every candidate is checked as writable before the prompt, so one protected
                    // cell stops the whole removal before anything is changed.
                    SnipCellWriter.ValidateWritable(vCell_);
                    vCandidates_.Add(vCell_);
                }

                if (vCandidates_.Count == 0)
                {
                    SetStatus("No existing cell linking found in the selected cell(s).");
                    return;
                }

                bool vClear_;
                using (var vPrompt_ = new ChoiceDialog(vCandidates_.Count, false))
                {
                    if (vPrompt_.ShowDialog(this) != DialogResult.OK) return;
                    vClear_ = vPrompt_.IsOptionChecked();
                }

                RequireLicense();
                documentSession.SyncCellLinks();
                // Entries are built before any tag is cleared, because they are taken from the
                // cells as they stand now and would no longer reflect the links once ClearSnipTag
                // has run.
                var vPrevEntries_ = vCandidates_.Select(vCell_ => CreateCellLink(vCell_)).ToList();
                foreach (var vCell_ in vCandidates_) vCreated_.Add(cellLinker.CaptureSnapshot(vCell_));

                // Events stay off while tags and contents change so that sheet change handlers do
                // not fire halfway through; the finally block puts back the value read before the
                // try, not a fixed true.
                excelApp.EnableEvents = false;
                foreach (var vCell_ in vCandidates_)
                {
                    cellLinker.ClearSnipTag(vCell_);
                    if (vClear_) vCell_.ClearContents();
                }

                // Snapshots are cleared only after the store write succeeds; if RemoveLinks
                // throws, the catch still holds every snapshot and restores the cells whose tags
                // or contents were already changed.
                var vRemoved_ = documentSession.Writer().RemoveCellLinksAndSnips(documentSession.State(), vPrevEntries_, Environment.UserName);
                vCreated_.Clear();
                lastSnipId = null;
                candidateList.ClearSelection();
                RefreshSnipFilter();
                documentSession.MarkUnsaved();
                SetStatus(vCandidates_.Count + " linked cell(s) removed from DB. " + vRemoved_ + " DB row(s) removed. " + (vClear_ ? "Data cleared." : "Data kept."));
            }
            catch (Exception vEx_)
            {
                // Restore runs for each snapshot even when an earlier one fails, so one bad cell
                // does not leave the rest unrestored; every undo failure is added to the message
                // shown.
                var vUndoErrors_ = new List<string>();
                foreach (var vHandle_ in vCreated_)
                {
                    try { vHandle_.Restore(); }
                    catch (Exception vUndoEx_) { vUndoErrors_.Add(vUndoEx_.Message); }
                }

                ShowError(vUndoErrors_.Count == 0 ? vEx_ : new InvalidOperationException(vEx_.Message + Environment.NewLine + string.Join(Environment.NewLine, vUndoErrors_)));
            }
            finally { excelApp.EnableEvents = vEvents_; }
        }

        private void HandleSelectionChange()
        {
            try
            {
                var vSelection_ = excelApp.Selection as Excel.Range;
                // A multi-cell selection removes links by position; a single cell or no range
                // selection removes them by the remembered snip id.
                if (vSelection_ != null && vSelection_.Cells.CountLarge > 1) LinkSelectedCells();
                else LinkByKey(lastSnipId);
            }
            catch (Exception vEx_) { ShowError(vEx_); }
        }

        private void LinkByKey(string pSnipId)
        {
            if (documentSession.IsLocked()) return;
            var vCreated_ = new List<SnipCellWriter.RangeSnapshot>();
            bool vEvents_ = excelApp.EnableEvents;

            try
            {
                PrepareContext(true);
                // With no remembered id the snip is chosen from the selected range, and it must
                // exist in the current state before any cell is touched.
                if (string.IsNullOrEmpty(pSnipId)) pSnipId = ChooseSnipId(cellLinker.GetSelectedRange());
                if (string.IsNullOrEmpty(pSnipId) || !documentSession.State().Snips.Any(vSr_ => vSr_.Id == pSnipId)) throw new InvalidOperationException("Select a snip in the Snip panel first.");
                var vCandidates_ = new List<Excel.Range>();
                foreach (Excel.Range vCell_ in cellLinker.GetTaggedRanges(workbook))
                {
                    if (!cellLinker.GetTags(vCell_).Contains(pSnipId)) continue;
                    SnipCellWriter.ValidateWritable(vCell_);
                    vCandidates_.Add(vCell_);
                }

                bool vClear_;
                // The prompt is shown even when no cell carries the tag, so the store rows can
                // still be removed with zero cells changed.
                using (var vPrompt_ = new ChoiceDialog(vCandidates_.Count, true))
                {
                    if (vPrompt_.ShowDialog(this) != DialogResult.OK) return;
                    vClear_ = vPrompt_.IsOptionChecked();
                }

                RequireLicense();
                foreach (var vCell_ in vCandidates_) vCreated_.Add(cellLinker.CaptureSnapshot(vCell_));

                excelApp.EnableEvents = false;
                foreach (var vCell_ in vCandidates_)
                {
                    cellLinker.ApplyProjectTags(vCell_, pSnipId, documentSession.State());
                    if (vClear_) vCell_.ClearContents();
                }

                documentSession.Writer().RemoveSnip(documentSession.State(), pSnipId, Environment.UserName);
                vCreated_.Clear();
                lastSnipId = null;
                candidateList.ClearSelection();
                RefreshSnipFilter();
                documentSession.MarkUnsaved();
                SetStatus(vCandidates_.Count + " linked cell(s) removed from DB. " + (vClear_ ? "Data cleared." : "Data kept."));
            }
            catch (Exception vEx_)
            {
                var vUndoErrors_ = new List<string>();
                foreach (var vHandle_ in vCreated_)
                {
                    try { vHandle_.Restore(); }
                    catch (Exception vUndoEx_) { vUndoErrors_.Add(vUndoEx_.Message); }
                }

                ShowError(vUndoErrors_.Count == 0 ? vEx_ : new InvalidOperationException(vEx_.Message + Environment.NewLine + string.Join(Environment.NewLine, vUndoErrors_)));
            }
            finally { excelApp.EnableEvents = vEvents_; }
        }
    }
}
