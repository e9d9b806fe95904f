/*
 * Runs PDF indexing and OCR end to end on a two-page PDF written into a temporary folder of its
 * own: page 1 has a text layer, and page 2 has none, so "4711" on it can only come from OCR. Each
 * test builds only what it needs, such as a project store and state, an OcrClient or an in-process
 * engine. It then checks words, page-relative boxes, confidences, audit entries and error
 * messages. The constructor must run before any settings or runtime path is read, because it
 * points XDG_DATA_HOME at that folder. Tests that change PATH or the add-in's OCR folder put them
 * back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using App.Dialogs;
using Licensing;
using Xunit;
using Zendabex.AddIn.Infrastructure;
using Zendabex.Core.Models;

namespace Zendabex.Tests
{
    /// <summary>
    /// PDF text and OCR through the add-in's classes: PDFium for the text layer, the OCR worker
    /// process with tesseract, and the PaddleOCR engine setting through its replacement worker.
    /// </summary>
    public sealed class OcrTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the GUID (32 hex digits in format "N")
        /// gives every test its own folder, settings and work files.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-ocr-" + Guid.NewGuid().ToString("N"));
        private readonly string pdf;

        public OcrTests()
        {
            Directory.CreateDirectory(temp);
            // Settings, work folders and the OCR runtime live under the local application data,
            // which Mono takes from XDG_DATA_HOME; the worker processes inherit it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
            pdf = Path.Combine(temp, "scan.pdf");
            // The same bytes serve every test here: page 1 reads "Hello Zendabex Total 42" from
            // its text layer, and page 2 must be recognized.
            File.WriteAllBytes(pdf, TestPdf.TwoPages());
        }

        public void Dispose()
        {
            // Only IO and access errors are swallowed, so a leftover file does not turn a passing
            // test into a failure; any other exception still escapes.
            try { Directory.Delete(temp, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private (ProjectFileStore Store, ProjectState State, DocumentRecord Document) Project()
        {
            // Each call makes a separate store under temp/project and an empty state, and imports
            // the PDF without saving. The returned record is the one the indexer later fills in
            // place, which is why tests assert on it after indexing the whole state.
            var store = new ProjectFileStore(Path.Combine(temp, "project"));
            var state = new ProjectState();
            var document = new DocumentFileImporter(store).ImportDocument(state, pdf, "alice", save: false);
            return (store, state, document);
        }

        /// <summary>
        /// Joins the words in list order with single spaces, so a page's expected words can be
        /// compared as one string independently of how Text is spaced.
        /// </summary>
        private static string Words(PageTextRecord page) => string.Join(" ", page.Words.Select(word => word.Text));

        /// <summary>
        /// Boxes are fractions of the page: each must start at 0 or more, have a positive size and
        /// end at 1 or less, with 0.0001 of slack for rounding. The word's text is the failure
        /// message.
        /// </summary>
        private static void AssertBoxesInPage(PageTextRecord page)
            => Assert.All(page.Words, word => Assert.True(word.X >= 0 && word.Y >= 0 && word.Width > 0 && word.Height > 0
                && word.X + word.Width <= 1.0001 && word.Y + word.Height <= 1.0001, word.Text));

        [Fact]
        public void IndexProjectDocuments_ReadsTextLayer_AndOcrsImagePageInWorkerBatch()
        {
            var (store, state, document) = Project();
            var progress = new List<int>();

            // The callback gets the document name, the pages done and the total; the lock keeps
            // the list consistent if it is called from more than one thread.
            var failures = new PageIndexer(store, new OcrClient()).IndexProjectDocuments(state, (name, done, total) => { lock (progress) progress.Add(done); }, CancellationToken.None);

            Assert.Empty(failures);
            Assert.True(document.IndexComplete);
            Assert.Null(document.IndexError);
            Assert.Equal(2, document.PageCount);
            // Both pages must be indexed, numbered from 1 and in page order.
            Assert.Equal(new[] { 1, 2 }, document.IndexedPages.Select(page => page.PageNumber));
            PageTextRecord text = document.IndexedPages[0], scan = document.IndexedPages[1];
            Assert.Equal("Hello Zendabex Total 42", Words(text));
            // "Hello" starts 30 pt from the left of the 300 pt page, and its line 60 pt above "Total".
            WordRecord hello = text.Words[0], total = text.Words[2];
            // 30 / 300 = 0.1, so X is accepted within 0.01 either side of that.
            Assert.InRange(hello.X, 0.09, 0.11);
            Assert.Equal((1, 2), (hello.Line, total.Line));
            // Y grows downward, so the lower line has the larger Y; the gap is checked as a
            // fraction of the page height, 0.3 ± 0.05.
            Assert.InRange(total.Y - hello.Y, 0.25, 0.35);
            AssertBoxesInPage(text);
            // The recognized number must appear both in the page text and as a word of its own.
            Assert.Contains("4711", scan.Text);
            Assert.Contains(scan.Words, word => word.Text == "4711");
            AssertBoxesInPage(scan);
            // The worker's page-done marker moved the progress to the second page.
            Assert.Equal(2, progress.Max());
            // A finished index leaves an IndexDocument audit entry for this document, and the
            // store then counts the index as valid.
            Assert.Contains(state.AuditTrail, entry => entry.Action == "IndexDocument" && entry.EntityId == document.Id);
            Assert.True(store.IsIndexValid(document));
        }

        [Fact]
        public void IndexDocument_WithForcedOcr_RecognizesTheTextLayerPageToo()
        {
            var (store, state, document) = Project();

            // forceOcr sends page 1 through OCR too, even though its text layer already has words.
            new PageIndexer(store, new OcrClient()).IndexDocument(state, document, null, CancellationToken.None, forceOcr: true);

            PageTextRecord text = document.IndexedPages[0];
            Assert.Contains("Zendabex", text.Text);
            Assert.True(text.Confidence > 0.5f, "OCR sets a confidence; the text layer leaves 0");
            Assert.Contains("4711", document.IndexedPages[1].Text);
            Assert.True(document.IndexComplete);
        }

        [Fact]
        public void IndexWithoutOcr_LeavesScanEmptyAndIndexPartial_NextRunOcrsOnlyThatPage()
        {
            var (store, state, document) = Project();
            var indexer = new PageIndexer(store, new OcrClient());

            // With allowOcr false, no failure is reported. Still, the scan page stays empty, the
            // document is left incomplete and the audit ends with a partial index, which the store
            // does not accept as valid.
            Assert.Empty(indexer.IndexProjectDocuments(state, null, CancellationToken.None, allowOcr: false));
            Assert.False(document.IndexComplete);
            Assert.True(string.IsNullOrEmpty(document.IndexedPages[1].Text));
            Assert.Equal("IndexDocumentPartial", state.AuditTrail.Last().Action);
            Assert.False(store.IsIndexValid(document));

            // This run allows OCR by default. Page 1's confidence staying 0 shows its text-layer
            // result was kept and not recognized again, while page 2 is now read.
            Assert.Empty(indexer.IndexProjectDocuments(state, null, CancellationToken.None));
            Assert.True(document.IndexComplete);
            Assert.Equal(0f, document.IndexedPages[0].Confidence);
            Assert.Contains("4711", document.IndexedPages[1].Text);
        }

        [Fact]
        public void OcrRequestsOutsideTheRules_AreRefused()
        {
            using (var client = new OcrClient())
            {
                // An empty page list gives an empty result and does not throw.
                Assert.Empty(client.RunOcrOnPages(pdf, new int[0], null, CancellationToken.None));
                // Seventeen pages, the same page twice and page number 0 each throw
                // ArgumentException.
                foreach (var pages in new[] { Enumerable.Range(1, 17).ToArray(), new[] { 1, 1 }, new[] { 0 } })
                    Assert.Throws<ArgumentException>(() => client.RunOcrOnPages(pdf, pages, null, CancellationToken.None));
                // A region reaching past the page's right edge fails in the worker.
                var error = Assert.Throws<InvalidOperationException>(() =>
                    client.RunOcrOnRegion(pdf, 2, new RectangleF(0.5f, 0, 0.6f, 1), false, CancellationToken.None));
                // The region spans 0.5 + 0.6 = 1.1 of the page width. The worker's failure reaches
                // the caller as InvalidOperationException carrying the default
                // InvalidDataException message unchanged.
                Assert.Equal(new InvalidDataException().Message, error.Message);
            }
            // A blank page skips the engine: full confidence, no words.
            using (var engine = ZendaBex.Excel.OcrEngineFactory.Create())
            using (var blank = new Bitmap(200, 100))
            {
                // A freshly made 200 × 100 bitmap with nothing drawn on it goes straight to the
                // engine, without the worker process.
                PageTextRecord page = engine.RunOcrOnBitmap(blank);
                Assert.Equal((1f, ""), (page.Confidence, page.Text));
                Assert.Empty(page.Words);
                // A full page holding one short line is not taken for blank.
                using (var sparse = new Bitmap(2480, 3508))
                {
                    // Only "4711" at 24 pt near the top left is drawn on an otherwise white page
                    // many times larger, so nearly every pixel is white.
                    using (var graphics = Graphics.FromImage(sparse))
                    using (var font = new Font("DejaVu Sans", 24f))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawString("4711", font, Brushes.Black, 300, 300);
                    }
                    Assert.Contains("4711", engine.RunOcrOnBitmap(sparse).Text);
                }
            }
        }

        [Fact]
        public void CancelledRuntimeInstall_StopsTheInstaller()
        {
            // The installer script beside the add-in, and a stand-in for PowerShell on the PATH
            // that records its process id and keeps running.
            string scriptFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OCR");
            // The installer script only has to exist, empty, in the OCR folder under the
            // application base directory.
            Directory.CreateDirectory(scriptFolder);
            File.WriteAllText(Path.Combine(scriptFolder, "install-ocr.ps1"), "");
            string bin = Path.Combine(temp, "bin"), pidFile = Path.Combine(temp, "installer.pid");
            Directory.CreateDirectory(bin);
            // The shell script writes its own process id ($$), then exec replaces the shell with
            // sleep 60. The recorded id therefore stays that of the still-running process that
            // cancellation has to end.
            File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\necho $$ > \"" + pidFile + "\"\nexec sleep 60\n");
            // chmod makes the script executable; otherwise the PATH lookup could not start it.
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "powershell.exe") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending bin, with ":" as the Unix separator, makes this script the first
            // powershell.exe found.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // The token cancels after 2 seconds, while the 60-second sleep is still running.
                using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    Assert.Throws<OperationCanceledException>(() => OcrRuntime.EnsureInstalled(cancellation.Token));

                // On Linux /proc/<pid> exists while that process lives, so its absence shows the
                // installer was stopped.
                Assert.False(Directory.Exists("/proc/" + File.ReadAllText(pidFile).Trim()), "the installer still runs");
            }
            finally
            {
                // PATH and the OCR folder lie outside temp, so both are put back even when an
                // assertion fails, to keep later tests unaffected.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(scriptFolder, true);
            }
        }

        [Fact]
        public void ExtractPageText_ReturnsTextLayerWords_AndNullWithoutText()
        {
            // A static call reads page 1 straight from the text layer, with no store and no OCR.
            PageTextRecord page = PageIndexer.ExtractPageText(pdf, 1);

            Assert.Equal(1, page.PageNumber);
            Assert.Equal("Hello Zendabex Total 42", Words(page));
            // Page 2 has no text layer and page 3 does not exist in the two-page file; both give
            // null instead of a record or an exception.
            Assert.Null(PageIndexer.ExtractPageText(pdf, 2));
            Assert.Null(PageIndexer.ExtractPageText(pdf, 3));
        }

        [Fact]
        public void RunOcrOnRegion_ReturnsWordsRelativeToRegion_WithAndWithoutTableFlag()
        {
            // The right half of the scanned line: "4711 paid" lies there, "Invoice" does not.
            var region = new RectangleF(0.45f, 0.3f, 0.55f, 0.4f);
            using (var client = new OcrClient())
            {
                // One client serves both passes, without and with table mode, and both must give
                // the same findings.
                foreach (bool table in new[] { false, true })
                {
                    PageTextRecord page = client.RunOcrOnRegion(pdf, 2, region, table, CancellationToken.None);

                    Assert.Equal(2, page.PageNumber);
                    Assert.Contains("4711", Words(page));
                    Assert.DoesNotContain("Invoice", page.Text);
                    AssertBoxesInPage(page);
                }
            }
        }

        [Fact]
        public void PaddleEngineSetting_RunsThroughReplacementWorker()
        {
            // The setting is saved under the XDG_DATA_HOME set in the constructor, so it stays
            // local to this test.
            new AppSettings { Ocr_Engine = "PaddleOCR" }.Save();
            // The installed runtime: its Python interpreter and its configuration file.
            Directory.CreateDirectory(Path.GetDirectoryName(OcrRuntime.GetEnginePath()));
            // ln does not create folders, so the engine's folder is made first; the link makes the
            // system python3 answer at the engine path.
            Process.Start("ln", "-s /usr/bin/python3 \"" + OcrRuntime.GetEnginePath() + "\"").WaitForExit();
            // The configuration is an empty JSON object.
            File.WriteAllText(OcrRuntime.GetConfigPath(), "{}");

            using (var client = new OcrClient())
            {
                // The full-page region (0, 0, 1, 1) on page 2 goes through the client, which now
                // follows the PaddleOCR setting.
                PageTextRecord page = client.RunOcrOnRegion(pdf, 2, new RectangleF(0, 0, 1, 1), false, CancellationToken.None);

                Assert.Contains("4711", page.Text);
                // Exactly one word must read "4711", and its box and confidence must be filled in.
                WordRecord word = Assert.Single(page.Words, w => w.Text == "4711");
                Assert.True(word.X > 0 && word.X < 1 && word.Width > 0 && word.Confidence > 0);
            }
        }

        [Fact]
        public void WorkerFailure_ExitsWith70_AndItsMessageReachesTheCaller()
        {
            string request = Path.Combine(temp, "request.xml");
            // The request asks for page 9 of the two-page PDF and is serialized as the XML that
            // the worker reads.
            using (var writer = File.CreateText(request))
                new System.Xml.Serialization.XmlSerializer(typeof(OcrWorkRequest)).Serialize(writer, new OcrWorkRequest { Source = pdf, PageNumber = 9 });
            // Run is called in this process with request and result paths and returns the exit
            // code, 70 for this failing request.
            Assert.Equal(70, OcrWorkerEntry.Run(request, Path.Combine(temp, "result.xml")));

            using (var client = new OcrClient())
            {
                // The missing file fails inside the worker; the client raises
                // InvalidOperationException whose message starts with the worker's own text.
                var error = Assert.Throws<InvalidOperationException>(() =>
                    client.RunOcrOnRegion(Path.Combine(temp, "missing.pdf"), 1, new RectangleF(0, 0, 1, 1), false, CancellationToken.None));
                Assert.StartsWith("The PDF file could not be opened", error.Message);
            }
        }
    }
}
