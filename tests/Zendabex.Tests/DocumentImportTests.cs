using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Licensing;
using Xunit;
using Zendabex.Core.Models;

namespace Zendabex.Tests
{
    public sealed class DocumentImportTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-import-" + Guid.NewGuid().ToString("N"));
        private readonly string root;
        private readonly ProjectFileStore store;
        private readonly DocumentFileImporter importer;

        public DocumentImportTests()
        {
            root = Path.Combine(temp, "project");
            store = new ProjectFileStore(root);
            importer = new DocumentFileImporter(store);
            Directory.CreateDirectory(temp);
        }

        public void Dispose() { try { Directory.Delete(temp, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { } }

        private string WriteFile(string name, string content)
        {
            string path = Path.Combine(temp, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("X2")));
        }

        private string[] StoredFiles() => Directory.GetFiles(Path.Combine(root, "documents"));

        [Fact]
        public void ImportDocument_CopiesFileRecordsItAuditsAndSaves()
        {
            var state = new ProjectState();
            string source = WriteFile("Contract.PDF", "%PDF contract");
            var bytes = File.ReadAllBytes(source);

            var doc = importer.ImportDocument(state, source, "alice", "Legal");

            string stored = Assert.Single(StoredFiles());
            Assert.Equal(stored, store.GetDocumentPath(doc));
            Assert.Equal(bytes, File.ReadAllBytes(stored));
            Assert.False(string.IsNullOrEmpty(doc.Id));
            Assert.Equal(("Contract.PDF", Sha256Hex(bytes), (long)bytes.Length), (doc.OriginalName, doc.Sha256, doc.ByteLength));
            Assert.Equal(new[] { "Legal" }, doc.Categories);
            var audit = Assert.Single(state.AuditTrail);
            Assert.Equal(("alice", doc.Id), (audit.Actor, audit.EntityId));

            var reloaded = new ProjectFileStore(root).LoadProject(null);
            Assert.Equal(doc.Id, Assert.Single(reloaded.Documents).Id);
            Assert.Single(reloaded.AuditTrail);
        }

        [Fact]
        public void ImportDocument_SameContentUnderOtherName_ReusesRecordAndAddsCategory()
        {
            var state = new ProjectState();
            var first = importer.ImportDocument(state, WriteFile("a.pdf", "same bytes"), "alice", "Legal");

            var second = importer.ImportDocument(state, WriteFile("b.docx", "same bytes"), "bob", " legal ");
            var third = importer.ImportDocument(state, WriteFile("c.pdf", "same bytes"), "bob", "Tax");

            Assert.Same(first, second);
            Assert.Same(first, third);
            Assert.Single(state.Documents);
            Assert.Single(StoredFiles());
            Assert.Equal(new[] { "Legal", "Tax" }, first.Categories);
            Assert.Equal(new[] { "Legal", "Tax" }, Assert.Single(new ProjectFileStore(root).LoadProject(null).Documents).Categories);
        }

        [Fact]
        public void ImportDocument_RejectsUnsupportedAndMissingFiles()
        {
            var state = new ProjectState();
            Assert.Throws<NotSupportedException>(() => importer.ImportDocument(state, WriteFile("notes.txt", "text"), "alice"));
            Assert.Throws<FileNotFoundException>(() => importer.ImportDocument(state, Path.Combine(temp, "missing.pdf"), "alice"));
            Assert.Empty(state.Documents);
            Assert.Empty(state.AuditTrail);
        }

        [Fact]
        public void ImportDocuments_ImportsAllSavesOnce_AndCollectsErrors()
        {
            var state = new ProjectState();
            var files = new[] { WriteFile("a.pdf", "A"), WriteFile("b.txt", "B"), WriteFile("c.docx", "C") };
            int saves = 0; store.Saved += () => saves++;
            var progress = new List<string>();

            var result = DocumentImporter.ImportDocuments(store, state, files,
                f => importer.ImportDocument(state, f, "user", null, save: false),
                (count, name) => progress.Add(count + ":" + name), CancellationToken.None);

            Assert.Equal(2, result.GetProcessedCount());
            Assert.False(result.IsCancelled());
            Assert.StartsWith("b.txt", Assert.Single(result.GetErrors()));
            Assert.Equal(new[] { "0:a.pdf", "1:b.txt", "1:c.docx" }, progress);
            Assert.Equal(1, saves);
            Assert.Equal(result.GetLastDocumentId(), state.Documents.Last().Id);
            Assert.Equal(new[] { "a.pdf", "c.docx" }, new ProjectFileStore(root).LoadProject(null).Documents.Select(d => d.OriginalName));
        }

        [Fact]
        public void ImportDocuments_Cancelled_KeepsAndSavesWhatWasImported()
        {
            var state = new ProjectState();
            var files = new[] { WriteFile("a.pdf", "A"), WriteFile("b.pdf", "B"), WriteFile("c.pdf", "C") };
            using (var cts = new CancellationTokenSource())
            {
                var result = DocumentImporter.ImportDocuments(store, state, files,
                    f => { var d = importer.ImportDocument(state, f, "user", null, save: false); cts.Cancel(); return d; },
                    null, cts.Token);

                Assert.True(result.IsCancelled());
                Assert.Equal(1, result.GetProcessedCount());
            }
            Assert.Equal("a.pdf", Assert.Single(new ProjectFileStore(root).LoadProject(null).Documents).OriginalName);
        }

        [Fact]
        public void Vault_CopiesByChecksum_RestoresMissingLocalCopy_AndRefusesTamperedFile()
        {
            var state = new ProjectState();
            string source = WriteFile("deed.pdf", "%PDF deed");
            var doc = importer.ImportDocument(state, source, "alice");
            string vault = Path.Combine(temp, "vault");

            DocumentStore.CopyDocumentsToStore(vault, store, state);
            string vaultFile = Path.Combine(vault, "documents", doc.Sha256.ToUpperInvariant() + ".bin");
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(vaultFile));

            string local = store.GetDocumentPath(doc);
            File.Delete(local);
            store.SharedVaultPath = vault;
            Assert.Equal(local, store.EnsureDocumentFile(doc));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(local));

            File.WriteAllText(vaultFile, "%PDF tampered");
            Assert.Throws<InvalidDataException>(() => DocumentStore.CopyDocumentsToStore(vault, store, state));
            File.Delete(local);
            Assert.Throws<InvalidDataException>(() => store.EnsureDocumentFile(doc));
            Assert.False(File.Exists(local));
        }
    }
}
