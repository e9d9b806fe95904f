/*
 * Takes a confirmed pair of Excel selections, one holding search values and one receiving results,
 * checks that both have the same number of rows and columns, and reads each record row's display
 * text as a set of search keys. The keys and the selected documents go into an ExportBatch, which
 * finds indexed documents and match candidates on background tasks. If some selected documents are
 * not indexed, the user may scan them first, and the candidates are then rebuilt. Rows with
 * exactly one complete candidate become snips in the target cells, and the target cells of all
 * other rows are passed to WriteSnips along with the snips. StartOperation and EndOperation
 * bracket the long-running part, and cancellationSource is checked between the asynchronous steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using Zendabex.Core.Models;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ZendaBex.Excel
{
    internal sealed partial class ExportPanel : UserControl
    {
        /// <summary>
        /// Because this is async void, every exception is handled here: cancellation only sets a
        /// status message, and any other exception is shown through ShowError.
        /// </summary>
        private async void HandleSnipPickedAsync(ConfirmEventArgs e)
        {
            // Set only after StartOperation, so failures during validation, before the operation
            // starts, never reach EndOperation.
            bool operationStarted = false;
            try
            {
                // The batch carries target columns, documents, search keys and project state
                // between this method and the background tasks.
                var batch = new ExportBatch();
                batch.Owner = this;
                // A null argument returns silently, before PrepareContext runs.
                if (e == null)
                {
                    return;
                }

                PrepareContext(true);
                if (documentSession.IsLocked())
                {
                    throw new InvalidOperationException(StringTable.LookupString156());
                }

                Range valueRange = GetCell(e.SourceSheet, e.SourceRange);
                Range targetRange = GetCell(e.TargetSheet, e.TargetRange);
                ValidateSelection(valueRange, StringTable.LookupString819());
                ValidateSelection(targetRange, StringTable.LookupString820());

                // Both ranges must match exactly in shape; a 4x2 value range needs a 4x2 target
                // range.
                int rowCount = GetRowCount(valueRange);
                int targetRowCount = GetRowCount(targetRange);
                int columnCount = GetColumnCount(valueRange);
                int targetColumnCount = GetColumnCount(targetRange);
                if (rowCount != targetRowCount)
                {
                    throw new InvalidOperationException(StringTable.LookupString821());
                }

                if (columnCount != targetColumnCount)
                {
                    throw new InvalidOperationException(StringTable.LookupString822());
                }

                // When IncludeHeaders is set, the first row is treated as a header and skipped. For
                // example, 5 selected rows with IncludeHeaders set give 4 record rows. With only 1
                // selected row, recordRows is 0 and the step is rejected.
                int headerRows = e.IncludeHeaders ? 1 : 0;
                int recordRows = rowCount - headerRows;
                if (recordRows <= 0)
                {
                    throw new InvalidOperationException(StringTable.LookupString823());
                }

                // Each column range covers only the record rows, so Cells[1, 1] of a column is its
                // first record, not the header.
                List<Range> valueColumns = SplitIntoColumns(valueRange, headerRows, recordRows);
                batch.TargetColumns = SplitIntoColumns(targetRange, headerRows, recordRows);
                // Every target column is checked for writability before any keys are read or
                // documents searched.
                foreach (Range targetColumn in batch.TargetColumns)
                {
                    SnipCellWriter.ValidateWritable(targetColumn);
                }

                // A selection is rejected if any value column overlaps the batch's ranges.
                if (valueColumns.Any(batch.OverlapsAnyRange))
                {
                    throw new InvalidOperationException(StringTable.LookupString824());
                }

                // rows[i] holds the keys of record row i + 1, one entry per value column, read on
                // the UI thread before any background work.
                var rows = new List<string[]>();
                for (int row = 1; row <= recordRows; row++)
                {
                    string[] searchKeys = new string[valueColumns.Count];
                    for (int column = 0; column < valueColumns.Count; column++)
                    {
                        searchKeys[column] = SnipCellWriter.GetDisplayText((Range)valueColumns[column].Cells[row, 1]);
                    }

                    rows.Add(searchKeys);
                }

                // From this point on, the finally block calls EndOperation, even when the method
                // returns early.
                StartOperation();
                operationStarted = true;
                // Sorting by added time, then by ordinal document id, gives a fixed document
                // order.
                batch.Documents = GetDocumentsForSelection()
                    .OrderBy(DelegateCache.DelegateSource.AddedAtOfRecord)
                    .ThenBy(DelegateCache.DelegateSource.DocumentIdOfRecord, StringComparer.Ordinal)
                    .ToList();
                batch.Ids = rows.Select(DelegateCache.DelegateSource.AsReadOnlyList).ToList();

                // The index lookup runs on a pool thread, and the method resumes through
                // AwaitOnForm.
                List<DocumentRecord> indexedDocuments = await ControlAwaitExtensions.AwaitOnForm(
                    Task.Run(() => batch.GetIndexedDocuments()),
                    this);
                SetStatus(StringTable.LookupString825() + indexedDocuments.Count + StringTable.LookupString826());
                batch.State = new ProjectState { Documents = indexedDocuments };
                // The candidates array is indexed by zero-based record row, in parallel with rows.
                IReadOnlyList<MatchCandidate>[] candidates = await ControlAwaitExtensions.AwaitOnForm(
                    Task.Run(() => batch.FindCandidates()),
                    this);
                cancellationSource.Token.ThrowIfCancellationRequested();

                // Documents in the selection that the index lookup did not return.
                List<DocumentRecord> extraDocuments = batch.Documents.Except(indexedDocuments).ToList();
                // Yes scans chosen documents and retries, No continues with the current
                // candidates, and Cancel aborts.
                if (extraDocuments.Count > 0)
                {
                    int matchedCount = candidates.Count(DelegateCache.DelegateSource.IsSingleMatch);
                    DialogResult answer = MessageBoxHelper.ShowMessage(
                        this,
                        matchedCount + StringTable.LookupString827() + indexedDocuments.Count + StringTable.LookupString828() +
                        extraDocuments.Count + StringTable.LookupString829(),
                        StringTable.LookupString830(),
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);
                    if (answer == DialogResult.Cancel)
                    {
                        throw new OperationCanceledException();
                    }

                    if (answer == DialogResult.Yes)
                    {
                        using (var dialog = new DocumentSelectionDialog(
                                   new ProjectState { Documents = extraDocuments },
                                   null,
                                   extraDocuments.Select(DelegateCache.DelegateSource.IdOfUnindexedDocument)))
                        {
                            // Closing the selection dialog without OK cancels the whole operation.
                            if (dialog.ShowDialog(this) != DialogResult.OK)
                            {
                                throw new OperationCanceledException();
                            }

                            // Documents that fail to scan are listed to the user but do not stop
                            // the export.
                            List<string> failures = await ControlAwaitExtensions.AwaitOnForm(
                                ScanDocumentsAsync(dialog.GetCheckedDocuments(), true, false, true),
                                this);
                            cancellationSource.Token.ThrowIfCancellationRequested();
                            if (failures.Count > 0)
                            {
                                MessageBoxHelper.ShowMessage(
                                    this,
                                    StringTable.LookupString831() + string.Join(StringTable.LookupString184(), failures),
                                    StringTable.LookupString832(),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.None);
                            }
                        }

                        // After the scan, the indexed documents, state and candidates are all
                        // rebuilt, so later counts use the new totals.
                        indexedDocuments = await ControlAwaitExtensions.AwaitOnForm(
                            Task.Run(() => batch.GetIndexedDocumentsAfterScan()),
                            this);
                        batch.State = new ProjectState { Documents = indexedDocuments };
                        SetStatus(StringTable.LookupString825() + indexedDocuments.Count + StringTable.LookupString792());
                        candidates = await ControlAwaitExtensions.AwaitOnForm(
                            Task.Run(() => batch.FindCandidatesAfterScan()),
                            this);
                    }
                }

                cancellationSource.Token.ThrowIfCancellationRequested();
                EnsureActiveWorkbook();

                var snips = new List<PendingSnip>();
                var unmatchedTargetCells = new List<Range>();
                int missingValueRows = 0;
                // Here row is zero-based, so the target cell is Cells[row + 1, 1].
                for (int row = 0; row < recordRows; row++)
                {
                    var filter = new CandidateDocFilter();
                    // A blank key in any column makes the row unmatched, but such a row is not
                    // counted as missing.
                    bool hasSearchKeys = rows[row].All(DelegateCache.DelegateSource.IsNotBlankKey);
                    // Only a single candidate is accepted; zero or several candidates leave the
                    // row unmatched.
                    filter.Candidate = candidates[row].Count == 1
                        ? candidates[row][0]
                        : null;
                    if (!hasSearchKeys || filter.Candidate is null || filter.Candidate.Fields == null ||
                        filter.Candidate.Fields.Count != valueColumns.Count ||
                        filter.Candidate.Fields.Any(DelegateCache.DelegateSource.IsNullMatch))
                    {
                        // For example, with 5 rows where one has a blank key and one has two
                        // candidates, missingValueRows ends at 1 and both rows are unmatched.
                        if (hasSearchKeys)
                        {
                            missingValueRows++;
                        }

                        // The target cells of unmatched rows are collected into unmatchedTargetCells and
                        // passed to WriteSnips together with the new snips.
                        foreach (Range targetColumn in batch.TargetColumns)
                        {
                            unmatchedTargetCells.Add((Range)targetColumn.Cells[row + 1, 1]);
                        }

                        continue;
                    }

                    // First throws if the session state holds no document that fits the filter,
                    // and the general catch then reports the error.
                    DocumentRecord document = documentSession.State().Documents.First(filter.MatchesDocument);
                    for (int index = 0; index < valueColumns.Count; index++)
                    {
                        MatchCandidate match = filter.Candidate.Fields[index];
                        Range targetCell = (Range)batch.TargetColumns[index].Cells[row + 1, 1];
                        // Width and height are raised to at least 0.0001, so a point match still
                        // yields a non-empty rectangle.
                        RectangleF rect = new RectangleF(
                            (float)match.X,
                            (float)match.Y,
                            (float)Math.Max(0.0001, match.Width),
                            (float)Math.Max(0.0001, match.Height));
                        SnipType snipType = ParseSnipType(match.Evidence);
                        PendingSnip snip = CreateSnip(
                            targetCell,
                            document,
                            match.PageNumber,
                            rect,
                            snipType,
                            match.Evidence);
                        // The comment records the column count and whether the match had a
                        // location.
                        snip.CellSnip.Comment = StringTable.LookupString833() + valueColumns.Count + StringTable.LookupString834() +
                                                  (match.HasLocation ? StringTable.LookupString74() : StringTable.LookupString835());
                        snips.Add(snip);
                    }
                }

                // Asks for confirmation only if a new snip or an unmatched target cell already has
                // content; declining returns before anything is written.
                if ((snips.Any(DelegateCache.DelegateSource.SnipCellHasContent) ||
                     unmatchedTargetCells.Any(SnipCellWriter.HasSnipContent)) &&
                    MessageBoxHelper.ShowMessage(
                        this,
                        StringTable.LookupString836(),
                        StringTable.LookupString203(),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                WriteSnips(snips, false, unmatchedTargetCells);
                // Each matched row adds exactly one snip per value column, so 6 snips over 2
                // columns gives 3 rows.
                int createdRows = snips.Count / valueColumns.Count;
                // Counts the selected documents that are still unindexed after any scan.
                int skippedDocuments = batch.Documents.Count - indexedDocuments.Count;
                SetStatus(
                    createdRows + StringTable.LookupString837() + missingValueRows + StringTable.LookupString838() +
                    (e.IncludeHeaders ? StringTable.LookupString839() : StringTable.LookupString74()) +
                    (skippedDocuments > 0
                        ? StringTable.LookupString840() + skippedDocuments + StringTable.LookupString841()
                        : StringTable.LookupString74()));
                // Warns only about rows that had every key but no usable single match.
                if (missingValueRows > 0)
                {
                    MessageBoxHelper.ShowMessage(
                        this,
                        missingValueRows + StringTable.LookupString842() + valueColumns.Count + StringTable.LookupString843(),
                        StringTable.LookupString844(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached from the dialogs' cancel paths and from the token checks.
                SetStatus(StringTable.LookupString845());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // Only pairs with a StartOperation that actually ran.
                if (operationStarted)
                {
                    EndOperation();
                }
            }
        }
    }
}
