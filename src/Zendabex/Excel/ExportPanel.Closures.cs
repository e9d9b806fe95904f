/*
 * Groups the small state holders behind the export panel's delegates and its two async flows. Each
 * holder keeps a few captured values in public fields, and its methods become the predicates,
 * selectors or work items passed to LINQ, Task.Run and the importer, so those fields must be set
 * before the delegate runs. Several holders reach back to the owning panel for its document
 * session, OCR client, Excel application and cancellation source. Two hand-written state machines
 * drive the project save dialog and the pending snip-type refresh, suspending at one awaited task
 * and resuming through MoveNext.
 */
namespace ZendaBex.Excel
{
    internal sealed partial class ExportPanel : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Loads stored page text for the page of the snip reached through Context.resolver.snip;
        /// both fields must be set before LoadPageText runs.
        /// </summary>
        private sealed class PageTextLookup
        {
            public string DocumentId;
            public ExportPanel.PageContext Context;

            public PageTextLookup()
            {
            }

            internal Zendabex.Core.Models.PageTextRecord LoadPageText()
            {
                // The page number is read when the method runs, not when the holder is filled, so
                // it follows any change to the resolver's snip.
                return App.Dialogs.PageIndexer.ExtractPageText(this.DocumentId, this.Context.resolver.snip.PageNumber);
            }
        }

        /// <summary>
        /// Runs OCR over one page region, taking the bounds from Context.resolver and the page from
        /// its own PageNumber field.
        /// </summary>
        private sealed class PageTextLoader
        {
            public string DocumentId;
            public int PageNumber;
            /// <summary>
            /// Passed straight to RunOcrOnRegion, so cancelling it is how this OCR call is stopped.
            /// </summary>
            public System.Threading.CancellationToken Token;
            public ExportPanel.PageContext Context;

            public PageTextLoader()
            {
            }

            internal Zendabex.Core.Models.PageTextRecord LoadPageTextBatch()
            {
                // Passes false as the fourth argument, where PageTextFetch passes true only for
                // table snips.
                return this.Context.resolver.panel.ocrClient.RunOcrOnRegion(this.DocumentId, this.PageNumber, this.Context.resolver.bounds, false, this.Token);
            }
        }

        /// <summary>
        /// Predicate that picks snips by id with ordinal, case-sensitive string equality; a null
        /// SnipId matches only snips whose Id is also null.
        /// </summary>
        private sealed class SnipIdPredicate
        {
            public string SnipId;

            public SnipIdPredicate()
            {
            }

            internal bool MatchesSnipId(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }
        }

        /// <summary>
        /// Same ordinal id comparison, kept in a holder of its own for a different delegate.
        /// </summary>
        private sealed class IdLookup
        {
            public string SnipId;

            public IdLookup()
            {
            }

            internal bool IsSnipWithId(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }
        }

        /// <summary>
        /// Same ordinal id comparison, kept in a holder of its own for a different delegate.
        /// </summary>
        private sealed class SnipIdTester
        {
            public string SnipId;

            public SnipIdTester()
            {
            }

            internal bool HasSnipId(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }
        }

        /// <summary>
        /// Same ordinal id comparison, kept in a holder of its own for a different delegate.
        /// </summary>
        private sealed class KeyCapture
        {
            public string SnipId;

            public KeyCapture()
            {
            }

            internal bool EqualsSnipId(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }
        }

        /// <summary>
        /// Predicate that keeps snips whose id appears in SnipIds.
        /// </summary>
        private sealed class SnipIdInListFilter
        {
            public System.Collections.Generic.IReadOnlyList<string> SnipIds;

            public SnipIdInListFilter()
            {
            }

            internal bool IsInSnipIds(Zendabex.Core.Models.SnipRecord snip)
            {
                // Enumerable.Contains throws ArgumentNullException when SnipIds is null, and for a
                // list it walks the entries one by one, so each call costs time linear in the list
                // length.
                return System.Linq.Enumerable.Contains<string>(this.SnipIds, snip.Id);
            }
        }

        /// <summary>
        /// Reports a captured failure through the owner's error display, wrapped so the original
        /// exception survives as the inner exception.
        /// </summary>
        private sealed class ErrorReporter
        {
            public System.Exception Error;
            public ExportPanel Owner;

            public ErrorReporter()
            {
            }

            internal void ReportError()
            {
                // Once the panel is disposed the error is dropped, because ShowError would touch
                // controls that no longer exist.
                if (!this.Owner.IsDisposed)
                {
                    this.Owner.ShowError(new System.InvalidOperationException(App.Strings.StringTable.djw(), this.Error));
                }
            }
        }

        /// <summary>
        /// Predicate that keeps snips whose DocumentId equals the captured document's Id; Document
        /// must be set first.
        /// </summary>
        private sealed class SnipOfDocumentFilter
        {
            public Zendabex.Core.Models.DocumentRecord Document;

            public SnipOfDocumentFilter()
            {
            }

            internal bool BelongsToDocument(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.DocumentId == this.Document.Id;
            }
        }

        /// <summary>
        /// Holds the state shared by the lambdas of one document import: the file paths to import,
        /// how each path maps to a category, and the ids to leave out.
        /// </summary>
        private sealed class DocumentExportState
        {
            /// <summary>
            /// Panel that receives progress text through PostStatus.
            /// </summary>
            public ExportPanel Owner;
            public System.Collections.Generic.IEnumerable<string> FilePaths;
            /// <summary>
            /// Optional per-path category function; when null, FallbackCategory is used for every
            /// file.
            /// </summary>
            public System.Func<string, string> CategorySelector;
            public string FallbackCategory;
            /// <summary>
            /// Must be assigned before IsSelectedDocument runs, since that method calls
            /// GetLastDocumentId on it.
            /// </summary>
            public Licensing.ImportResult ImportResult;
            public System.Collections.Generic.HashSet<string> ExcludedIds;
            /// <summary>
            /// Starts null and is filled with a delegate to LogProgress on the first
            /// ImportDocuments call.
            /// </summary>
            public System.Action<int, string> Progress;

            public DocumentExportState()
            {
            }

            /// <summary>
            /// Index is zero-based and shown one-based, so index 0 is posted as 1: string-table
            /// prefix, then the number, then a separator, then the text.
            /// </summary>
            internal void LogProgress(int index, string text)
            {
                this.Owner.PostStatus(string.Concat(App.Strings.StringTable.djx(), (index + 1).ToString(), App.Strings.StringTable.crx(), text));
            }

            internal bool IsSelectedDocument(Zendabex.Core.Models.DocumentRecord document)
            {
                // Asks the import result on every call, so the answer follows the last document id
                // at the moment the predicate runs.
                return document.Id == this.ImportResult.GetLastDocumentId();
            }

            internal bool IsNotExcluded(Zendabex.Core.Models.DocumentRecord document)
            {
                // ExcludedIds must be non-null; a document whose id is in the set is filtered out.
                return !this.ExcludedIds.Contains(document.Id);
            }
        }

        /// <summary>
        /// Runs one import on a worker, handing ImportFile to the importer as its per-file callback
        /// together with the owner session's archive and state.
        /// </summary>
        private sealed class DocumentLookup
        {
            public System.Threading.CancellationToken Token;
            public ExportPanel.DocumentExportState State;
            public System.Func<string, Zendabex.Core.Models.DocumentRecord> FileImporter;

            public DocumentLookup()
            {
            }

            /// <summary>
            /// Uses the shared DocumentExportState for paths, progress and owner, and passes its
            /// own Token to both the importer and each file submission.
            /// </summary>
            internal Licensing.ImportResult ImportDocuments()
            {
                // The file importer and progress delegates are created on first use and cached in their
                // fields, so later calls pass the same instances.
                return Licensing.DocumentImporter.ImportDocuments(this.State.Owner.documentSession.Archive(), this.State.Owner.documentSession.State(), this.State.FilePaths, this.FileImporter ?? (this.FileImporter = new System.Func<string, Zendabex.Core.Models.DocumentRecord>(this.ImportFile)), this.State.Progress ?? (this.State.Progress = new System.Action<int, string>(this.State.LogProgress)), this.Token);
            }

            /// <summary>
            /// Submits one file to the owner's document session with the chosen category, passes
            /// false for the fourth argument, and hands over the same cancellation token.
            /// </summary>
            internal Zendabex.Core.Models.DocumentRecord ImportFile(string filePath)
            {
                // Without a CategorySelector every document gets the same FallbackCategory; with one, the
                // category comes from the selector for that document.
                return App.Dialogs.DocumentRecordResolver.SubmitDocument(this.State.Owner.documentSession, filePath, this.State.CategorySelector == null ? this.State.FallbackCategory : this.State.CategorySelector.Invoke(filePath), false, this.Token);
            }
        }

        /// <summary>
        /// Looks up a snip in the owner session's current state by id; the search runs when
        /// FindSnipById is called, so it sees snips added since the holder was made.
        /// </summary>
        private sealed class SnipFinder
        {
            public ExportPanel Owner;
            public Zendabex.Core.Models.SnipType SnipType;

            public SnipFinder()
            {
            }

            internal Zendabex.Core.Models.SnipRecord FindSnipById(string snipId)
            {
                // A fresh SnipIdFinder is built per call so concurrent lookups never share the
                // captured id.
                ExportPanel.SnipIdFinder finder = new ExportPanel.SnipIdFinder();
                finder.SnipId = snipId;
                // FirstOrDefault returns null when no snip has that id, and the first match when
                // several do.
                return System.Linq.Enumerable.FirstOrDefault<Zendabex.Core.Models.SnipRecord>(this.Owner.documentSession.State().Snips, new System.Func<Zendabex.Core.Models.SnipRecord, bool>(finder.MatchesSnipIdValue));
            }
        }

        /// <summary>
        /// Shared region description read by RegionTextLookup and PageTextFetch: page, bounds and
        /// the finder that carries owner and snip type.
        /// </summary>
        private sealed class SnipContext
        {
            public int Page;
            public System.Drawing.RectangleF Bounds;
            public ExportPanel.SnipFinder Finder;

            public SnipContext()
            {
            }
        }

        private sealed class RegionTextLookup
        {
            public string DocumentId;
            public ExportPanel.SnipContext Region;

            public RegionTextLookup()
            {
            }

            /// <summary>
            /// Extracts the stored text for the whole page named by Region.Page; Region.Bounds is
            /// not used here.
            /// </summary>
            internal Zendabex.Core.Models.PageTextRecord LoadRegionText()
            {
                return App.Dialogs.PageIndexer.ExtractPageText(this.DocumentId, this.Region.Page);
            }
        }

        private sealed class PageTextFetch
        {
            public string DocumentId;
            public System.Threading.CancellationToken Token;
            public ExportPanel.SnipContext Region;

            public PageTextFetch()
            {
            }

            /// <summary>
            /// OCR of just the region; the table flag is true only when the finder's SnipType is
            /// Table.
            /// </summary>
            internal Zendabex.Core.Models.PageTextRecord FetchRegionText()
            {
                return this.Region.Finder.Owner.ocrClient.RunOcrOnRegion(this.DocumentId, this.Region.Page, this.Region.Bounds, this.Region.Finder.SnipType == Zendabex.Core.Models.SnipType.Table, this.Token);
            }
        }

        /// <summary>
        /// Predicate used by SnipFinder; matches snips by ordinal equality on Id.
        /// </summary>
        private sealed class SnipIdFinder
        {
            public string SnipId;

            public SnipIdFinder()
            {
            }

            internal bool MatchesSnipIdValue(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }
        }

        /// <summary>
        /// Re-indexes one document on a worker with the owner's archive and OCR client.
        /// </summary>
        private sealed class DocumentScanRunner
        {
            public Zendabex.Core.Models.DocumentRecord Document;
            public ExportPanel Owner;

            public DocumentScanRunner()
            {
            }

            internal void RunScan()
            {
                // A new PageIndexer is built for each scan, progress is reported through the
                // owner's SetProgress, and the owner's cancellation token is read at call time, so
                // a source replaced before the call is the one that counts.
                new App.Dialogs.PageIndexer(this.Owner.documentSession.Archive(), this.Owner.ocrClient).IndexDocument(this.Owner.documentSession.State(), this.Document, new System.Action<int, int>(this.Owner.SetProgress), this.Owner.cancellationSource.Token, true, true);
            }
        }

        /// <summary>
        /// Turns match candidates into rows that pair each candidate with its document; Mapper
        /// caches the delegate to MapCandidate after first use.
        /// </summary>
        private sealed class CandidateMapper
        {
            public string Key;
            public ExportPanel Owner;
            public System.Func<Zendabex.Core.Models.MatchCandidate, ExportPanel.CandidateRow> Mapper;

            public CandidateMapper()
            {
            }

            /// <summary>
            /// Builds one row per candidate, finding the document through a CandidateMatchFilter
            /// created for that candidate.
            /// </summary>
            internal ExportPanel.CandidateRow MapCandidate(Zendabex.Core.Models.MatchCandidate candidate)
            {
                ExportPanel.CandidateMatchFilter filter = new ExportPanel.CandidateMatchFilter();
                filter.Candidate = candidate;
                ExportPanel.CandidateRow row = new ExportPanel.CandidateRow();
                row.Match = filter.Candidate;
                // Enumerable.First throws InvalidOperationException when no document in the
                // session state has the candidate's DocumentId, which aborts the whole list built
                // by BuildCandidates.
                row.Document = System.Linq.Enumerable.First<Zendabex.Core.Models.DocumentRecord>(this.Owner.documentSession.State().Documents, new System.Func<Zendabex.Core.Models.DocumentRecord, bool>(filter.MatchesCandidate));
                return row;
            }
        }

        private sealed class CandidateListBuilder
        {
            public Zendabex.Core.Models.ProjectState State;
            public ExportPanel.CandidateMapper Mapping;

            public CandidateListBuilder()
            {
            }

            /// <summary>
            /// ToList forces the query at once, so CandidateFinder runs and every candidate is
            /// mapped before the method returns, under the owner's current cancellation token.
            /// </summary>
            internal System.Collections.Generic.List<ExportPanel.CandidateRow> BuildCandidates()
            {
                // Key and 201 are passed unchanged to FindCandidates; the mapping delegate is
                // created once and reused through Mapping.Mapper.
                return System.Linq.Enumerable.ToList<ExportPanel.CandidateRow>(System.Linq.Enumerable.Select<Zendabex.Core.Models.MatchCandidate, ExportPanel.CandidateRow>(Licensing.CandidateFinder.FindCandidates(this.State, this.Mapping.Key, 201, this.Mapping.Owner.cancellationSource.Token), this.Mapping.Mapper ?? (this.Mapping.Mapper = new System.Func<Zendabex.Core.Models.MatchCandidate, ExportPanel.CandidateRow>(this.Mapping.MapCandidate))));
            }
        }

        /// <summary>
        /// Predicate matching a document to the captured candidate by id.
        /// </summary>
        private sealed class CandidateMatchFilter
        {
            public Zendabex.Core.Models.MatchCandidate Candidate;

            public CandidateMatchFilter()
            {
            }

            internal bool MatchesCandidate(Zendabex.Core.Models.DocumentRecord document)
            {
                return document.Id == this.Candidate.DocumentId;
            }
        }

        /// <summary>
        /// Shared data for one export pass over worksheet columns: target columns, documents,
        /// project state, id lists per row and the owning panel.
        /// </summary>
        private sealed class ExportBatch
        {
            public System.Collections.Generic.List<Microsoft.Office.Interop.Excel.Range> TargetColumns;
            public System.Collections.Generic.List<Zendabex.Core.Models.DocumentRecord> Documents;
            public Zendabex.Core.Models.ProjectState State;
            public System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>> Ids;
            public ExportPanel Owner;

            public ExportBatch()
            {
            }

            /// <summary>
            /// Returns true as soon as one target column overlaps the range; with no target columns
            /// it returns false.
            /// </summary>
            internal bool OverlapsAnyRange(Microsoft.Office.Interop.Excel.Range range)
            {
                ExportPanel.RangeIntersectFilter filter = new ExportPanel.RangeIntersectFilter();
                filter.Batch = this;
                filter.Range = range;
                return System.Linq.Enumerable.Any<Microsoft.Office.Interop.Excel.Range>(this.TargetColumns, new System.Func<Microsoft.Office.Interop.Excel.Range, bool>(filter.IntersectsRange));
            }

            internal System.Collections.Generic.List<Zendabex.Core.Models.DocumentRecord> GetIndexedDocuments()
            {
                // Filters Documents with the cached IsIndexCompleteNoError predicate and copies
                // the result, so later changes to Documents do not affect the list.
                return System.Linq.Enumerable.ToList<Zendabex.Core.Models.DocumentRecord>(System.Linq.Enumerable.Where<Zendabex.Core.Models.DocumentRecord>(this.Documents, new System.Func<Zendabex.Core.Models.DocumentRecord, bool>(ExportPanel.DelegateCache.DelegateSource.IsIndexCompleteNoError)));
            }

            internal System.Collections.Generic.IReadOnlyList<Zendabex.Core.Models.MatchCandidate>[] FindCandidates()
            {
                // Uses the matcher's FindBestCombinations with all id lists at once and the
                // owner's cancellation token.
                return this.Owner.documentSession.Matcher().FindBestCombinations(this.State, this.Ids, this.Owner.cancellationSource.Token);
            }

            internal System.Collections.Generic.List<Zendabex.Core.Models.DocumentRecord> GetIndexedDocumentsAfterScan()
            {
                // Evaluated anew when called, so it reflects each document's index state at that
                // moment rather than at an earlier call.
                return System.Linq.Enumerable.ToList<Zendabex.Core.Models.DocumentRecord>(System.Linq.Enumerable.Where<Zendabex.Core.Models.DocumentRecord>(this.Documents, new System.Func<Zendabex.Core.Models.DocumentRecord, bool>(ExportPanel.DelegateCache.DelegateSource.IsIndexCompleteNoError)));
            }

            internal System.Collections.Generic.IReadOnlyList<Zendabex.Core.Models.MatchCandidate>[] FindCandidatesAfterScan()
            {
                // Same matcher call as FindCandidates, run again so it uses the state as it is at
                // this call.
                return this.Owner.documentSession.Matcher().FindBestCombinations(this.State, this.Ids, this.Owner.cancellationSource.Token);
            }
        }

        /// <summary>
        /// Tests whether a captured range and another range share cells.
        /// </summary>
        private sealed class RangeIntersectFilter
        {
            public Microsoft.Office.Interop.Excel.Range Range;
            public ExportPanel.ExportBatch Batch;

            public RangeIntersectFilter()
            {
            }

            internal bool IntersectsRange(Microsoft.Office.Interop.Excel.Range other)
            {
                // The sheet-name check short-circuits, so Intersect is called only for ranges on
                // sheets with the same name; Intersect returns null when they share no cells, and
                // the trailing Type.Missing values fill its remaining optional range arguments.
                return this.Range.Worksheet.Name == other.Worksheet.Name && this.Batch.Owner.excelApp.Intersect(this.Range, other,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing) != null;
            }
        }

        /// <summary>
        /// Predicate matching a document to the captured candidate by id.
        /// </summary>
        private sealed class CandidateDocFilter
        {
            public Zendabex.Core.Models.MatchCandidate Candidate;

            public CandidateDocFilter()
            {
            }

            internal bool MatchesDocument(Zendabex.Core.Models.DocumentRecord document)
            {
                return document.Id == this.Candidate.DocumentId;
            }
        }

        /// <summary>
        /// Shared data for one import pass: rows read from the sheet, id lists, candidates per row
        /// and the first range for row numbering; unlike ExportBatch it asks the matcher for the
        /// first match per list.
        /// </summary>
        private sealed class ImportPlan
        {
            public System.Collections.Generic.List<Zendabex.Core.Models.DocumentRecord> Documents;
            public Zendabex.Core.Models.ProjectState State;
            public System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>> Ids;
            public System.Collections.Generic.IReadOnlyList<Zendabex.Core.Models.MatchCandidate>[] Candidates;
            public System.Collections.Generic.List<string[]> Rows;
            public Microsoft.Office.Interop.Excel.Range FirstRange;
            public ExportPanel Owner;

            public ImportPlan()
            {
            }

            internal System.Collections.Generic.List<Zendabex.Core.Models.DocumentRecord> GetIndexedDocuments()
            {
                return System.Linq.Enumerable.ToList<Zendabex.Core.Models.DocumentRecord>(System.Linq.Enumerable.Where<Zendabex.Core.Models.DocumentRecord>(this.Documents, new System.Func<Zendabex.Core.Models.DocumentRecord, bool>(ExportPanel.DelegateCache.DelegateSource.IsIndexCompleteNoError)));
            }

            internal System.Collections.Generic.IReadOnlyList<Zendabex.Core.Models.MatchCandidate>[] FindCandidates()
            {
                // Uses FindFirstMatchPerList with all id lists and the owner's cancellation token.
                return this.Owner.documentSession.Matcher().FindFirstMatchPerList(this.State, this.Ids, this.Owner.cancellationSource.Token);
            }

            internal System.Collections.Generic.List<Zendabex.Core.Models.DocumentRecord> GetIndexedDocumentsAfterScan()
            {
                // Evaluated anew when called, so documents whose indexing finished since an
                // earlier call are included.
                return System.Linq.Enumerable.ToList<Zendabex.Core.Models.DocumentRecord>(System.Linq.Enumerable.Where<Zendabex.Core.Models.DocumentRecord>(this.Documents, new System.Func<Zendabex.Core.Models.DocumentRecord, bool>(ExportPanel.DelegateCache.DelegateSource.IsIndexCompleteNoError)));
            }

            internal System.Collections.Generic.IReadOnlyList<Zendabex.Core.Models.MatchCandidate>[] FindCandidatesAfterScan()
            {
                // Same matcher call as FindCandidates, run again against the state at this call.
                return this.Owner.documentSession.Matcher().FindFirstMatchPerList(this.State, this.Ids, this.Owner.cancellationSource.Token);
            }

            /// <summary>
            /// A row counts as unmatched, as the import counts it, when its first cell holds text
            /// other than white space and it has no candidates or its first candidate's first
            /// field is null; blank rows are not reported.
            /// </summary>
            internal bool IsUnmatchedRow(int index)
            {
                // Rows and Candidates are read at the same index, so both must hold an entry
                // there; for example a row with "A1" in its first cell and an empty candidate list
                // is unmatched, while a row whose first cell is spaces never is.
                return !string.IsNullOrWhiteSpace(this.Rows[index][0]) && (this.Candidates[index].Count == 0 || this.Candidates[index][0].Fields[0] == null);
            }

            internal int GetRowNumber(int index)
            {
                // Maps a zero-based list index to a worksheet row; with FirstRange.Row 5, index 3
                // gives row 8.
                return this.FirstRange.Row + index;
            }
        }

        /// <summary>
        /// Predicate matching a document to the captured candidate by id.
        /// </summary>
        private sealed class CandidateDocLookup
        {
            public Zendabex.Core.Models.MatchCandidate Candidate;

            public CandidateDocLookup()
            {
            }

            internal bool MatchesDocumentOf(Zendabex.Core.Models.DocumentRecord document)
            {
                return document.Id == this.Candidate.DocumentId;
            }
        }

        /// <summary>
        /// Shared state for writing snip links into one range; SnipId selects the snip, and Snip
        /// must be assigned before MatchesSnipDocument is used.
        /// </summary>
        private sealed class SnipWriteContext
        {
            public ExportPanel Owner;
            public string SnipId;
            public Zendabex.Core.Models.SnipRecord Snip;
            public Microsoft.Office.Interop.Excel.Range Range;

            public SnipWriteContext()
            {
            }

            internal bool MatchesSnipRecord(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }

            internal bool MatchesSnipDocument(Zendabex.Core.Models.DocumentRecord document)
            {
                // Throws NullReferenceException if Snip has not been set yet.
                return document.Id == this.Snip.DocumentId;
            }
        }

        /// <summary>
        /// Writes snips of one fixed Document into the range held by Context.
        /// </summary>
        private sealed class SnipRowWriter
        {
            public Zendabex.Core.Models.DocumentRecord Document;
            public ExportPanel.SnipWriteContext Context;

            public SnipRowWriter()
            {
            }

            internal void WriteSnip(Zendabex.Core.Models.SnipRecord snip)
            {
                // Writes the link for one snip into the shared target range, passing true for the
                // last argument of ApplySnipTag.
                this.Context.Owner.cellLinker.ApplySnipTag(this.Context.Range, snip, this.Document, true);
            }
        }

        /// <summary>
        /// Holds a lookup chain: find the snip by SnipId, then its document through Snip, then that
        /// document's snips through Document; each later predicate needs the field set from the
        /// step before.
        /// </summary>
        private sealed class SnipDocumentLookup
        {
            public string SnipId;
            public Zendabex.Core.Models.SnipRecord Snip;
            public Zendabex.Core.Models.DocumentRecord Document;

            public SnipDocumentLookup()
            {
            }

            internal bool MatchesSnipIdEntry(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.Id == this.SnipId;
            }

            internal bool MatchesSnipDocument(Zendabex.Core.Models.DocumentRecord document)
            {
                return document.Id == this.Snip.DocumentId;
            }

            internal bool BelongsToDocument(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.DocumentId == this.Document.Id;
            }
        }

        /// <summary>
        /// Predicate that keeps snips whose DocumentId equals the captured document's Id.
        /// </summary>
        private sealed class DocumentSnipFilter
        {
            public Zendabex.Core.Models.DocumentRecord Document;

            public DocumentSnipFilter()
            {
            }

            internal bool IsInDocument(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.DocumentId == this.Document.Id;
            }
        }

        /// <summary>
        /// Predicate that matches documents by id against the captured document.
        /// </summary>
        private sealed class DocumentIdFilter
        {
            public Zendabex.Core.Models.DocumentRecord Document;

            public DocumentIdFilter()
            {
            }

            internal bool IsSameDocument(Zendabex.Core.Models.DocumentRecord document)
            {
                return document.Id == this.Document.Id;
            }
        }

        /// <summary>
        /// Predicate that keeps snips belonging to the document of the captured candidate row.
        /// </summary>
        private sealed class CandidateSnipFilter
        {
            public ExportPanel.CandidateRow Candidate;

            public CandidateSnipFilter()
            {
            }

            internal bool IsInCandidate(Zendabex.Core.Models.SnipRecord snip)
            {
                return snip.DocumentId == this.Candidate.Document.Id;
            }
        }

        /// <summary>
        /// Drives the project save: checks the session lock, shows a save dialog, syncs cell links,
        /// runs the save on a worker and reports the outcome. State 0 means suspended at the save
        /// task; any other value starts from the top, and -2 marks completion.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ImportProjectState : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;
            public ExportPanel Owner;
            /// <summary>
            /// Holds the panel and dialog for the worker's Save call and must survive suspension,
            /// so it lives in the struct rather than in a local.
            /// </summary>
            private ExportPanel.ReportSaveRunner saveRunner;
            /// <summary>
            /// Holds the pending save awaiter between the suspending return and the resume.
            /// </summary>
            private App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                ExportPanel owner = this.Owner;
                try
                {
                    bool skip = false;
                    // First entry only; on resume the runner already exists and the lock check is
                    // not repeated.
                    if (state != 0)
                    {
                        this.saveRunner = new ExportPanel.ReportSaveRunner();
                        this.saveRunner.panel = this.Owner;
                        // When IsLocked() reports true the whole body is skipped, so no dialog is
                        // shown, no operation is started and EndOperation is never reached.
                        skip = owner.documentSession.IsLocked();
                    }

                    if (!skip)
                    {
                        try
                        {
                            try
                            {
                                // Dialog setup runs only on first entry; on resume the configured
                                // dialog is still held by saveRunner.
                                if (state != 0)
                                {
                                    owner.PrepareContext(true);
                                    this.saveRunner.saveDialog = new System.Windows.Forms.SaveFileDialog();
                                    this.saveRunner.saveDialog.Filter = App.Strings.StringTable.djy();
                                    this.saveRunner.saveDialog.DefaultExt = App.Strings.StringTable.djz();
                                    this.saveRunner.saveDialog.AddExtension = true;
                                    // The default name is assembled from string-table pieces
                                    // around today's date, formatted with another string-table
                                    // pattern.
                                    this.saveRunner.saveDialog.FileName = string.Concat(App.Strings.StringTable.dka(), System.DateTime.Today.ToString(App.Strings.StringTable.dcq()), App.Strings.StringTable.dkb());
                                }

                                try
                                {
                                    App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter taskAwaiter = default(App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter);
                                    bool proceed = true;
                                    if (state != 0)
                                    {
                                        // Cancelling the dialog sets proceed to false, so
                                        // GetResult and the success status are skipped, yet the
                                        // dialog is still disposed and EndOperation still runs.
                                        if (this.saveRunner.saveDialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                                        {
                                            proceed = false;
                                        }
                                        else
                                        {
                                            // Cell links are synced and the operation is started
                                            // before the save task is queued, so neither happens
                                            // when the dialog is cancelled.
                                            owner.documentSession.SyncCellLinks();
                                            owner.StartOperation();
                                            taskAwaiter = App.Dialogs.ControlAwaitExtensions.AwaitOnForm(System.Threading.Tasks.Task.Run(new System.Action(this.saveRunner.Save)), owner).GetAwaiter();
                                            // If the task is still running, state becomes 0 before
                                            // returning; the finally blocks test state < 0, so the
                                            // dialog is not disposed and EndOperation does not run
                                            // until the resumed pass.
                                            if (!taskAwaiter.IsCompleted)
                                            {
                                                state = 0;
                                                this.State = 0;
                                                this.awaiter = taskAwaiter;
                                                this.Builder.AwaitOnCompleted<App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter, ExportPanel.ImportProjectState>(ref taskAwaiter, ref this);
                                                return;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Resume path: the stored awaiter is taken back and
                                        // cleared, and state returns to -1 so the finally blocks
                                        // do their cleanup this time.
                                        taskAwaiter = this.awaiter;
                                        this.awaiter = default(App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter);
                                        state = -1;
                                        this.State = -1;
                                    }

                                    if (proceed)
                                    {
                                        // GetResult rethrows any failure from Save, and that
                                        // failure is sent to the cancelled or error catch below.
                                        taskAwaiter.GetResult();
                                        owner.SetStatus(App.Strings.StringTable.dkc());
                                    }
                                }
                                finally
                                {
                                    // State is 0 only on the suspending return, so disposal
                                    // happens exactly once, on the pass that finishes.
                                    if (state < 0 && this.saveRunner.saveDialog != null)
                                    {
                                        this.saveRunner.saveDialog.Dispose();
                                    }
                                }
                            }
                            catch (System.OperationCanceledException)
                            {
                                // A cancelled save only sets a status text, whereas any other
                                // failure goes to ShowError.
                                owner.SetStatus(App.Strings.StringTable.dkd());
                            }
                            catch (System.Exception error)
                            {
                                owner.ShowError(error);
                            }
                        }
                        finally
                        {
                            // Runs after both catches, so the operation is ended whether the save
                            // succeeded, was cancelled or failed, but not while suspended.
                            if (state < 0)
                            {
                                owner.EndOperation();
                            }
                        }
                    }
                }
                catch (System.Exception error)
                {
                    // Reached only when something outside the inner handlers throws, such as the
                    // lock check or ShowError itself; the failure is handed to the builder and the
                    // runner released.
                    this.State = -2;
                    this.saveRunner = null;
                    this.Builder.SetException(error);
                    return;
                }

                this.State = -2;
                // The save runner is dropped on both completion paths so the finished state machine
                // does not keep the dialog or the panel alive.
                this.saveRunner = null;
                this.Builder.SetResult();
            }

            /// <summary>
            /// Forwards to the builder, which uses it when the struct is boxed for the first
            /// suspension.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Re-applies the last chosen snip type after a pending refresh, or adds a comment when the
        /// viewer is in comment mode. State 0 means suspended at ApplySnipTypeAsync; any other
        /// value starts from the top.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct PendingRefreshStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;
            public ExportPanel Owner;
            /// <summary>
            /// Keeps the pending awaiter between the suspending return and the resume.
            /// </summary>
            private App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                ExportPanel owner = this.Owner;
                try
                {
                    try
                    {
                        App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter taskAwaiter = default(App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter);
                        bool proceed = true;
                        if (state != 0)
                        {
                            // No refresh happens while IsLocked() is true or once the panel is
                            // disposed, because the awaited work would touch controls that may
                            // already be gone.
                            if (owner.documentSession.IsLocked() || owner.IsDisposed)
                            {
                                proceed = false;
                            }
                            else if (owner.pageViewer.IsCommentMode())
                            {
                                owner.AddComment();
                                proceed = false;
                            }
                            else if (!owner.lastSnipType.HasValue)
                            {
                                proceed = false;
                            }
                            else
                            {
                                // Applies the stored snip type; when the returned task is already
                                // done, execution falls through to GetResult without suspending.
                                taskAwaiter = App.Dialogs.ControlAwaitExtensions.AwaitOnForm(owner.ApplySnipTypeAsync(owner.lastSnipType.Value), owner).GetAwaiter();
                                if (!taskAwaiter.IsCompleted)
                                {
                                    state = 0;
                                    this.State = 0;
                                    this.awaiter = taskAwaiter;
                                    this.Builder.AwaitOnCompleted<App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter, ExportPanel.PendingRefreshStateMachine>(ref taskAwaiter, ref this);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Resume path: the stored awaiter is taken back and cleared before
                            // GetResult is called on it.
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(App.Dialogs.ControlAwaitExtensions.ControlTaskAwaiter);
                            state = -1;
                            this.State = -1;
                        }

                        if (proceed)
                        {
                            // Rethrows any failure from ApplySnipTypeAsync so the handler below
                            // can show it.
                            taskAwaiter.GetResult();
                        }
                    }
                    catch (System.Exception error)
                    {
                        // Failures during the check or the snip-type work are shown to the user
                        // instead of ending the machine with an exception.
                        owner.ShowError(error);
                    }
                }
                catch (System.Exception error)
                {
                    // Reached only when ShowError or the builder path itself throws; the exception
                    // is handed to the builder.
                    this.State = -2;
                    this.Builder.SetException(error);
                    return;
                }

                this.State = -2;
                this.Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }
    }
}
