/*
 * Persists a project's state as XML under a root directory and stores each document's page text in
 * a separate gzip-compressed XML file named by a GUID key. Loading parses the state file, falls
 * back to a backup copy if parsing fails, and attaches lazy page loaders. Saving writes changed
 * page indexes first, then the state file through an atomic temp-file swap, then an optional
 * rotating snapshot, and finally notifies listeners. Document files are resolved inside the root,
 * fetched through callbacks or a shared vault when they are absent, and checked against their
 * SHA-256. One lock serializes loads and saves, and concurrent stamp caches skip re-validation of
 * unchanged files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Compression;
using Zendabex.Core.Models;
using App.Strings;
using Path = System.IO.Path;

namespace Licensing
{
    public sealed class ProjectFileStore
    {
        /// <summary>
        /// Held by LoadProject and SaveProjectCore, so loads and saves never interleave on the
        /// state file or the index files.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Maps a document's full path to its last verified "length, write ticks, hash" stamp, so
        /// EnsureDocumentFile recomputes the SHA-256 only when one of these changes.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> documentStamps =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps an index key to the stamp of its page file as last written or read, which lets
        /// IsIndexValid accept an index without loading it.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> indexStamps =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        /// <summary>
        /// Raised after each successful save. Each handler runs separately, so a throwing handler
        /// neither stops the others nor fails the save.
        /// </summary>
        public event Action Saved;
        /// <summary>
        /// When true, saves still write page index files but skip the state file and snapshots,
        /// unless ForceSaveProject is used.
        /// </summary>
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// Called by EnsureDocumentFile when a document's file is missing. The shared vault is
        /// tried only if the file is still absent afterwards.
        /// </summary>
        public Action<DocumentRecord> DocumentRequested { get; set; }
        /// <summary>
        /// Called with an index key when its page file is missing. When no handler is set,
        /// AttachPageLoader marks such documents incomplete straight away.
        /// </summary>
        public Action<string> FileRequested { get; set; }
        /// <summary>
        /// Set only when LoadProject has to restore the state from the backup copy.
        /// </summary>
        public string RecoveryNote { get; private set; }
        public string SharedVaultPath { get; set; }

        public ProjectFileStore(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException(StringTable.GetString82(), StringTable.GetString83());
            // The root must be a full path because GetDocumentPath compares resolved document
            // paths against it as a prefix.
            RootDirectory = Path.GetFullPath(rootPath);
            StateFilePath = Path.Combine(RootDirectory, StringTable.GetString84());
            WorkingDirectory = Path.Combine(RootDirectory, StringTable.GetString17());
        }

        public string RootDirectory { get; }

        public string StateFilePath { get; }

        public string WorkingDirectory { get; }

        /// <summary>
        /// Reading uses a plain serializer, while writing uses one whose override ignores one
        /// member of DocumentRecord. All three serializers are static, so each is built only once.
        /// </summary>
        private static readonly XmlSerializer projectReader = new XmlSerializer(typeof(ProjectState));
        private static readonly XmlSerializer projectWriter = CreateProjectSerializer();
        private static readonly XmlSerializer pageSerializer = new XmlSerializer(typeof(List<PageTextRecord>));

        private static XmlSerializer CreateProjectSerializer()
        {
            var overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(DocumentRecord), StringTable.GetString85(), new XmlAttributes { XmlIgnore = true });
            return new XmlSerializer(typeof(ProjectState), overrides);
        }

        public static ProjectState ReadProjectState(Stream stream)
        {
            // DTDs are prohibited and no resolver is set, so the XML cannot pull in external
            // entities. Invalid characters are tolerated, and the size is capped at 268,435,456
            // characters.
            var settings = new XmlReaderSettings
            {
                CheckCharacters = false,
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 268435456
            };
            using (var reader = XmlReader.Create(stream, settings))
            {
                var state = (ProjectState)projectReader.Deserialize(reader);
                // Normalization fills in null collections and rejects unsupported schema versions
                // or duplicate ids before any caller sees the state.
                NormalizeProjectState(state);
                return state;
            }
        }

        public static byte[] SerializeProjectState(ProjectState state)
        {
            using (var output = new MemoryStream())
            {
                // The output is UTF-8 without a BOM. Newlines are entitized so that line breaks
                // inside values survive a round trip.
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize };
                // The writer must be disposed before ToArray, so its buffered output is flushed
                // into the stream.
                using (var writer = new SanitizingXmlWriter(XmlWriter.Create(output, settings)))
                    projectWriter.Serialize(writer, state);
                return output.ToArray();
            }
        }

        public ProjectState LoadProject(string workbookPath)
        {
            lock (syncRoot)
            {
                Directory.CreateDirectory(WorkingDirectory);
                // A missing state file yields a new, empty project instead of an error. Nothing is
                // written to disk here.
                if (!File.Exists(StateFilePath)) return new ProjectState { WorkbookPath = workbookPath ?? StringTable.GetString4() };
                ProjectState state;
                try { using (var stream = File.OpenRead(StateFilePath)) state = ReadProjectState(stream); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is XmlException)
                {
                    // Recovery runs only on parse failures; without a backup the original
                    // exception is rethrown. The backup suffix is the one WriteFileAtomically
                    // gives File.Replace. The broken file is moved aside under a unique name
                    // instead of being deleted, and the backup is then copied into place.
                    if (!File.Exists(StateFilePath + StringTable.GetString86())) throw;
                    using (var backup = File.OpenRead(StateFilePath + StringTable.GetString86())) state = ReadProjectState(backup);
                    File.Move(StateFilePath, StateFilePath + StringTable.GetString87() + Guid.NewGuid().ToString(StringTable.GetString11()));
                    File.Copy(StateFilePath + StringTable.GetString86(), StateFilePath);
                    RecoveryNote = StringTable.GetString88();
                }
                // A workbook path from the caller overrides the stored one, while null keeps the
                // stored value.
                state.WorkbookPath = workbookPath ?? state.WorkbookPath;
                SharedVaultPath = state.SharedVaultPath;
                foreach (var document in state.Documents)
                {
                    AttachPageLoader(document);
                    // Only documents with an index key have a page file, so only they are marked
                    // saved and released after their loader is attached.
                    if (!string.IsNullOrEmpty(document.IndexKey))
                    {
                        document.MarkIndexSaved();
                        document.ReleaseIndex();
                    }
                }
                return state;
            }
        }

        public void SaveProject(ProjectState state, bool createSnapshot = true) => SaveProjectCore(state, createSnapshot, false);

        /// <summary>
        /// Writes the project to its current path even when the store is read-only, without taking a snapshot.
        /// </summary>
        public void ForceSaveProject(ProjectState state) => SaveProjectCore(state, false, true);

        /// <summary>
        /// On success the order is page files, state file, snapshot, listeners. A failure before
        /// the state file is committed rolls back the page-file step.
        /// </summary>
        private void SaveProjectCore(ProjectState state, bool createSnapshot, bool force)
        {
            if (state == null) throw new ArgumentNullException(StringTable.GetString14());
            lock (syncRoot)
            {
                Directory.CreateDirectory(WorkingDirectory);
                // Each entry holds the document, its previous key and its new key, so a rollback
                // can restore the key and delete the new file.
                var writtenIndexes = new List<Tuple<DocumentRecord, string, string>>();
                // These values are captured so a failed save leaves the revision and timestamp as
                // they were.
                var previousRevision = state.Revision; var previousUpdatedAt = state.UpdatedAtUtc;
                try
                {
                    foreach (var document in state.Documents)
                    {
                        // An index is rewritten when it is dirty, or when pages exist that have
                        // never been stored. Each write gets a fresh key instead of overwriting
                        // the old file, so the state on disk keeps pointing at a complete index
                        // until the new state is written.
                        if (document.IndexDirty || (string.IsNullOrEmpty(document.IndexKey) && document.IndexedPages.Count > 0))
                        {
                            string indexKey = Guid.NewGuid().ToString(StringTable.GetString11()); string indexPath = GetPagePath(indexKey);
                            Directory.CreateDirectory(Path.GetDirectoryName(indexPath));
                            // The entry is added before the file is created, so a partly written
                            // file is also deleted on rollback.
                            writtenIndexes.Add(Tuple.Create(document, document.IndexKey, indexKey));
                            using (var file = File.Create(indexPath))
                            using (var zip = new GZipStream(file, CompressionMode.Compress))
                            {
                                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
                                using (var writer = new SanitizingXmlWriter(XmlWriter.Create(zip, settings))) pageSerializer.Serialize(writer, document.IndexedPages);
                            }
                            document.IndexKey = indexKey;
                        }
                    }
                    // A new revision is issued even when read-only mode skips the state write
                    // below.
                    state.UpdatedAtUtc = DateTime.UtcNow; state.Revision = Guid.NewGuid().ToString(StringTable.GetString11());
                    if (!IsReadOnly || force) WriteFileAtomically(StateFilePath, SerializeProjectState(state));
                }
                catch { state.Revision = previousRevision; state.UpdatedAtUtc = previousUpdatedAt; foreach (var entry in writtenIndexes) { entry.Item1.IndexKey = entry.Item2; try { File.Delete(GetPagePath(entry.Item3)); } catch (IOException) { } catch (UnauthorizedAccessException) { } } throw; }
                // Only after the commit do new indexes get marked saved, get a loader for the new
                // key, and get stamped so IsIndexValid can skip reloading them.
                foreach (var entry in writtenIndexes) { entry.Item1.MarkIndexSaved(); AttachPageLoader(entry.Item1); indexStamps[entry.Item3] = GetFileStamp(GetPagePath(entry.Item3)); }
                SharedVaultPath = state.SharedVaultPath; string snapshotDirectory = Path.Combine(RootDirectory, StringTable.GetString89());
                try
                {
                    if (createSnapshot && !IsReadOnly)
                    {
                        Directory.CreateDirectory(snapshotDirectory);
                        // The snapshot name joins the formatted UTC time, a separator, the
                        // revision and a suffix. Only the first 20 matching files in descending
                        // name order are kept.
                        File.Copy(StateFilePath, Path.Combine(snapshotDirectory, DateTime.UtcNow.ToString(StringTable.GetString90()) + StringTable.GetString20() + state.Revision + StringTable.GetString91()));
                        foreach (var snapshot in Directory.GetFiles(snapshotDirectory, StringTable.GetString92()).OrderByDescending(f => f).Skip(20)) File.Delete(snapshot);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* Recovery snapshots are opportunistic and never block persistence. */ }
                // Handlers are called one at a time from the invocation list while the lock is
                // still held. Their exceptions are traced and swallowed.
                if (Saved != null) foreach (Action listener in Saved.GetInvocationList()) try { listener(); } catch (Exception ex) { System.Diagnostics.Trace.WriteLine(StringTable.GetString93() + ex); }
            }
        }

        private void AttachPageLoader(DocumentRecord document)
        {
            if (string.IsNullOrEmpty(document.IndexKey)) return;
            // The lambda reads document.IndexKey each time it runs, so after a save changes the
            // key it loads the new file.
            document.PageLoader = () => {
                string path = EnsureFilePath(document.IndexKey);
                // If the file is still missing after FileRequested has run, the loader returns an
                // empty list and marks the index incomplete instead of throwing.
                if (!File.Exists(path)) { document.IndexComplete = false; return new List<PageTextRecord>(); }
                using (var file = File.OpenRead(path)) using (var zip = new GZipStream(file, CompressionMode.Decompress)) {
                    var settings = new XmlReaderSettings {
                        CheckCharacters = false,
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                        MaxCharactersInDocument = 268435456
                    };
                    using (var reader = XmlReader.Create(zip, settings)) {
                        var pages = (List<PageTextRecord>)pageSerializer.Deserialize(reader);
                        foreach (var page in pages) {
                            // Reading allows invalid characters, so the text of every page and
                            // word passes through SanitizeXmlText before use.
                            page.Text = SanitizingXmlWriter.SanitizeXmlText(page.Text);
                            foreach (var word in page.Words) word.Text = SanitizingXmlWriter.SanitizeXmlText(word.Text);
                        }
                        // The stamp is recorded only after a successful read, so IsIndexValid can
                        // later skip reloading this unchanged file.
                        indexStamps[document.IndexKey] = GetFileStamp(path); return pages; }
                }
            };
            // Without a FileRequested handler a missing page file can never be fetched later, so
            // the document is marked incomplete at once.
            if (FileRequested == null && !File.Exists(GetPagePath(document.IndexKey))) document.IndexComplete = false;
        }

        private static string GetFileStamp(string path)
        {
            // The stamp is the file length and last-write ticks joined by a separator, or null for
            // a missing file. A rewrite that changes either value gives a different stamp.
            var info = new FileInfo(path); if (!info.Exists) return null; return info.Length + StringTable.GetString94() + info.LastWriteTimeUtc.Ticks;
        }
        public bool IsIndexValid(DocumentRecord document)
        {
            if (!document.IndexComplete) return false;
            // Fast path: a complete index whose cached stamp still equals the file's stamp is
            // accepted without reading pages. ReleaseIndex does not run on this path.
            if (!string.IsNullOrEmpty(document.IndexKey) && indexStamps.TryGetValue(document.IndexKey, out string stamp) && stamp == GetFileStamp(GetPagePath(document.IndexKey))) return true;
            try {
                var pages = document.IndexedPages;
                // For example, a PageCount of 12 with 11 indexed pages counts as invalid data. The
                // catch then clears IndexComplete and records the message in IndexError.
                if (pages.Count == 0 || pages.Count != document.PageCount) throw new InvalidDataException(StringTable.GetString95());
                return document.IndexComplete;
            } catch (Exception ex) when (ex is InvalidOperationException || ex is XmlException || ex is IOException || ex is InvalidDataException) {
                document.IndexComplete = false; document.IndexError = StringTable.GetString96() + ex.GetBaseException().Message; return false;
            } finally { document.ReleaseIndex(); }
        }

        public string EnsureFilePath(string key)
        {
            // GetPagePath validates the key first. FileRequested gets one chance to supply the
            // file, and the path is returned whether or not the file now exists.
            string path = GetPagePath(key);
            if (!File.Exists(path)) FileRequested?.Invoke(key);
            return path;
        }

        public string GetPagePath(string key)
        {
            // Only keys that parse exactly in the format used to generate keys are accepted, so a
            // stored key cannot steer the path outside the page directory.
            Guid guid; if (!Guid.TryParseExact(key, StringTable.GetString11(), out guid)) throw new InvalidDataException(StringTable.GetString97());
            return Path.Combine(RootDirectory, StringTable.GetString98(), key + StringTable.GetString56());
        }

        public string EnsureDocumentFile(DocumentRecord document)
        {
            string path = GetDocumentPath(document);
            if (!File.Exists(path)) DocumentRequested?.Invoke(document);
            // Copying from the vault is the last resort, after the local file and the
            // DocumentRequested callback.
            if (!File.Exists(path) && !string.IsNullOrWhiteSpace(SharedVaultPath))
            {
                string source = DocumentStore.GetDocumentPath(SharedVaultPath, document);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tempPath = path + StringTable.GetString51() + Guid.NewGuid().ToString(StringTable.GetString11()) + StringTable.GetString99();
                // The copy goes to a unique temp file and is verified before the move, so a bad
                // copy never appears at the final path. The finally block removes leftovers on
                // failure.
                try { File.Copy(source, tempPath); VerifyChecksum(document, tempPath); File.Move(tempPath, path); }
                finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
            }
            if (File.Exists(path))
            {
                // The stamp includes the expected hash, so a changed Sha256 forces verification
                // even for an unchanged file. A stamp is cached only after verification passes.
                var info = new FileInfo(path); string stamp = info.Length + StringTable.GetString94() + info.LastWriteTimeUtc.Ticks + StringTable.GetString94() + document.Sha256;
                if (!documentStamps.TryGetValue(path, out string knownStamp) || knownStamp != stamp) { VerifyChecksum(document, path); documentStamps[path] = stamp; }
            }
            // The path is returned even when the file could not be found or fetched.
            return path;
        }

        public string GetDocumentPath(DocumentRecord document)
        {
            if (document == null) throw new ArgumentNullException(StringTable.GetString100());
            if (string.IsNullOrWhiteSpace(document.RelativePath) || Path.IsPathRooted(document.RelativePath)) throw new InvalidOperationException(StringTable.GetString101());
            // Backslashes are converted to the platform separator, and GetFullPath resolves ".."
            // segments before the check below.
            string path = Path.GetFullPath(Path.Combine(RootDirectory, document.RelativePath.Replace('\\', Path.DirectorySeparatorChar)));
            // The resolved path must start with the root plus a separator, compared
            // case-insensitively. For example, "..\other\a.pdf" resolves outside the root and
            // throws.
            if (!path.StartsWith(RootDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(StringTable.GetString102());
            return path;
        }

        /// <summary>
        /// The hash comparison ignores case, so upper- and lower-case hex strings both match.
        /// </summary>
        public static void VerifyChecksum(DocumentRecord document, string path) { if (!string.Equals(document.Sha256, DocumentFileImporter.ComputeSha256(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(StringTable.GetString103() + document.OriginalName); }
        public static void WriteFileAtomically(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tempPath = path + StringTable.GetString51() + Guid.NewGuid().ToString(StringTable.GetString11()) + StringTable.GetString99();
            try
            {
                // CreateNew on a unique name never overwrites an existing file. Flush(true) pushes
                // the data to disk before the swap.
                using (var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(data, 0, data.Length); file.Flush(true); }
                // For an existing target, File.Replace swaps in the temp file and keeps the
                // previous version as the backup that LoadProject falls back to. A new target is
                // simply moved into place.
                if (File.Exists(path)) File.Replace(tempPath, path, path + StringTable.GetString86(), true); else File.Move(tempPath, path);
            }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }

        private static void NormalizeProjectState(ProjectState state)
        {
            // Versions above 6 are rejected. Any lower version is upgraded to 6 in memory only.
            if (state == null || state.SchemaVersion > 6) throw new InvalidDataException(StringTable.GetString104());
            bool isLegacy = state.SchemaVersion < 2;
            state.SchemaVersion = 6; state.Folders = state.Folders ?? new List<string>();
            state.CellLinks = state.CellLinks ?? new List<CellLinkRecord>(); state.Documents = state.Documents ?? new List<DocumentRecord>();
            state.Snips = state.Snips ?? new List<SnipRecord>();
            state.AuditTrail = state.AuditTrail ?? new List<AuditEventRecord>();
            state.XrefReservations = state.XrefReservations ?? new List<XrefReservation>();
            // For legacy files IndexComplete is derived: a PageCount of 5 with 5 indexed pages
            // gives true, while a PageCount of 0 gives false.
            foreach (var document in state.Documents) { document.Categories = document.Categories ?? new List<string>(); document.Comments = document.Comments ?? new List<DocumentComment>(); if (isLegacy) document.IndexComplete = document.PageCount > 0 && document.IndexedPages.Count == document.PageCount; }
            if (string.IsNullOrWhiteSpace(state.TestReference))
            {
                // A missing project-level reference is inferred only when the documents agree on
                // exactly one value, ignoring case. Two distinct values leave it empty.
                var references = state.Documents.Select(document => document.TestReference).Where(reference => !string.IsNullOrWhiteSpace(reference)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (references.Count == 1) state.TestReference = references[0];
            }
            // Duplicate document ids or duplicate snip ids make the whole file unreadable instead
            // of being silently merged.
            if (state.Documents.Select(document => document.Id).Distinct().Count() != state.Documents.Count || state.Snips.Select(snip => snip.Id).Distinct().Count() != state.Snips.Count) throw new InvalidDataException(StringTable.GetString105());
        }
    }
}
