/*
 * Turns a project document into per-page text records and saves them to the project. For PDFs it
 * uses the embedded text layer where a page has one; pages without text are OCRed right away or,
 * when the engine is an OcrClient, queued and OCRed later in parallel batches. Each document
 * becomes an IndexJob that PrepareJob fills, RunPendingOcr completes and CommitJob writes back.
 * The order is fixed: prepare, then run pending OCR, then commit, so that only fully completed
 * jobs are saved. Cancellation and errors are tracked per job, so one failing document does not
 * stop the rest of its group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using App.Strings;
using ZendaBex.Excel;
using Zendabex.Core.Models;
using Licensing;
using PdfiumViewer;

namespace App.Dialogs
{
    /// <summary>
    /// Builds page text indexes for project documents: embedded PDF text where present,
    /// OCR for the remaining pages, run in parallel batches when the engine supports it.
    /// </summary>
    internal sealed class PageIndexer
    {
        private readonly ProjectFileStore projectStore;
        private readonly OcrEngineBase ocrEngine;
        /// <summary>
        /// Upper bound on parallel OCR work. Callers clamp it to 1..16 when they read it, so the
        /// setter accepts any value.
        /// </summary>
        private int maxDegree;

        public int GetMaxDegree()
        {
            return maxDegree;
        }

        public void SetMaxDegree(int value)
        {
            maxDegree = value;
        }

        public PageIndexer(ProjectFileStore projectStore, OcrEngineBase ocrEngine)
        {
            // The starting degree comes from AppLimits and can be changed later through
            // SetMaxDegree.
            maxDegree = AppLimits.DefaultOcrThreads();
            this.projectStore = projectStore;
            this.ocrEngine = ocrEngine;
        }

        /// <summary>
        /// Builds one document's job. Every page gets a slot in Pages, in page order, so a page's
        /// slot is its page number minus one. Pages that need deferred OCR get an empty
        /// placeholder, and their numbers go into PendingPageNumbers. The linked cancellation
        /// source lets a failing batch cancel the rest of this job without cancelling the caller's
        /// token.
        /// </summary>
        private IndexJob PrepareJob(DocumentRecord document, Action<int, int> progress, CancellationToken cancellationToken, bool forceOcr, bool allowOcr)
        {
            string path = projectStore.EnsureDocumentFile(document);
            List<PageTextRecord> previousPages;
            // Reading IndexedPages can fail on a damaged or unreadable stored index. In that case
            // the document is treated as having no earlier pages rather than failing the whole
            // job.
            try
            {
                previousPages = document.IndexedPages;
            }
            catch (Exception error) when (error is InvalidOperationException || error is XmlException || error is IOException || error is InvalidDataException)
            {
                previousPages = new List<PageTextRecord>();
            }

            // Earlier non-blank pages are reused only to resume an incomplete index. A complete
            // index, or forceOcr, rebuilds every page. If a page number appears more than once,
            // the first record wins.
            Dictionary<int, PageTextRecord> existing = !document.IndexComplete && !forceOcr
                ? previousPages
                    .Where(page => !string.IsNullOrWhiteSpace(page.Text))
                    .GroupBy(page => page.PageNumber)
                    .ToDictionary(group => group.Key, group => group.First())
                : new Dictionary<int, PageTextRecord>();
            bool partial = false;
            List<PageTextRecord> pages = new List<PageTextRecord>();
            List<int> pending = new List<int>();
            // A non-null client means OCR is deferred to RunPendingOcr. Any other engine OCRs each
            // page inline, one at a time.
            OcrClient client = ocrEngine as OcrClient;

            if (string.Equals(Path.GetExtension(path), StringTable.PdfExtension(), StringComparison.OrdinalIgnoreCase))
            {
                PdfRuntime.EnsureInitialized();
                using (PdfDocument pdf = PdfDocument.Load(path))
                {
                    for (int index = 0; index < pdf.PageCount; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PageTextRecord page;
                        if (existing.TryGetValue(index + 1, out page))
                        {
                            pages.Add(page);
                            // Progress counts only finished pages, leaving out those deferred. For
                            // example, at the fifth page with two pages pending it reports 3 of
                            // the total.
                            progress?.Invoke(index + 1 - pending.Count, pdf.PageCount);
                            continue;
                        }

                        // The embedded text layer is preferred, because it gives exact text and
                        // word positions without OCR. forceOcr skips it.
                        string text = pdf.GetPdfText(index);
                        if (!forceOcr && !string.IsNullOrWhiteSpace(text))
                        {
                            page = BuildTextPage(pdf, index, text);
                        }
                        else if (!allowOcr)
                        {
                            // OCR is not allowed here, so the page stays empty and the index is
                            // marked partial. CommitJob then records the document as not complete.
                            page = new PageTextRecord();
                            partial = true;
                        }
                        else if (client != null)
                        {
                            // The empty placeholder keeps the page's slot, so ProcessBatch can
                            // later overwrite it by page number.
                            page = new PageTextRecord();
                            pending.Add(index + 1);
                        }
                        else
                        {
                            progress?.Invoke(index, pdf.PageCount);
                            // The page is rendered to a bitmap sized by GetRenderSize and OCRed at
                            // once on this thread.
                            Size size = GetRenderSize(pdf.PageSizes[index]);
                            using (Image rendered = pdf.Render(index, size.Width, size.Height, 216f, 216f, PdfRenderFlags.Annotations))
                            using (Bitmap bitmap = new Bitmap(rendered))
                            {
                                page = ocrEngine.RunOcrOnBitmap(bitmap, false);
                            }
                        }

                        // The page number is set after the branch, so every path above, including
                        // OCR results, ends up with the right number.
                        page.PageNumber = index + 1;
                        pages.Add(page);
                        progress?.Invoke(index + 1 - pending.Count, pdf.PageCount);
                    }
                }
            }
            else
            {
                using (Image image = Image.FromFile(path))
                {
                    // Multi-frame images, such as multi-page TIFFs, are indexed as one page per
                    // frame.
                    int frameCount = GetFrameCount(image);
                    for (int index = 0; index < frameCount; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PageTextRecord page;
                        if (existing.TryGetValue(index + 1, out page))
                        {
                            pages.Add(page);
                        }
                        else if (!allowOcr)
                        {
                            pages.Add(new PageTextRecord { PageNumber = index + 1 });
                            partial = true;
                        }
                        else if (client != null)
                        {
                            pages.Add(new PageTextRecord { PageNumber = index + 1 });
                            pending.Add(index + 1);
                        }
                        else
                        {
                            progress?.Invoke(index, frameCount);
                            if (frameCount > 1)
                            {
                                // Only multi-frame images need their active frame switched before
                                // the frame is copied to a bitmap.
                                image.SelectActiveFrame(FrameDimension.Page, index);
                            }
                            using (Bitmap bitmap = new Bitmap(image))
                            {
                                PageTextRecord recognised = ocrEngine.RunOcrOnBitmap(bitmap, false);
                                recognised.PageNumber = index + 1;
                                pages.Add(recognised);
                            }
                            progress?.Invoke(index + 1, frameCount);
                        }
                    }
                }
            }

            // ReportedCount starts at the number of pages already done. OnPageCompleted then adds
            // one for each pending page, so the progress totals stay continuous.
            return new IndexJob
            {
                Document = document,
                FilePath = path,
                Pages = pages,
                OriginalPages = previousPages,
                PendingPageNumbers = pending,
                IsPartial = partial,
                ReportedCount = pages.Count - pending.Count,
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            };
        }

        /// <summary>
        /// Splits every job's pending pages into batches and OCRs them in parallel. Results are
        /// written into each job's Pages slots and counted in SavedCount, which CommitJob checks
        /// later.
        /// </summary>
        private void RunPendingOcr(IReadOnlyList<IndexJob> jobs, Action<string, int, int> progress, CancellationToken cancellationToken)
        {
            int configured = Math.Max(1, Math.Min(16, GetMaxDegree()));
            // One configured OCR language forces a single worker, whatever the configured degree.
            int degree = string.Equals(AppSettings.Load().OcrLanguage(), StringTable.SingleThreadOcrLanguage(), StringComparison.OrdinalIgnoreCase) ? 1 : configured;
            List<PageBatch> batches = new List<PageBatch>();
            foreach (IndexJob job in jobs)
            {
                // Batch size spreads a job's pending pages over the workers, capped at 8 pages.
                // For example, 20 pending pages with a degree of 4 give ceil(20/4)=5, so four
                // batches of 5. 100 pages give min(8, 25)=8, so thirteen batches (twelve of 8 and
                // one of 4).
                int batchSize = Math.Min(8, Math.Max(1, (int)Math.Ceiling((double)job.PendingPageNumbers.Count / degree)));
                for (int offset = 0; offset < job.PendingPageNumbers.Count; offset += batchSize)
                {
                    batches.Add(new PageBatch { Job = job, PageNumbers = job.PendingPageNumbers.Skip(offset).Take(batchSize).ToList() });
                }
            }
            if (batches.Count == 0)
            {
                return;
            }

            // The number of active workers logged is the smaller of the degree and the batch
            // count, since a worker without a batch does nothing.
            ErrorLogger.Log(StringTable.OcrParallelStartPrefix() + Math.Min(degree, batches.Count).ToString() + StringTable.OcrParallelBatchSeparator() + batches.Count.ToString(), null);
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Parallel.ForEach throws OperationCanceledException when the caller's token is
                // cancelled. The finally block still logs the elapsed time.
                Parallel.ForEach(batches, new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = cancellationToken }, batch => ProcessBatch(batch, progress));
            }
            finally
            {
                ErrorLogger.Log(StringTable.OcrParallelElapsedPrefix() + stopwatch.ElapsedMilliseconds.ToString(), null);
            }
            // This catches a cancellation that arrived after the last batch had started, so
            // callers never go on to commit a cancelled run.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Runs one batch on a fresh client. Errors are not thrown. They are stored in the job, and
        /// the job's token is cancelled so its other batches stop early. Other jobs are not
        /// affected.
        /// </summary>
        private void ProcessBatch(PageBatch batch, Action<string, int, int> progress)
        {
            IndexJob job = batch.Job;
            // Once a sibling batch has failed or been cancelled, this batch is skipped. SavedCount
            // then stays short, and CommitJob treats the job as incomplete.
            if (job.Cancellation.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // The cast holds because batches exist only when PrepareJob saw an OcrClient and
                // deferred pages.
                using (OcrClient client = ((OcrClient)ocrEngine).WithEnvOverride())
                {
                    List<PageTextRecord> results = client.RunOcrOnPages(job.FilePath, batch.PageNumbers, pageNumber => OnPageCompleted(job, progress), job.Cancellation.Token);
                    // Several batches of the same job can finish at the same time, so slot writes
                    // and the SavedCount update share the job's lock.
                    lock (job.SyncRoot)
                    {
                        foreach (PageTextRecord page in results)
                        {
                            job.Pages[page.PageNumber - 1] = page;
                        }
                        job.SavedCount += results.Count;
                    }
                }
            }
            catch (OperationCanceledException) when (job.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                lock (job.SyncRoot)
                {
                    // Only the first error is kept, because later batch failures are usually
                    // caused by the cancellation it triggered.
                    if (job.Error == null)
                    {
                        job.Error = error;
                    }
                }
                job.Cancellation.Cancel();
            }
        }

        /// <summary>
        /// Runs on OCR worker threads after each page. Holding the lock keeps ReportedCount and the
        /// progress calls in order.
        /// </summary>
        private static void OnPageCompleted(IndexJob job, Action<string, int, int> progress)
        {
            lock (job.SyncRoot)
            {
                // Without a progress callback the counter is left unchanged, since nothing reads
                // it.
                if (progress == null)
                {
                    return;
                }
                job.ReportedCount++;
                progress(job.Document.OriginalName, job.ReportedCount, job.Pages.Count);
            }
        }

        /// <summary>
        /// Writes a finished job into its document and saves the project. It throws if any batch
        /// failed, or if fewer pages were saved than were pending.
        /// </summary>
        private void CommitJob(ProjectState state, IndexJob job)
        {
            if (job.Error != null)
            {
                throw new InvalidOperationException(StringTable.PageOcrFailedMessage(), job.Error);
            }
            // A shortfall with no error means batches were skipped after cancellation, so the
            // result is reported as a cancellation.
            if (job.SavedCount != job.PendingPageNumbers.Count)
            {
                throw new OperationCanceledException();
            }

            DocumentRecord document = job.Document;
            // The old values are captured so the document and audit trail can be restored if
            // saving fails.
            int previousPageCount = document.PageCount;
            bool previousComplete = document.IndexComplete;
            string previousError = document.IndexError;
            document.IndexedPages = job.Pages;
            document.PageCount = job.Pages.Count;
            document.IndexComplete = !job.IsPartial;
            document.IndexError = StringTable.NoIndexError();
            AuditEventRecord audit = new AuditEventRecord
            {
                Actor = Environment.UserName,
                Action = job.IsPartial ? StringTable.AuditActionIndexedPartial() : StringTable.AuditActionIndexed(),
                EntityType = StringTable.DocumentEntityType(),
                EntityId = document.Id,
                Details = string.Concat(job.Pages.Count.ToString(), StringTable.PagesIndexedSuffix())
            };
            state.AuditTrail.Add(audit);
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // The index is released only after a successful save, so a failed save leaves the
                // earlier state in memory.
                projectStore.SaveProject(state, false);
                document.ReleaseIndex();
            }
            catch
            {
                // Restores the document and removes the audit entry, so the in-memory project
                // matches what was last saved, then rethrows.
                document.IndexedPages = job.OriginalPages;
                document.PageCount = previousPageCount;
                document.IndexComplete = previousComplete;
                document.IndexError = previousError;
                state.AuditTrail.Remove(audit);
                throw;
            }
            finally
            {
                ErrorLogger.Log(string.Concat(StringTable.IndexSaveElapsedPrefix(), stopwatch.ElapsedMilliseconds.ToString()), null);
            }
        }

        /// <summary>
        /// Indexes one document through the same prepare, OCR and commit pipeline. Errors and
        /// cancellation are thrown to the caller and not collected.
        /// </summary>
        public void IndexDocument(ProjectState state, DocumentRecord document, Action<int, int> progress, CancellationToken cancellationToken, bool forceOcr = false, bool allowOcr = true)
        {
            using (IndexJob job = PrepareJob(document, progress, cancellationToken, forceOcr, allowOcr))
            {
                // The per-document progress callback is adapted to the batch signature by dropping
                // the document name.
                RunPendingOcr(new[] { job }, (name, done, total) => progress?.Invoke(done, total), cancellationToken);
                // Checking again here stops a commit after a cancellation that RunPendingOcr did
                // not observe.
                cancellationToken.ThrowIfCancellationRequested();
                CommitJob(state, job);
            }
        }

        /// <summary>
        /// Indexes many documents in groups and returns "name, separator, error" lines for those
        /// that failed. Failures are stored on each document and saved once at the end.
        /// Cancellation still throws, after the finally block has saved any recorded failures.
        /// </summary>
        public List<string> IndexProjectDocuments(ProjectState state, Action<string, int, int> progress, CancellationToken cancellationToken, IEnumerable<DocumentRecord> documents = null, bool retryFailed = true, bool reindexAll = false, bool allowOcr = true)
        {
            List<string> failures = new List<string>();
            bool needsSave = false;
            List<DocumentRecord> queue = (documents ?? state.Documents).ToList();
            // Same single-thread rule and 1..16 clamp as RunPendingOcr.
            int degree = string.Equals(AppSettings.Load().OcrLanguage(), StringTable.SingleThreadOcrLanguage(), StringComparison.OrdinalIgnoreCase) ? 1 : Math.Max(1, Math.Min(16, GetMaxDegree()));
            // With deferred OCR, as many documents are prepared per group as there are workers, so
            // their batches can run together. Otherwise each document is handled alone.
            int groupSize = allowOcr && ocrEngine is OcrClient ? degree : 1;
            try
            {
                for (int offset = 0; offset < queue.Count; offset += groupSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    List<IndexJob> jobs = new List<IndexJob>();
                    try
                    {
                        foreach (DocumentRecord document in queue.Skip(offset).Take(groupSize))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // With retryFailed off, a document with a stored error is reported
                            // again without another attempt.
                            if (!retryFailed && !string.IsNullOrEmpty(document.IndexError))
                            {
                                failures.Add(string.Concat(document.OriginalName, StringTable.FailureSeparator(), document.IndexError));
                            }
                            else if (reindexAll || !projectStore.IsIndexValid(document))
                            {
                                try
                                {
                                    Stopwatch stopwatch = Stopwatch.StartNew();
                                    // Each document's progress is tagged with its own name through
                                    // the captured loop variable.
                                    jobs.Add(PrepareJob(document, (done, total) => progress?.Invoke(document.OriginalName, done, total), cancellationToken, false, allowOcr));
                                    ErrorLogger.Log(string.Concat(StringTable.DocumentPreparedElapsedPrefix(), stopwatch.ElapsedMilliseconds.ToString()), null);
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception error)
                                {
                                    // A failure while preparing marks only this document.
                                    // Cancellation is rethrown above instead.
                                    document.IndexError = error.Message;
                                    needsSave = true;
                                    failures.Add(string.Concat(document.OriginalName, StringTable.FailureSeparator(), error.Message));
                                }
                            }
                        }

                        try
                        {
                            // A cancellation of the caller's token is swallowed here, so jobs that
                            // failed with an error or finished all their pages can still be
                            // committed before the cancellation is rethrown below.
                            RunPendingOcr(jobs, progress, cancellationToken);
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                        }

                        foreach (IndexJob job in jobs)
                        {
                            // Jobs with an error are committed on purpose: CommitJob throws for
                            // them, and the message is recorded as a failure. Jobs cut short by
                            // cancellation are left uncommitted.
                            if (job.Error != null || job.SavedCount == job.PendingPageNumbers.Count)
                            {
                                try
                                {
                                    CommitJob(state, job);
                                }
                                catch (Exception error)
                                {
                                    job.Document.IndexError = error.Message;
                                    needsSave = true;
                                    failures.Add(string.Concat(job.Document.OriginalName, StringTable.FailureSeparator(), error.Message));
                                }
                            }
                        }
                        // Completed work in this group has been committed by now. Stopping here
                        // prevents the next group from starting.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    finally
                    {
                        // Every job owns a linked token source, which is released whether the
                        // group finished, failed or was cancelled.
                        foreach (IndexJob job in jobs)
                        {
                            job.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // Recorded failures are saved even when an exception is leaving this method.
                if (needsSave)
                {
                    projectStore.SaveProject(state, false);
                }
            }
            return failures;
        }

        /// <summary>
        /// Returns the embedded text of one PDF page, with word boxes. It returns null for non-PDF
        /// files, page numbers outside 1..PageCount, and pages without text, so callers can fall
        /// back to OCR.
        /// </summary>
        internal static PageTextRecord ExtractPageText(string path, int pageNumber)
        {
            if (!string.Equals(Path.GetExtension(path), StringTable.PdfExtension(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            PdfRuntime.EnsureInitialized();
            using (PdfDocument pdf = PdfDocument.Load(path))
            {
                if (pageNumber < 1 || pageNumber > pdf.PageCount)
                {
                    return null;
                }
                string text = pdf.GetPdfText(pageNumber - 1);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                PageTextRecord page = BuildTextPage(pdf, pageNumber - 1, text);
                page.PageNumber = pageNumber;
                return page;
            }
        }

        /// <summary>
        /// Turns the embedded text into word records with coordinates normalised to 0..1 of the
        /// page size and a line number for each word. Words come from regex matches, and their
        /// boxes come from pdfium text bounds, which use a bottom-up y axis.
        /// </summary>
        private static PageTextRecord BuildTextPage(PdfDocument pdf, int pageIndex, string text)
        {
            PageTextRecord page = new PageTextRecord { Text = text };
            SizeF size = pdf.PageSizes[pageIndex];
            int line = 0;
            double lastTop = -1d;
            foreach (Match match in Regex.Matches(text, StringTable.WordPattern()))
            {
                // A match can span several rectangles. The union of all of them becomes the word's
                // box, and a match with no rectangles is dropped.
                IList<PdfRectangle> bounds = pdf.GetTextBounds(new PdfTextSpan(pageIndex, match.Index, match.Length));
                if (bounds.Count == 0)
                {
                    continue;
                }

                float left = Math.Max(0f, bounds.Min(rectangle => rectangle.Bounds.Left)) / size.Width;
                // The y values are flipped to a top-down origin. For example, on a 612x792 page a
                // word with PDF top 720 and bottom 708 gets top (792-720)/792≈0.091 and bottom
                // (792-708)/792≈0.106.
                float top = Math.Max(0f, size.Height - bounds.Max(rectangle => rectangle.Bounds.Top)) / size.Height;
                float right = Math.Min(size.Width, bounds.Max(rectangle => rectangle.Bounds.Right)) / size.Width;
                float bottom = Math.Min(size.Height, size.Height - bounds.Min(rectangle => rectangle.Bounds.Bottom)) / size.Height;
                // Boxes that collapse to zero size or invert after clamping to the page are
                // skipped.
                if (right <= left || bottom <= top)
                {
                    continue;
                }

                if (lastTop < 0d || Math.Abs(top - lastTop) > (bottom - top) * 0.6)
                {
                    line++;
                }
                lastTop = top;
                page.Words.Add(new WordRecord
                {
                    Text = match.Value,
                    Line = line,
                    X = left,
                    Y = top,
                    Width = right - left,
                    Height = bottom - top
                });
            }
            return page;
        }

        /// <summary>
        /// The scale is capped at 2.5 and the longest side at about 3000 pixels. For example,
        /// 612x792 points give min(2.5, 3.79)=2.5, so 1530x1980 pixels.
        /// </summary>
        internal static Size GetPreviewSize(SizeF pageSize)
        {
            double scale = Math.Min(2.5, 3000d / Math.Max(pageSize.Width, pageSize.Height));
            return new Size(Math.Max(1, (int)Math.Ceiling(pageSize.Width * scale)), Math.Max(1, (int)Math.Ceiling(pageSize.Height * scale)));
        }

        /// <summary>
        /// OCR render size: the scale is capped at 3 and the longest side at 3400 pixels. For
        /// example, 612x792 gives 1836x2376, while a 2384x3370 page gives a scale of about 1.009,
        /// so 2406x3400. Each side is at least 1 pixel.
        /// </summary>
        internal static Size GetRenderSize(SizeF pageSize)
        {
            double scale = Math.Min(3d, 3400d / Math.Max(pageSize.Width, pageSize.Height));
            return new Size(Math.Max(1, (int)Math.Ceiling(pageSize.Width * scale)), Math.Max(1, (int)Math.Ceiling(pageSize.Height * scale)));
        }

        internal static int GetFrameCount(Image image)
        {
            // Images without a page dimension count as one frame.
            if (!image.FrameDimensionsList.Contains(FrameDimension.Page.Guid))
            {
                return 1;
            }
            return image.GetFrameCount(FrameDimension.Page);
        }

        /// <summary>
        /// Shared state for one document across preparation, parallel batches and commit. Fields
        /// changed by batches are guarded by SyncRoot.
        /// </summary>
        private sealed class IndexJob : IDisposable
        {
            public DocumentRecord Document;
            public string FilePath;
            /// <summary>
            /// Slots are in page order, so ProcessBatch can write to the page number minus one.
            /// </summary>
            public List<PageTextRecord> Pages;
            public List<PageTextRecord> OriginalPages;
            public List<int> PendingPageNumbers;
            public bool IsPartial;
            public int ReportedCount;
            /// <summary>
            /// Compared with PendingPageNumbers.Count to decide whether every deferred page came
            /// back.
            /// </summary>
            public int SavedCount;
            public Exception Error;
            /// <summary>
            /// Linked to the caller's token, so either a caller cancellation or a failed batch
            /// stops this job's remaining batches.
            /// </summary>
            public CancellationTokenSource Cancellation;
            public readonly object SyncRoot = new object();

            public void Dispose()
            {
                Cancellation.Dispose();
            }
        }

        private sealed class PageBatch
        {
            public IndexJob Job;
            public List<int> PageNumbers;
        }
    }
}
