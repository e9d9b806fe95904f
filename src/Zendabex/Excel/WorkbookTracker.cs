/*
 * Ties a project to an open Excel workbook and keeps the two in step. Open checks the workbook and
 * loads its project into a fresh folder under WorkingDirectory. The project comes from data
 * embedded in the workbook, from a side folder next to it, or starts empty. Attach wires the
 * store, state, mapper, editor and matcher, and subscribes to the store's Saved event so every
 * store save raises hasPendingChanges. Save rebuilds cell links from cell tags, writes the project
 * to the store and then back into the workbook. LoadArchive, ImportFromVault and SyncCellLinks use
 * the workbook field set by Open, and Dispose deletes the folders Attach recorded.
 */
namespace ZendaBex.Excel {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using App.Dialogs;
    using App.Strings;
    using Zendabex.Core.Models;
    using Licensing;
    using Excel = Microsoft.Office.Interop.Excel;

    internal sealed partial class WorkbookTracker : IDisposable {

        private string workbookFullName;
        private Excel.Workbook workbook;
        /// <summary>
        /// Set by Open's fallback paths, by MarkPending(false) and by every store save. It is
        /// cleared only at the end of a successful Save, so a Save that throws leaves it set and
        /// the next Save retries.
        /// </summary>
        private volatile bool hasPendingChanges;
        private bool isLocked;
        private Action<bool> lockChanged;
        /// <summary>
        /// Lock-free add: combines onto the delegate just read and swaps it in only if the field
        /// still holds that delegate. Otherwise it retries with the value another thread stored, so
        /// concurrent adds are not lost.
        /// </summary>
        public void AddChangeHandler(Action<bool> handler) { var current = lockChanged; Action<bool> original; do { original = current; var combined = (Action<bool>)Delegate.Combine(original, handler); current = System.Threading.Interlocked.CompareExchange(ref lockChanged, combined, original); } while (current != original); }
        /// <summary>
        /// Same compare-exchange loop as AddChangeHandler. Removing a handler that was never added
        /// leaves the delegate as it was, and the loop ends after one pass.
        /// </summary>
        public void RemoveChangeHandler(Action<bool> handler) { var current = lockChanged; Action<bool> original; do { original = current; var remaining = (Action<bool>)Delegate.Remove(original, handler); current = System.Threading.Interlocked.CompareExchange(ref lockChanged, remaining, original); } while (current != original); }
        private ProjectState state;

        public bool IsLocked() { return isLocked; }

        /// <summary>
        /// Handlers run only on a real change, so setting the same value twice notifies once.
        /// </summary>
        public void SetLocked(bool value) { if (isLocked == value) return; isLocked = value; lockChanged?.Invoke(value); }

        public string WorkbookFullName() { return workbookFullName; }

        public ProjectFileStore Archive() => archive;

        private void SetArchive(ProjectFileStore value) => archive = value;

        public ProjectState State() => state;

        private void SetState(ProjectState value) => state = value;

        public SnipMapper Mapper() => mapper;

        private void SetMapper(SnipMapper value) => mapper = value;

        public SnipEditor Writer() => writer;

        private void SetWriter(SnipEditor value) => writer = value;

        public DocumentMatcher Matcher() => matcher;

        private void SetMatcher(DocumentMatcher value) => matcher = value;

        /// <summary>
        /// Parent of every per-session store folder. Attach compares store roots against it to
        /// decide which folders Dispose may delete.
        /// </summary>
        public static string WorkingDirectory() => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            StringTable.cis(), StringTable.daf());

        /// <summary>
        /// The workbook name is lowercased, so the extension check ignores case.
        /// </summary>
        private static bool HasSupportedExtension(Excel.Workbook book) =>
            new[] { StringTable.dag(), StringTable.dah(), StringTable.dai() }
                .Contains(Path.GetExtension(book.Name).ToLowerInvariant());

        public void Open(Excel.Workbook book) {
            if (book == null) throw new InvalidOperationException(StringTable.dad());
            if (string.IsNullOrWhiteSpace(book.Path) || !HasSupportedExtension(book)) throw new InvalidOperationException(StringTable.daj());
            // A second Open on an attached tracker only updates the path. Store, parts store and
            // event subscriptions stay as they are.
            if (State() != null) {
                workbookFullName = book.FullName;
                State().WorkbookPath = book.FullName;

                return;
            }

            workbook = book;
            partStore = new CustomXmlPartStore(book);
            projectSource = new ProjectSource(partStore);
            // Each load gets a new GUID-named folder, so separate loads never share files.
            var store = new ProjectFileStore(Path.Combine(WorkingDirectory(), Guid.NewGuid().ToString(StringTable.dak())));
            ProjectState loadedState;

            // Embedded project data wins over any side folder and leaves hasPendingChanges
            // untouched.
            if (projectSource.HasProject())
                loadedState = projectSource.Load(store);
            else {
                var legacyDirectory = Path.Combine(book.Path,
                    StringTable.clq() + Path.GetFileNameWithoutExtension(book.Name) + StringTable.dal());

                // The side folder is copied rather than used in place, so its files are never
                // changed by this session.
                if (Directory.Exists(legacyDirectory)) {
                    CopyDirectory(legacyDirectory, store.RootDirectory);
                    loadedState = store.LoadProject(book.FullName);
                } else
                    loadedState = new ProjectState { WorkbookPath = book.FullName };
                // Both fallback paths mark the project pending, so the next Save embeds it into
                // the workbook.
                hasPendingChanges = true;
            }

            Attach(store, loadedState);
            workbookFullName = book.FullName;
            // Writes the state file at once, so the new store holds the project before any edit.
            if (hasPendingChanges)
                Archive().SaveProject(State(), true);

            if (State().Snips.Count > 0) new SnipCellWriter(book.Application).RefreshWorkbookTags(book);
            MarkUnsaved();
        }

        private void Attach(ProjectFileStore store, ProjectState projectState) {
            SetArchive(store);
            SetState(projectState);
            Archive().SharedVaultPath = projectState.SharedVaultPath;
            Archive().IsReadOnly = false;
            var referenceDirectory = store.RootDirectory;
            var workingDirectory = WorkingDirectory();

            // The trailing separator stops a sibling such as WorkingDirectory plus "2" from
            // matching. Only folders inside WorkingDirectory are queued for deletion.
            if (referenceDirectory.StartsWith(
                    workingDirectory + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) {
                if (!temporaryDirectories.Contains(store.RootDirectory))
                    temporaryDirectories.Add(store.RootDirectory);
            }

            // From here on every store save, including those in SyncCellLinks and LoadArchive,
            // marks the project pending.
            Archive().Saved += OnArchiveChanged;
            SetMapper(new SnipMapper(store));
            SetWriter(new SnipEditor(store, new DateParser()));
            SetMatcher(new DocumentMatcher());
        }

        /// <summary>
        /// Clearing Saved makes Excel treat the workbook as modified and prompt on close. Read-only
        /// workbooks are left alone.
        /// </summary>
        public void MarkUnsaved() { if (hasPendingChanges && workbook != null && !workbook.ReadOnly) workbook.Saved = false; }

        public void Save(bool allowReadOnly) {
            if (State() == null) return;
            if (IsLocked()) throw new InvalidOperationException(StringTable.dam());
            // && binds before ||, so this throws when the workbook is read-only without
            // permission, or when its extension is unsupported in any case.
            if (workbook.ReadOnly && !allowReadOnly || !HasSupportedExtension(workbook)) throw new InvalidOperationException(StringTable.dan());
            // Runs before the pending check because a link change saves the store and raises
            // hasPendingChanges through the Saved event.
            SyncCellLinks();
            if (!hasPendingChanges) return;
            Archive().ForceSaveProject(State());

            if (!string.IsNullOrEmpty(State().SharedVaultPath))
                DocumentStore.CopyDocumentsToStore(State().SharedVaultPath, Archive(), State(), default);

            // The flag is cleared only after the workbook write succeeds.
            projectSource.Save(Archive(), State()
            ); hasPendingChanges = false;
        }

        /// <summary>
        /// Rebuilds CellLinks from the tags found on cells. Tags whose ids are not in State().Snips
        /// are ignored.
        /// </summary>
        public void SyncCellLinks() {
            if (State().Snips.Count == 0 && State().CellLinks.Count == 0) return;
            var links = new List<CellLinkRecord>();

            var snipIds = new HashSet<string>(State().Snips.Select(snip => snip.Id));
            var cellWriter = new SnipCellWriter(workbook.Application);
            ProofTracker.Invalidate(workbook);

            foreach (var cell in cellWriter.GetTaggedRanges(workbook)) {
                var cellSnipIds = cellWriter.GetTags(cell)
                    .Where(snipIds.Contains)
                    .ToList();

                if (cellSnipIds.Count == 0) continue;

                links.Add(new CellLinkRecord {
                    WorksheetCodeName = cell.Worksheet.CodeName,
                    WorksheetName = cell.Worksheet.Name,
                    CellAddress = cell.get_Address(false, false),
                    SnipIds = cellSnipIds
                });
            }

            // Stored links keep only ids that still exist and were not found on any cell in this
            // pass, and links left empty are dropped. Example: a stored link with [s1, s2] where
            // s1 is now tagged elsewhere survives as [s2].
            var linkedSnipIds = new HashSet<string>(links.SelectMany(link => link.SnipIds)); links.AddRange(State().CellLinks.Select(link => new CellLinkRecord { WorksheetName = link.WorksheetName, WorksheetCodeName = link.WorksheetCodeName, CellAddress = link.CellAddress, SnipIds = link.SnipIds.Where(id => snipIds.Contains(id) && !linkedSnipIds.Contains(id)).ToList() })
                .Where(link => link.SnipIds.Count > 0));

            // Sorting the keys makes the comparison ignore link order, but ids inside a link stay
            // in their listed order.
            Func<CellLinkRecord, string> linkKey = link =>
                link.WorksheetCodeName + StringTable.clo() + link.WorksheetName + StringTable.cme() +
                link.CellAddress + StringTable.clo() + string.Join(StringTable.ddf(), link.SnipIds);

            // When nothing changed it returns without saving, so no Saved event fires and nothing
            // becomes pending.
            if (links.Select(linkKey).OrderBy(key => key)
                .SequenceEqual(State().CellLinks.Select(linkKey)
                    .OrderBy(key => key))) return;

            // Snapshot for rollback. Each snip's location is held as a two-element array of
            // worksheet and address.
            var previousLinks = State().CellLinks;
            var previousLocations = State().Snips.ToDictionary(snip => snip.Id,
                snip => new[] { snip.WorksheetName, snip.CellAddress });

            State().CellLinks = links;

            var snipsById = State().Snips.ToDictionary(snip => snip.Id);
            var placedSnipIds = new HashSet<string>();

            // The first link naming a snip sets its location. Live-tag links come before stored
            // ones, so a tagged cell wins, and snips in no link keep their old location.
            foreach (var link in links) {
                foreach (var snipId in link.SnipIds) {
                    if (placedSnipIds.Add(snipId)) {
                        snipsById[snipId].WorksheetName = link.WorksheetName;
                        snipsById[snipId].CellAddress = link.CellAddress;
                    }
                }
            }

            try {
                Archive().SaveProject(State(), true);
            } catch {
                State().CellLinks = previousLinks;
                foreach (var snip in State().Snips) {
                    snip.WorksheetName = previousLocations[snip.Id][0];
                    snip.CellAddress = previousLocations[snip.Id][1];
                }

                throw;
            }
        }

        public void LoadArchive(string path) {
            ProjectState loadedState;
            using (Stream stream = File.OpenRead(path)) {
                loadedState = ProjectFileStore.ReadProjectState(stream);
            }

            var sourceDirectory = Path.GetDirectoryName(path);

            // When the file sits in a folder with this name, the side folders are looked for one
            // level up.
            if (Path.GetFileName(sourceDirectory) == StringTable.dao()) sourceDirectory = Path.GetDirectoryName(sourceDirectory);
            var store = new ProjectFileStore(Path.Combine(WorkingDirectory(), Guid.NewGuid().ToString(StringTable.dak())));
            foreach (var folder in new[] { StringTable.dap(), StringTable.daq() }) {
                if (Directory.Exists(Path.Combine(sourceDirectory, folder))) CopyDirectory(Path.Combine(sourceDirectory, folder), Path.Combine(store.RootDirectory, folder));
            }

            // The state file must exist before LoadProject reads it from the new store. The state
            // is bound to the current workbook path, which needs Open to have run.
            ProjectFileStore.WriteFileAtomically(store.StateFilePath, ProjectFileStore.SerializeProjectState(loadedState));
            Attach(store, store.LoadProject(workbook.FullName));
            Archive().SaveProject(State(), true);
            MarkUnsaved();
        }

        /// <summary>
        /// true leaves the flag as it is, so this can only raise it.
        /// </summary>
        public void MarkPending(bool saved) { if (!saved) hasPendingChanges = true; }

        public void ImportFromVault(string vaultPath) {
            var store = new ProjectFileStore(Path.Combine(WorkingDirectory(), Guid.NewGuid().ToString(StringTable.dak())));
            var importedState = ProjectArchive.LoadArchive(vaultPath, store, CancellationToken.None);
            // The imported project is bound to this workbook and its vault path replaced with a
            // fixed value.
            importedState.SharedVaultPath = StringTable.ckp();
            importedState.WorkbookPath = workbook.FullName;
            Attach(store, importedState);
            Archive().SaveProject(importedState, true);
            MarkUnsaved();
        }

        /// <summary>
        /// Recursive copy. Existing target files make File.Copy throw because overwrite is false,
        /// and reparse-point folders are skipped so links are not followed.
        /// </summary>
        private static void CopyDirectory(string source, string target) {
            Directory.CreateDirectory(target);

            foreach (var file in Directory.GetFiles(source)) {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), false);
            }

            foreach (var directory in Directory.GetDirectories(source)) {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) {
                    continue;
                }

                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Parts store first, then the temporary folders. IO and access errors on one folder are
        /// traced and the loop goes on, leaving that folder on disk; other exceptions propagate.
        /// </summary>
        public void Dispose() {
            partStore?.Dispose();
            foreach (var directory in temporaryDirectories) {
                try {
                    if (Directory.Exists(directory)) Directory.Delete(directory, true);
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    System.Diagnostics.Trace.WriteLine(StringTable.dar() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Store roots inside WorkingDirectory, added by Attach without duplicates.
        /// </summary>
        private readonly List<string> temporaryDirectories = new List<string>();

        private void OnArchiveChanged() => hasPendingChanges = true;
    }
}
