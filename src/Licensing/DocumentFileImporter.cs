/*
 * Imports a file into a project as a document record and deduplicates by the SHA-256 of its
 * content. If a record with that hash already exists, its import time and categories are updated
 * and its stored copy is restored if it is missing. Otherwise the file is copied into the store's
 * working directory under a new GUID name, recorded and audited. When saving is requested and
 * fails, the in-memory changes are undone and the exception is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Zendabex.Core.Models;
using App.Strings;

namespace Licensing {
    public sealed class DocumentFileImporter {
        /// <summary>
        /// Allowlist that both ImportDocument and IsSupportedExtension compare against the
        /// lowercased result of Path.GetExtension.
        /// </summary>
        private static readonly string[] SupportedExtensions = new[] { StringTable.GetString21(), StringTable.GetString22(), StringTable.GetString23(), StringTable.GetString24(), StringTable.GetString25(), StringTable.GetString26(), StringTable.GetString27() };
        private readonly ProjectFileStore store;

        public DocumentFileImporter(ProjectFileStore store) { this.store = store ?? throw new ArgumentNullException(StringTable.GetString13()); }

        public DocumentRecord ImportDocument(ProjectState project, string filePath, string actor, string category = null, bool save = true, string originalSourceName = null, string originalSourceHash = null) {
            if (project == null) {
                throw new ArgumentNullException(StringTable.GetString14());
            }

            if (!File.Exists(filePath)) {
                throw new FileNotFoundException(StringTable.GetString15(), filePath);
            }

            // Lowercasing lets an upper-case extension such as .TXT match the same entry as .txt.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (!SupportedExtensions.Contains(ext)) {
                throw new NotSupportedException(StringTable.GetString16());
            }

            // The hash covers only the bytes, so the same content under another name or path
            // resolves to the existing record.
            var hash = ComputeSha256(filePath);
            var existing = project.Documents.FirstOrDefault(d => d.Sha256 == hash);
            if (existing != null) {
                // Re-copies the incoming file only if the stored copy is gone; with overwrite
                // false an existing file is never replaced.
                var sourcePath = store.EnsureDocumentFile(existing);
                if (!File.Exists(sourcePath)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(sourcePath));
                    File.Copy(filePath, sourcePath, overwrite: false);
                }

                // Snapshot taken before mutation so the catch can restore the record exactly; the
                // category list is copied, not referenced.
                var previousUtc = existing.LastImportedAtUtc;
                var previousCategories = existing.Categories.ToList();
                existing.LastImportedAtUtc = DateTime.UtcNow;
                AddCategory(existing, category);
                try {
                    if (save) {
                        store.SaveProject(project, true);
                    }
                } catch {
                    existing.LastImportedAtUtc = previousUtc;
                    existing.Categories = previousCategories;
                    throw;
                }

                return existing;
            }

            // New-document path: the copy is made before the record exists, and a copy failure
            // throws before the project is touched.
            Directory.CreateDirectory(store.WorkingDirectory);
            var id = Guid.NewGuid().ToString(StringTable.GetString11());
            var fileName = id + ext;
            var relativePath = Path.Combine(StringTable.GetString17(), fileName);
            var absolutePath = Path.Combine(store.WorkingDirectory, fileName);
            File.Copy(filePath, absolutePath, overwrite: false);

            // AddedAtUtc and LastImportedAtUtc read the clock separately, so they can differ by a
            // few ticks.
            var record = new DocumentRecord {
                Id = id,
                OriginalName = Path.GetFileName(filePath),
                RelativePath = relativePath,
                Sha256 = hash,
                ByteLength = new FileInfo(absolutePath).Length,
                LastImportedAtUtc = DateTime.UtcNow,
                OriginalSourceName = originalSourceName ?? string.Empty,
                OriginalSourceHash = originalSourceHash ?? string.Empty,
                AddedAtUtc = DateTime.UtcNow
            };

            AddCategory(record, category);
            project.Documents.Add(record);
            // The audit entry is appended last, which lets the rollback drop it by removing the
            // final element.
            project.AuditTrail.Add(new AuditEventRecord {
                Actor = actor ?? string.Empty,
                Action = StringTable.GetString18(),
                EntityType = StringTable.GetString19(),
                EntityId = record.Id,
                Details = record.OriginalName
            });
            try {
                if (save) {
                    store.SaveProject(project, true);
                }
            } catch {
                // Undoes every in-memory and disk change made above before rethrowing.
                project.Documents.Remove(record);
                project.AuditTrail.RemoveAt(project.AuditTrail.Count - 1);
                File.Delete(absolutePath);
                throw;
            }

            return record;
        }

        /// <summary>
        /// Same extension check as ImportDocument, but the file does not have to exist.
        /// </summary>
        public static bool IsSupportedExtension(string path) => SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

        public static void AddCategory(DocumentRecord record, string category) {
            // Ignores null or blank input and compares trimmed text case-insensitively, so " Tax "
            // is not added beside "tax", while a new entry keeps its own casing.
            if (!string.IsNullOrWhiteSpace(category) && !record.Categories.Contains(category.Trim(), StringComparer.OrdinalIgnoreCase)) {
                record.Categories.Add(category.Trim());
            }
        }

        public static string ComputeSha256(string path) {
            // Hashes the file as a stream, so the whole file is never held in memory;
            // BitConverter.ToString gives upper-case hex pairs.
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringTable.GetString20(), string.Empty);
            }
        }
    }
}
