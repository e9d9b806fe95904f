/*
 * Tests a file-backed project store, each in a fresh temporary directory, by saving a ProjectState
 * through one ProjectFileStore and loading it through a new one, so every check goes through the
 * files on disk. The tests check that documents, comments, snips and cell links come back intact.
 * Page text must be stored in a compressed per-document index file rather than the state file.
 * They also cover snapshots, read-only saving, recovery from a backup and rejection of duplicate
 * snip ids. Archive tests pack a workspace into a zip, unpack it into another store, and check
 * that unpacking refuses a non-empty target and entry names that climb out of the workspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Licensing;
using Xunit;
using Zendabex.Core.Models;

namespace Zendabex.Tests
{
    public sealed class ProjectStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, and each instance gets its own GUID-named temp
        /// folder, so tests never share files.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-store-" + Guid.NewGuid().ToString("N"));
        private readonly string root;

        /// <summary>
        /// Only the temp folder is created; the project root is left absent, and one archive test
        /// creates it itself to make the workspace non-empty.
        /// </summary>
        public ProjectStoreTests() { root = Path.Combine(temp, "project"); Directory.CreateDirectory(temp); }

        /// <summary>
        /// Cleanup swallows only IO and access errors, so a file still locked at the end doesn't
        /// fail the run; any other exception still surfaces.
        /// </summary>
        public void Dispose() { try { Directory.Delete(temp, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { } }

        /// <summary>
        /// Source files are written beside the project root, not inside it, so importing them has
        /// to copy them into the store.
        /// </summary>
        private string WriteFile(string name, string content)
        {
            string path = Path.Combine(temp, name);
            File.WriteAllText(path, content);
            return path;
        }

        private string StatePath => Path.Combine(root, "project.xml");

        /// <summary>
        /// One indexed page with a single positioned word; the text "Invoice total 42" is the
        /// marker used to tell whether page text ended up in the state file or the index file.
        /// </summary>
        private static List<PageTextRecord> OnePage() => new List<PageTextRecord>
        {
            new PageTextRecord { PageNumber = 1, Text = "Invoice total 42", Confidence = 0.9f,
                Words = { new WordRecord { Text = "Invoice", Line = 1, X = 0.1, Y = 0.2, Width = 0.3, Height = 0.05, Confidence = 0.8f } } }
        };

        [Fact]
        public void SaveAndLoad_RoundTripsProject_AndLoadsPagesLazilyFromIndexFile()
        {
            var store = new ProjectFileStore(root);
            var state = new ProjectState();
            // Passing save: false keeps the import from saving, so the single SaveProject below
            // writes the document together with its index, comment, snip and link.
            var doc = new DocumentFileImporter(store).ImportDocument(state, WriteFile("invoice.pdf", "%PDF fake 1"), "alice", "Invoices", save: false);
            doc.IndexedPages = OnePage(); doc.PageCount = 1; doc.IndexComplete = true;
            doc.Comments.Add(new DocumentComment { Id = "c1", PageNumber = 1, X = 0.5, Text = "check", FontSize = 12 });
            state.Snips.Add(new SnipRecord { Id = "s1", DocumentId = doc.Id, PageNumber = 1, X = 0.1, Type = SnipType.Number, ExtractedValue = "42", CellAddress = "B2", Status = ReviewStatus.Reviewed });
            state.CellLinks.Add(new CellLinkRecord { WorksheetName = "Sheet1", WorksheetCodeName = "Sheet1", CellAddress = "B2", SnipIds = { "s1" } });
            store.SaveProject(state);

            // The page text lives in the index file only, not in the state file.
            Assert.DoesNotContain("Invoice total 42", File.ReadAllText(StatePath));
            // The index file is named from the document's IndexKey under the pages folder, with a
            // .xml.gz suffix.
            Assert.True(File.Exists(Path.Combine(root, "pages", doc.IndexKey + ".xml.gz")));

            // A second store holds nothing in memory, so every assertion from here on checks what
            // was persisted.
            var store2 = new ProjectFileStore(root);
            var loaded = store2.LoadProject("book.xlsx");
            var d = Assert.Single(loaded.Documents);
            // Identity and file fields, including hash, byte length, timestamp and index key, must
            // survive unchanged.
            Assert.Equal(new object[] { doc.Id, doc.OriginalName, doc.RelativePath, doc.Sha256, doc.ByteLength, doc.AddedAtUtc, doc.IndexKey },
                         new object[] { d.Id, d.OriginalName, d.RelativePath, d.Sha256, d.ByteLength, d.AddedAtUtc, d.IndexKey });
            Assert.Equal(new[] { "Invoices" }, d.Categories);
            var c = Assert.Single(d.Comments);
            Assert.Equal(("c1", "check", 0.5, 12.0), (c.Id, c.Text, c.X, c.FontSize));
            var s = Assert.Single(loaded.Snips);
            Assert.Equal(("s1", doc.Id, SnipType.Number, "42", ReviewStatus.Reviewed), (s.Id, s.DocumentId, s.Type, s.ExtractedValue, s.Status));
            var link = Assert.Single(loaded.CellLinks);
            Assert.Equal(("Sheet1", "B2", "s1"), (link.WorksheetCodeName, link.CellAddress, link.SnipIds.Single()));
            Assert.Equal(state.Revision, loaded.Revision);
            Assert.Equal("book.xlsx", loaded.WorkbookPath);

            // The pages were read from the index file, so the loaded document is not marked as
            // needing reindexing.
            Assert.False(d.IndexDirty);
            var page = Assert.Single(d.IndexedPages);
            Assert.Equal((1, "Invoice total 42"), (page.PageNumber, page.Text));
            var word = Assert.Single(page.Words);
            Assert.Equal(("Invoice", 1, 0.1, 0.3), (word.Text, word.Line, word.X, word.Width));

            Assert.True(store2.IsIndexValid(d));
            // One indexed page no longer covers the document.
            var store3 = new ProjectFileStore(root);
            // After load, raising PageCount to 2 leaves only page 1 indexed; IsIndexValid then
            // returns false and, as asserted, also clears IndexComplete.
            var d3 = store3.LoadProject(null).Documents.Single();
            d3.PageCount = 2;
            Assert.False(store3.IsIndexValid(d3));
            Assert.False(d3.IndexComplete);
        }

        [Fact]
        public void Save_WritesSnapshotOnlyWhenAsked_AndReadOnlyLeavesStateFileUnlessForced()
        {
            var store = new ProjectFileStore(root);
            var state = new ProjectState();
            string snapshots = Path.Combine(root, "snapshots");

            // The second argument requests a snapshot; with false the snapshots folder must be
            // absent or empty.
            store.SaveProject(state, false);
            Assert.False(Directory.Exists(snapshots) && Directory.EnumerateFiles(snapshots).Any());
            store.SaveProject(state, true);
            var snapshot = Assert.Single(Directory.GetFiles(snapshots));
            // The snapshot is a byte-for-byte copy of the state file just written.
            Assert.Equal(File.ReadAllBytes(StatePath), File.ReadAllBytes(snapshot));

            // In read-only mode SaveProject changes neither the state file nor the snapshot count,
            // even with a snapshot requested.
            store.IsReadOnly = true;
            var before = File.ReadAllBytes(StatePath);
            state.Folders.Add("Contracts");
            store.SaveProject(state, true);
            Assert.Equal(before, File.ReadAllBytes(StatePath));
            Assert.Single(Directory.GetFiles(snapshots));

            // ForceSaveProject writes despite read-only mode, and a fresh load shows the added
            // folder reached disk.
            store.ForceSaveProject(state);
            Assert.Equal(new[] { "Contracts" }, new ProjectFileStore(root).LoadProject(null).Folders);
        }

        [Fact]
        public void Load_RecoversFromBackup_WhenStateFileIsCorrupt()
        {
            var store = new ProjectFileStore(root);
            var state = new ProjectState();
            state.Folders.Add("First");
            store.SaveProject(state);
            state.Folders.Add("Second");
            // The second save leaves a .bak holding the first save's content, which is why
            // recovery later yields only "First".
            store.SaveProject(state);
            Assert.True(File.Exists(StatePath + ".bak"));

            // The state file is overwritten with a few bytes that the store is expected to treat
            // as corrupt.
            File.WriteAllBytes(StatePath, new byte[] { 0x00, 0xFF, 0x3C, 0x12, 0x7F, 0x80 });
            var recovering = new ProjectFileStore(root);
            var loaded = recovering.LoadProject(null);

            Assert.Equal(new[] { "First" }, loaded.Folders);
            // A non-empty RecoveryNote signals that the backup was used.
            Assert.False(string.IsNullOrEmpty(recovering.RecoveryNote));
            // The backup was copied into place, so the next load needs no recovery.
            var next = new ProjectFileStore(root);
            Assert.Equal(new[] { "First" }, next.LoadProject(null).Folders);
            // With no recovery needed, the note stays null.
            Assert.Null(next.RecoveryNote);
        }

        [Fact]
        public void Load_RejectsDuplicateSnipIds()
        {
            var store = new ProjectFileStore(root);
            var state = new ProjectState();
            state.Snips.Add(new SnipRecord { Id = "dup" });
            state.Snips.Add(new SnipRecord { Id = "dup" });
            // Saving duplicates succeeds; only the load rejects them with InvalidDataException.
            store.SaveProject(state);

            Assert.Throws<InvalidDataException>(() => new ProjectFileStore(root).LoadProject(null));
        }

        [Fact]
        public void GetDocumentPath_RefusesPathsOutsideTheRoot()
        {
            var store = new ProjectFileStore(root);
            // This sibling folder's name starts with the root's name, so rejecting it needs a
            // whole-segment containment check rather than a string prefix match.
            string sibling = "../" + Path.GetFileName(root) + "-other/x.pdf";
            // Three escapes are covered: the parent folder, a prefix-named sibling, and an
            // absolute path outside the root.
            foreach (var relative in new[] { "../x.pdf", sibling, Path.Combine(temp, "x.pdf") })
                Assert.Throws<InvalidOperationException>(() => store.GetDocumentPath(new DocumentRecord { RelativePath = relative }));
        }

        [Fact]
        public void Archive_SaveThenLoadIntoEmptyWorkspace_RestoresProjectDocumentsAndIndex()
        {
            var store = new ProjectFileStore(root);
            var state = new ProjectState();
            string source = WriteFile("report.pdf", "%PDF report bytes");
            var doc = new DocumentFileImporter(store).ImportDocument(state, source, "bob", save: false);
            doc.IndexedPages = OnePage(); doc.PageCount = 1; doc.IndexComplete = true;
            state.Snips.Add(new SnipRecord { Id = "s1", DocumentId = doc.Id });
            store.SaveProject(state);
            string zip = Path.Combine(temp, "package.zip");

            // The archive is built from the store on disk together with the in-memory state.
            ProjectArchive.SaveArchive(store, state, zip, CancellationToken.None);
            // The target root doesn't exist yet, which counts as an empty workspace.
            var target = new ProjectFileStore(Path.Combine(temp, "restored"));
            var restored = ProjectArchive.LoadArchive(zip, target, CancellationToken.None);

            var d = Assert.Single(restored.Documents);
            Assert.Equal((doc.Id, doc.Sha256), (d.Id, d.Sha256));
            Assert.Equal("s1", Assert.Single(restored.Snips).Id);
            // The restored document file must match the imported source exactly, and the next line
            // checks that its page index came back too.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target.GetDocumentPath(d)));
            Assert.Equal("Invoice total 42", Assert.Single(d.IndexedPages).Text);
        }

        [Fact]
        public void Archive_LoadRefusesNonEmptyWorkspaceAndEscapingEntryNames()
        {
            string zip = Path.Combine(temp, "evil.zip");
            // The single entry name climbs one level above the extraction folder.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("../evil.txt").Open()))
                writer.Write("pwned");

            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "existing.txt"), "x");
            // A root holding any file is refused with IOException.
            Assert.Throws<IOException>(() => ProjectArchive.LoadArchive(zip, new ProjectFileStore(root), CancellationToken.None));

            // The workspace is nested under ws, so an entry escaping by one level would land at
            // ws/evil.txt, which the last assertion shows was never written.
            string workspace = Path.Combine(temp, "ws", "project");
            Assert.Throws<InvalidDataException>(() => ProjectArchive.LoadArchive(zip, new ProjectFileStore(workspace), CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(temp, "ws", "evil.txt")));
        }
    }
}
