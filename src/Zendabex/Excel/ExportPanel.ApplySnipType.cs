/*
 * Takes text from a selected region of a document page and writes it into the selected Excel cell,
 * either as one snip or, for tables, as a grid of snips laid out through a dialog.
 * ApplySnipTypeAsync records the cell's formula and the Excel window handle, turns off that
 * window's topmost state, then gets the region's text from stored page text, a background region
 * load, or a cancellable background fetch. After each await it checks for cancellation, and before
 * writing it checks that Excel is ready and that the cell's formula is unchanged. A number snip
 * can be merged with the number snips already on the cell into one sum formula. The finally block
 * ends the operation and sets the topmost state again only when the same workbook and window are
 * still active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using Zendabex.Core.Models;
using Licensing;
using Microsoft.Office.Interop.Excel;

namespace ZendaBex.Excel
{
        internal sealed partial class ExportPanel : UserControl
        {
                /// <summary>
                /// Runs on the UI thread and returns without throwing for
                /// OperationCanceledException and other non-COM exceptions inside the try:
                /// cancellation sets a status message and other failures go to ShowError.
                /// </summary>
                private async Task ApplySnipTypeAsync(SnipType snipKind)
                {
                        // The finder is set up before the lock check because it is used later to
                        // resolve the snip ids tagged on the cell back into records.
                        SnipFinder finder = new SnipFinder();
                        finder.Owner = this;
                        finder.SnipType = snipKind;
                        // This return comes before the try, so StartOperation and EndOperation
                        // never run for a locked session.
                        if (documentSession.IsLocked())
                                return;

                        // Declared outside the try so the finally block can read them; a handle
                        // left at IntPtr.Zero means nothing was changed and nothing is restored.
                        IntPtr windowHandle = IntPtr.Zero;
                        bool initialTopMost = false;
                        try
                        {
                                SnipContext context = new SnipContext();
                                context.Finder = finder;
                                PrepareContext(true);
                                DocumentRecord document = SelectedDocument;
                                // The exception goes to the catch below and is shown to the user
                                // through ShowError.
                                if (document == null || !pageViewer.HasSelection())
                                        throw new InvalidOperationException(StringTable.LookupString739());
                                Range cell = cellLinker.GetSelectedRange();
                                // The formula is compared again after the awaits so that a cell
                                // the user edited in the meantime is not overwritten.
                                object originalFormula = cell.Formula;
                                windowHandle = new IntPtr(excelApp.ActiveWindow.Hwnd);
                                context.Page = pageViewer.CurrentPage();
                                context.Bounds = pageViewer.GetSelection();
                                ErrorLogger.Log(
                                        StringTable.LookupString740() + snipKind + StringTable.LookupString741() + context.Page,
                                        null);

                                // Either the add-in or its controller may be null, in which case
                                // nothing is cancelled.
                                ApplicationHost.GetAddIn()?.Controller?.CancelSelectionUpdate();
                                // The value returned here is kept and passed back in the finally
                                // block.
                                initialTopMost = WindowFocusHelper.SetTopMost(this, windowHandle, false);
                                ErrorLogger.Log(
                                        StringTable.LookupString742() + initialTopMost,
                                        null);

                                // Paired with EndOperation in the finally block, which also runs
                                // on each early return below.
                                StartOperation();
                                SetStatus(StringTable.LookupString743());
                                // Text already stored for this page and selection is tried first.
                                PageTextRecord documentText = FindPageText(document, context.Page, context.Bounds);
                                // A background region load is tried only when no stored text was
                                // found and the document index is not complete; its result is
                                // cropped to the selection bounds.
                                if (documentText == null && !document.IndexComplete)
                                {
                                        RegionTextLookup loader = new RegionTextLookup();
                                        loader.Region = context;
                                        loader.DocumentId = pageViewer.CurrentDocumentId();
                                        ErrorLogger.Log(StringTable.LookupString744(), null);
                                        PageTextRecord loadedText = await ControlAwaitExtensions.AwaitOnForm(
                                                Task.Run(new Func<PageTextRecord>(loader.LoadRegionText)), this);
                                        // Checked straight after the await, so a cancelled run
                                        // stops before any further work.
                                        cancellationSource.Token.ThrowIfCancellationRequested();
                                        documentText = CropPageText(loadedText, loader.Region.Bounds);
                                }

                                // Also reached when the region load ran but cropping left no text.
                                if (documentText == null)
                                {
                                        PageTextFetch fetch = new PageTextFetch();
                                        fetch.Region = context;
                                        SetStatus(StringTable.LookupString745());
                                        ErrorLogger.Log(StringTable.LookupString746(), null);
                                        fetch.DocumentId = pageViewer.CurrentDocumentId();
                                        fetch.Token = cancellationSource.Token;
                                        documentText = await ControlAwaitExtensions.AwaitOnForm(
                                                Task.Run(new Func<PageTextRecord>(fetch.FetchRegionText)), this);
                                }
                                // Throws OperationCanceledException, which the catch turns into a
                                // status message.
                                cancellationSource.Token.ThrowIfCancellationRequested();

                                // Excel can stop being ready during the awaits; the method then
                                // returns without writing, and the finally block still runs.
                                if (!excelApp.Ready)
                                {
                                        SetStatus(StringTable.LookupString747());
                                        return;
                                }
                                EnsureActiveWorkbook();

                                // object.Equals compares the two formula values, so a cell edited
                                // during the wait stops the write.
                                if (!object.Equals(originalFormula, cell.Formula))
                                {
                                        SetStatus(StringTable.LookupString748());
                                        return;
                                }

                                List<PendingSnip> snips = new List<PendingSnip>();
                                // Target cells whose table text is blank; they get no snip and are
                                // passed to ConfirmOverwrite and WriteSnips.
                                var blankCells = new List<Range>();
                                if (snipKind == SnipType.Table)
                                {
                                        // The table dialog needs word positions to build its grid.
                                        if (documentText.Words == null || documentText.Words.Count == 0)
                                                throw new InvalidOperationException(StringTable.LookupString749());

                                        using (TableViewerForm dialog = new TableViewerForm(pageViewer.CurrentDocumentId(), context.Page, context.Bounds, documentText.Words))
                                        {
                                                // A cancel caused by a load error becomes an
                                                // exception that wraps that error; a plain cancel
                                                // returns quietly.
                                                if (dialog.ShowDialog(this) != DialogResult.OK)
                                                {
                                                        if (dialog.GetLoadError() != null)
                                                                throw new InvalidOperationException(StringTable.LookupString750(), dialog.GetLoadError());
                                                        return;
                                                }

                                                int rowCount = dialog.RowCount;
                                                int columnCount = dialog.ColumnCount;
                                                IReadOnlyList<CellInfo> tableCells = dialog.GetCells();
                                                // The table must fit on the sheet from the selected
                                                // cell; for example, on a sheet with 1,048,576 rows,
                                                // a cell in row 1,048,570 with 10 table rows would
                                                // need row 1,048,579.
                                                if ((cell.Row + rowCount - 1) > cell.Worksheet.Rows.Count
                                                        || (cell.Column + columnCount - 1) > cell.Worksheet.Columns.Count)
                                                {
                                                        throw new InvalidOperationException(StringTable.LookupString751());
                                                }

                                                // Walks the grid in row-major order, matching the
                                                // flat cell list; with 3 columns, row 2 column 1 is
                                                // index 7.
                                                for (int row = 0; row < rowCount; row++)
                                                {
                                                        for (int column = 0; column < columnCount; column++)
                                                        {
                                                                string text = dialog.GetCellText(row, column);
                                                                // Blank text is handled before the cell list is
                                                                // read, so blank cells never use its entries.
                                                                if (string.IsNullOrWhiteSpace(text))
                                                                {
                                                                        blankCells.Add(cell.Offset[row, column]);
                                                                        continue;
                                                                }

                                                                CellInfo tableCell = tableCells[row * columnCount + column];
                                                                // Cell boxes are fractions of the selection, so they
                                                                // are scaled into page coordinates. For example,
                                                                // with bounds X=100 and Width=200, Left 0.25 maps
                                                                // to X=150. A null entry falls back to the whole
                                                                // selection.
                                                                RectangleF region = tableCell == null
                                                                        ? context.Bounds
                                                                        : new RectangleF(
                                                                                context.Bounds.X + (float)tableCell.Left * context.Bounds.Width,
                                                                                context.Bounds.Y + (float)tableCell.Top * context.Bounds.Height,
                                                                                (float)(tableCell.Right - tableCell.Left) * context.Bounds.Width,
                                                                                (float)(tableCell.Bottom - tableCell.Top) * context.Bounds.Height);

                                                                // Offset is counted from the selected cell, which
                                                                // becomes the table's top-left corner.
                                                                Range targetCell = cell.Offset[row, column];
                                                                // Each cell's snip type comes from its own text,
                                                                // while its SourceType records that it came from a
                                                                // table.
                                                                SnipType cellType = ParseSnipType(text);
                                                                PendingSnip snip = CreateSnip(targetCell, document, context.Page, region, cellType, text);
                                                                snip.CellSnip.SourceType = SnipType.Table;
                                                                // When the dialog text differs from the cell's
                                                                // detected text, the detected text is kept in the
                                                                // snip comment.
                                                                if (tableCell != null && tableCell.Text != text)
                                                                        snip.CellSnip.Comment = StringTable.LookupString752() + tableCell.Text;
                                                                snips.Add(snip);
                                                        }
                                                }
                                        }
                                }
                                else
                                {
                                        // Outside table mode there is exactly one snip, for the
                                        // selected cell; number snips take their text from
                                        // GetPageText and not from the Text property.
                                        snips.Add(CreateSnip(
                                                cell,
                                                document,
                                                context.Page,
                                                context.Bounds,
                                                snipKind,
                                                snipKind == SnipType.Number
                                                        ? GetPageText(documentText)
                                                        : documentText.Text));
                                }

                                // In table mode this happens when every cell is blank.
                                if (snips.Count == 0)
                                        throw new InvalidOperationException(StringTable.LookupString753());

                                var mergeIntoSum = false;
                                if (snipKind == SnipType.Number)
                                {
                                        // Ids that the finder cannot resolve become null entries,
                                        // which fail the check below, so no merge happens.
                                        List<SnipRecord> oldNumberSnips = cellLinker.GetTags(cell).Select(finder.FindSnipById).ToList();
                                        if (oldNumberSnips.Count > 0)
                                        {
                                                // A merge happens only when every existing snip is a
                                                // number snip; otherwise the new snip is written
                                                // without merging.
                                                if (oldNumberSnips.All(x => x != null && x.SourceType == SnipType.Number))
                                                {
                                                        // decimal.Parse throws on a value it cannot read,
                                                        // which ends in ShowError. For example, old values
                                                        // 12.5 and 7.5 sum to 20.
                                                        decimal oldValueSum = oldNumberSnips.Sum(x => decimal.Parse(x.ExtractedValue, NumberStyles.Any, CultureInfo.InvariantCulture));
                                                        decimal cellValue;

                                                        // The cell must still hold that sum; a missing,
                                                        // non-numeric or different value means the cell was
                                                        // changed, and the merge is refused.
                                                        if (!decimal.TryParse(Convert.ToString(cell.Value2, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out cellValue)
                                                                || cellValue != oldValueSum)
                                                        {
                                                                throw new InvalidOperationException(StringTable.LookupString754());
                                                        }

                                                        // Equals with true counts any HasFormula value other
                                                        // than true as no formula; an existing formula must
                                                        // match the one built from the old snips.
                                                        if (Equals(cell.HasFormula, true)
                                                                && Convert.ToString(cell.Formula) != Licensing.DateParser.BuildFormula(oldNumberSnips))
                                                        {
                                                                throw new InvalidOperationException(StringTable.LookupString755());
                                                        }

                                                        // snips[0] is the single number snip, and its text
                                                        // becomes a formula over the old snips plus the new
                                                        // one.
                                                        snips[0].CellText = Licensing.DateParser.BuildFormula(oldNumberSnips.Concat(new SnipRecord[] { snips[0].CellSnip }));
                                                        mergeIntoSum = true;
                                                }
                                        }
                                }

                                // Returns without writing when ConfirmOverwrite returns false.
                                if (!ConfirmOverwrite(snips, mergeIntoSum, blankCells))
                                        return;

                                ErrorLogger.Log(StringTable.LookupString756() + snips.Count, null);
                                WriteSnips(snips, mergeIntoSum, blankCells);

                                ErrorLogger.Log(StringTable.LookupString757(), null);
                                // The selection is cleared only after the write, so a failed write
                                // leaves it in place.
                                pageViewer.ClearSelection();

                                RedrawPage();
                                SetStatus(snips.Count + StringTable.LookupString758());

                                // The cursor moves down only for non-number snips, only when a row
                                // exists below the lowest written cell, and only when the same
                                // single cell is still selected.
                                if (snips.Count > 0 &&
                                        snipKind != SnipType.Number &&
                                        snips.Max(x => x.CellRange.Row) < cell.Worksheet.Rows.Count &&
                                        (excelApp.Selection as Range)?.Cells.CountLarge == 1 &&
                                        cellLinker.GetSelectedRange().Address[true, true, XlReferenceStyle.xlA1, true] == cell.Address[true, true, XlReferenceStyle.xlA1, true])
                                {
                                        // A table moves the cursor below its last row; for
                                        // example, a selected cell in row 5 with the lowest snip
                                        // in row 7 moves it 3 rows down, to row 8.
                                        cell.Offset[(snipKind == SnipType.Table
                                                                ? (snips.Max(x => x.CellRange.Row) - cell.Row + 1) : 1), 0].Select();
                                }

                                ReadActiveSelection();
                        }
                        catch (OperationCanceledException)
                        {
                                // Reached from any of the cancellation checks after the awaits.
                                SetStatus(StringTable.LookupString759());
                        }
                        catch (Exception ex)
                        {
                                // Covers the explicit checks above as well as errors from Excel
                                // and parsing.
                                ShowError(ex);
                        }
                        finally
                        {
                                // Runs on every path inside the try, including the early returns.
                                EndOperation();
                                try
                                {
                                        // The topmost state is set back only when a handle was
                                        // captured, the control is not disposed, Excel is ready,
                                        // and both the workbook and window are still the active
                                        // ones.
                                        if (windowHandle != IntPtr.Zero && !IsDisposed && excelApp.Ready &&
                                                object.Equals(excelApp.ActiveWorkbook, workbook) &&
                                                (new IntPtr(excelApp.ActiveWindow.Hwnd) == windowHandle))
                                        {
                                                // Passes back the value returned by the first
                                                // SetTopMost call.
                                                var restoredTopMost = WindowFocusHelper.SetTopMost(this, windowHandle, initialTopMost);
                                                ErrorLogger.Log(
                                                        StringTable.LookupString760() + restoredTopMost,
                                                        null);
                                        }
                                }
                                catch (COMException) { }
                        }
                }
        }
}
