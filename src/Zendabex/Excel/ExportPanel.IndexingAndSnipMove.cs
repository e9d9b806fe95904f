/*
 * Runs the panel's indexing and snip-move actions, each as an async void UI handler that returns
 * at once when documentSession.IsLocked() is true. Each handler brackets its work with
 * StartOperation and EndOperation, reports progress through SetStatus, and sends cancellation to a
 * status message and other exceptions to ShowError. Scans and page-text loads run through Task.Run
 * and are awaited through ControlAwaitExtensions.AwaitOnForm. Moving a snip snapshots every tagged
 * Excel range before rewriting it, restores those snapshots if the write fails, and restores
 * excelApp.EnableEvents when it finishes.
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
    /// A null documentIds opens the selection dialog; otherwise the documents with those ids are
    /// indexed. Nothing happens while the session is busy or when the selection is empty.
    /// </summary>
    private async void IndexDocumentsAsync(string[] documentIds)
    {
      if (documentSession.IsLocked())
        return;
      try
      {
        PrepareContext(true);
        // A null list opens the selection dialog, whether it comes from a null documentIds or from
        // FilterDocuments itself.
        List<DocumentRecord> selectedDocuments = documentIds == null ? null : Licensing.DocumentFilter.FilterDocuments(documentSession.State(), null, documentIds);
        if (selectedDocuments == null)
        {
          // The dialog gets the key of the selected source only when sourceCombo holds a
          // VaultItem, and null otherwise. The using block disposes the dialog once the checked
          // documents have been read.
          using (DocumentSelectionDialog documentSelectionDialog = new DocumentSelectionDialog(documentSession.State(), (editorPanel.sourceCombo.SelectedItem as VaultItem)?.GetKey(), null))
          {
            if (documentSelectionDialog.ShowDialog(this) != DialogResult.OK)
              return;
            selectedDocuments = documentSelectionDialog.GetCheckedDocuments();
          }
        }
        if (selectedDocuments.Count == 0)
          return;
        StartOperation();
        // A missing engine setting falls back to StringTable.DefaultIndexFolder(). Trimming the
        // value lets the case-insensitive comparison below ignore surrounding whitespace.
        string ocrEngine = (AppSettings.Load().GetOcrEngine() ?? StringTable.DefaultIndexFolder()).Trim();
        // An OCR engine other than the default, without the OCR runtime, is reported in the
        // status bar, and the runtime is installed before scanning goes ahead.
        if (!ocrEngine.Equals(StringTable.DefaultIndexFolder(), StringComparison.OrdinalIgnoreCase) && !OcrRuntime.IsInstalled())
        {
          SetStatus(StringTable.LookupString793() + ocrEngine + StringTable.LookupString794());
          // The runtime installation runs through Task.Run, and scanning starts only after this
          // await completes.
          await ControlAwaitExtensions.AwaitOnForm(Task.Run(new Action(EnsureOcrRuntimeInstalled)), this);
        }
        SetStatus(StringTable.LookupString795() + ocrEngine + StringTable.LookupString796());
        // ScanDocumentsAsync returns one message per failure, and an empty list means no failures.
        List<string> scanErrors = await ControlAwaitExtensions.AwaitOnForm<List<string>>(ScanDocumentsAsync(selectedDocuments, true, false, true), this);
        // The document list is refreshed before the count below is built, so it shows the new
        // index state.
        RefreshDocuments(null);
        // The status shows how many selected documents pass IsIndexedWithoutError, followed by the
        // total. For example, with 5 selected and 3 passing, it reads "…3", the separator, "5…".
        SetStatus(StringTable.LookupString797() + selectedDocuments.Count(DelegateCache.DelegateSource.IsIndexedWithoutError).ToString() + StringTable.CountSeparator() + selectedDocuments.Count.ToString() + StringTable.LookupString798());
        if (scanErrors.Count > 0)
          MessageBoxHelper.ShowMessage(this, string.Join(StringTable.LineBreak(), scanErrors), StringTable.LookupString799(), MessageBoxButtons.OK, MessageBoxIcon.None);
      }
      catch (OperationCanceledException)
      {
        SetStatus(StringTable.LookupString800());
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
    /// Indexes every document from GetDocumentsForSelection without a dialog and reports the number
    /// of errors instead of an indexed count.
    /// </summary>
    private async void IndexSelectedCategoryAsync()
    {
      if (documentSession.IsLocked())
        return;
      try
      {
        PrepareContext(true);
        StartOperation();
        List<string> scanErrors = await ControlAwaitExtensions.AwaitOnForm<List<string>>(ScanDocumentsAsync(GetDocumentsForSelection().ToList<DocumentRecord>(), true, false, true), this);
        RefreshDocuments(null);
        // Zero errors gives a fixed message. Otherwise the error count is followed by
        // LookupString801, for example "2" and then that string.
        SetStatus(scanErrors.Count == 0 ? StringTable.LookupString802() : scanErrors.Count.ToString() + StringTable.LookupString801());
        if (scanErrors.Count > 0)
          MessageBoxHelper.ShowMessage(this, string.Join(StringTable.LineBreak(), scanErrors), StringTable.LookupString803(), MessageBoxButtons.OK, MessageBoxIcon.None);
      }
      catch (OperationCanceledException)
      {
        SetStatus(StringTable.LookupString804());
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

    private async void ReindexSelectedDocumentAsync()
    {
      // This flag makes sure EndOperation runs only after StartOperation, because the early
      // returns for "no document" and "already indexed" never start an operation.
      bool indexStarted = false;
      try
      {
        DocumentScanRunner scanRunner = new DocumentScanRunner();
        scanRunner.Owner = this;
        PrepareContext(true);
        scanRunner.Document = SelectedDocument;
        if (scanRunner.Document == null)
          return;
        string indexMode = AppSettings.Load().GetIndexMode() ?? StringTable.DefaultIndexMode();
        bool isIndexed = documentSession.Archive().IsIndexValid(scanRunner.Document);
        // In SkipIndexedMode, any document with a valid index is left alone.
        if (indexMode == StringTable.SkipIndexedMode() && isIndexed)
        {
          SetStatus(StringTable.LookupString805());
          return;
        }
        // In the default mode, a valid index is rescanned only when none of its pages has text.
        // Any other mode, or a document without a valid index, always goes on to a scan.
        if (indexMode == StringTable.DefaultIndexMode() && isIndexed)
        {
          bool hasText = false;
          try
          {
            hasText = scanRunner.Document.IndexedPages.Any<PageTextRecord>(DelegateCache.DelegateSource.HasText);
          }
          finally
          {
            // ReleaseIndex runs even if enumerating IndexedPages throws.
            scanRunner.Document.ReleaseIndex();
          }
          if (hasText)
          {
            SetStatus(StringTable.LookupString806());
            return;
          }
        }
        StartOperation();
        indexStarted = true;
        string ocrEngine = (AppSettings.Load().GetOcrEngine() ?? StringTable.DefaultIndexFolder()).Trim();
        if (!ocrEngine.Equals(StringTable.DefaultIndexFolder(), StringComparison.OrdinalIgnoreCase) && !OcrRuntime.IsInstalled())
        {
          SetStatus(StringTable.LookupString793() + ocrEngine + StringTable.LookupString794());
          await ControlAwaitExtensions.AwaitOnForm(Task.Run(new Action(EnsureOcrRuntimeInstalled)), this);
        }
        SetStatus(StringTable.LookupString795() + ocrEngine + StringTable.LookupString807());
        await ControlAwaitExtensions.AwaitOnForm(Task.Run(new Action(scanRunner.RunScan)), this);
        RefreshDocuments(null);
        // After the scan, the project is saved so the new index is written to the archive.
        documentSession.Archive().SaveProject(documentSession.State(), true);
        SetStatus(StringTable.LookupString808());
      }
      catch (OperationCanceledException)
      {
        SetStatus(StringTable.LookupString809());
      }
      catch (Exception ex)
      {
        ShowError(ex);
      }
      finally
      {
        if (indexStarted)
          EndOperation();
      }
    }

    private async void MoveSnipAsync(string snipId, RectangleF bounds)
    {
      // The resolver carries the snip id, the panel and the new bounds. The predicates used below
      // (MatchesSnipId, RangeHasSnipId, RangeDiffersFromSnip) read their values from it.
      SnipRangeResolver resolver = new SnipRangeResolver();
      resolver.snipId = snipId;
      resolver.panel = this;
      resolver.bounds = bounds;
      if (documentSession.IsLocked())
        return;
      List<SnipCellWriter.RangeSnapshot> snapshots = new List<SnipCellWriter.RangeSnapshot>();
      bool priorEventsEnabled = true;
      resolver.snip = null;
      resolver.document = null;
      try
      {
        PageContext context = new PageContext();
        context.resolver = resolver;
        ErrorLogger.Log(StringTable.LookupString810(), null);
        priorEventsEnabled = excelApp.EnableEvents;
        PrepareContext(true);
        context.resolver.snip = documentSession.State().Snips.FirstOrDefault<SnipRecord>(context.resolver.MatchesSnipId);
        context.resolver.document = context.resolver.snip == null ? null : documentSession.State().Documents.FirstOrDefault<DocumentRecord>(context.resolver.MatchesSnipDocument);
        // Both an unknown snip id and a snip whose document is missing end the method here, before
        // anything is changed.
        if (context.resolver.document == null)
          return;
        // Every tagged range is checked for writability before any write, so a failure throws
        // while the snapshot list is still empty and nothing needs restoring.
        context.ranges = cellLinker.GetTaggedRanges(workbook).Where<Range>(context.resolver.RangeHasSnipId).ToList<Range>();
        foreach (Range range in context.ranges)
          SnipCellWriter.ValidateWritable(range);
        // When a tagged range no longer shows this snip's value, nothing is overwritten unless the
        // user answers Yes.
        if (context.ranges.Any<Range>(context.resolver.RangeDiffersFromSnip) && MessageBoxHelper.ShowMessage(this, StringTable.LookupString811(), StringTable.LookupString812(), MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes)
          return;
        StartOperation();
        SetStatus(StringTable.LookupString813());
        // The text is first looked up in existing page text. If that fails, the page text is
        // loaded off the UI thread and cropped to the bounds, and as a last resort
        // LoadPageTextBatch reads the page with the cancellation token.
        PageTextRecord pageText = FindPageText(context.resolver.document, context.resolver.snip.PageNumber, context.resolver.bounds);
        if (pageText == null)
        {
          PageTextLookup pageTextLookup = new PageTextLookup();
          pageTextLookup.Context = context;
          pageTextLookup.DocumentId = pageViewer.CurrentDocumentId();
          PageTextRecord loadedText = await ControlAwaitExtensions.AwaitOnForm<PageTextRecord>(Task.Run<PageTextRecord>(new Func<PageTextRecord>(pageTextLookup.LoadPageText)), this);
          cancellationSource.Token.ThrowIfCancellationRequested();
          pageText = CropPageText(loadedText, pageTextLookup.Context.resolver.bounds);
        }
        if (pageText == null)
        {
          PageTextLoader pageTextLoader = new PageTextLoader() { Context = context };
          SetStatus(StringTable.LookupString814());
          pageTextLoader.DocumentId = pageViewer.CurrentDocumentId();
          pageTextLoader.Token = cancellationSource.Token;
          pageTextLoader.PageNumber = pageTextLoader.Context.resolver.snip.PageNumber;
          pageText = await ControlAwaitExtensions.AwaitOnForm<PageTextRecord>(Task.Run<PageTextRecord>(new Func<PageTextRecord>(pageTextLoader.LoadPageTextBatch)), this);
        }
        // Table snips take their text from GetPageText, and all other snip types use the raw Text.
        string snipText = context.resolver.snip.Type == SnipType.Table ? GetPageText(pageText) : pageText.Text;
        // This is the last cancellation check before the workbook is touched. A cancel after this
        // point still lets the write go ahead.
        cancellationSource.Token.ThrowIfCancellationRequested();
        EnsureActiveWorkbook();
        // Snapshots are taken just before the write so that the catch block can put back the
        // original cell contents.
        foreach (Range range in context.ranges)
          snapshots.Add(cellLinker.CaptureSnapshot(range));
        // Excel events stay off while UpdateSnip calls WriteSnipToCells, so the cell writes raise
        // no workbook event handlers.
        excelApp.EnableEvents = false;
        documentSession.Writer().UpdateSnip(documentSession.State(), context.resolver.snipId, new Licensing.NormalizedRect((double) context.resolver.bounds.X, (double) context.resolver.bounds.Y, (double) context.resolver.bounds.Width, (double) context.resolver.bounds.Height), snipText, Environment.UserName, new Action<SnipRecord>(context.WriteSnipToCells));
        ErrorLogger.Log(StringTable.LookupString815(), null);
        // The list is cleared once the write succeeds, so an exception later in this block does
        // not roll back cells that were written correctly.
        snapshots.Clear();
        SetStatus(StringTable.LookupString816() + context.ranges.Count.ToString() + StringTable.LookupString817());
      }
      catch (OperationCanceledException)
      {
        SetStatus(StringTable.LookupString818());
      }
      catch (Exception ex)
      {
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
        // If every restore succeeds, the original exception is shown. Otherwise each restore
        // failure message is appended to it in a new InvalidOperationException.
        ShowError(restoreErrors.Count == 0 ? ex : new InvalidOperationException(ex.Message + StringTable.ErrorDetailSeparator() + string.Join(StringTable.ErrorListSeparator(), restoreErrors)));
      }
      finally
      {
        try
        {
          // EnableEvents goes back to the value captured before the move, not simply to true.
          excelApp.EnableEvents = priorEventsEnabled;
          // The panel may have been disposed during the awaits, and in that case redrawing and
          // selecting are skipped.
          if (!IsDisposed)
          {
            RedrawPage();
            if (resolver.snip != null && resolver.document != null && pageViewer.CurrentDocumentId() != null)
              pageViewer.SelectSnip(pageViewer.CurrentDocumentId(), resolver.snip);
          }
        }
        catch (Exception ex)
        {
          ShowError(ex);
        }
        finally
        {
          // EndOperation runs even when the cleanup above throws.
          EndOperation();
        }
      }
    }
  }
}
