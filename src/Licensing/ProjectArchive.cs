/*
 * Writes a project to a zip package and reads one back into an empty workspace. SaveArchive writes
 * the serialized project state as one entry, then each document under its relative path, plus its
 * index file when present, all stored uncompressed. It writes into a temporary zip that replaces
 * the destination only after the archive is closed. LoadArchive limits the entry count and total
 * declared size, then extracts every entry through CombineSafePath, holding each byte count to
 * that entry's declared length. It then loads the project from the extracted state file, checks
 * each document, and requires every snip to name a listed document.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Zendabex.Core.Models;
using App.Strings;
using System.Threading;
using Zendabex.Core.Services;

namespace Licensing;

public static class ProjectArchive
{
    public static void SaveArchive(ProjectFileStore paths, ProjectState project, string destinationPath, CancellationToken cancellationToken)
    {
        // Writing to a GUID-suffixed temporary file means a cancelled or failed save never touches
        // an existing package at destinationPath.
        var tempDestination = destinationPath + StringTable.GetString51() + Guid.NewGuid().ToString("N") + ".zip";
        try
        {
            using (var archive = ZipFile.Open(tempDestination, ZipArchiveMode.Create))
            {
                using (var entryStream = archive.CreateEntry(StringTable.GetString84()).Open())
                {
                    var bytes = ProjectFileStore.SerializeProjectState(project);
                    entryStream.Write(bytes, 0, bytes.Length);
                }

                foreach (var doc in project.Documents)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var src = paths.EnsureDocumentFile(doc);
                    ProjectFileStore.VerifyChecksum(doc, src);
                    // Backslashes become forward slashes because zip entry names use '/' as the
                    // separator.
                    archive.CreateEntryFromFile(src, doc.RelativePath.Replace('\\', '/'), CompressionLevel.NoCompression);
                    // The index file is added only when the document has an index key and the
                    // resolved file exists; otherwise the document is packaged alone.
                    if (!string.IsNullOrEmpty(doc.IndexKey) && File.Exists(paths.EnsureFilePath(doc.IndexKey)))
                        archive.CreateEntryFromFile(paths.EnsureFilePath(doc.IndexKey), StringTable.GetString55() + doc.IndexKey + StringTable.GetString56(), CompressionLevel.NoCompression);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // File.Replace keeps the previous package as "<destination>.backup". Move is used when
            // there is nothing to replace.
            if (File.Exists(destinationPath)) File.Replace(tempDestination, destinationPath, destinationPath + ".backup");
            else File.Move(tempDestination, destinationPath);
        }
        finally
        {
            // Runs on every path; after Replace or Move succeeds the temporary file no longer
            // exists, so only leftovers are removed.
            if (File.Exists(tempDestination)) File.Delete(tempDestination);
        }
    }

    public static ProjectState LoadArchive(string sourcePath, ProjectFileStore paths, CancellationToken cancellationToken)
    {
        // Each file is created with FileMode.CreateNew, so a non-empty workspace is refused here
        // rather than part-way through extraction.
        if (Directory.Exists(paths.RootDirectory) && Directory.EnumerateFileSystemEntries(paths.RootDirectory).Any())
            throw new IOException("Import package requires an empty project workspace.");

        const int MaxPackageEntries = 100000;
        const long MaxPackageBytes = 16L * 1024 * 1024 * 1024; // 16 GiB total uncompressed
        using (var archive = ZipFile.OpenRead(sourcePath))
        {
            // These limits use sizes declared in the central directory and are checked before
            // anything is written. For example, 100,001 entries, or entries summing to 17 GiB, are
            // refused.
            if (archive.Entries.Count > MaxPackageEntries ||
                archive.Entries.Sum(e => e.Length) > MaxPackageBytes)
                throw new InvalidDataException("Package is too large to import safely.");

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every entry name, directory entries included, goes through CombineSafePath
                // before anything is skipped or written.
                var absolutePath = PortableProjectStore.CombineSafePath(paths.RootDirectory, entry.FullName);
                // Entries with an empty Name are directory entries, whose names end in '/'. Their
                // folders are created below as files need them.
                if (string.IsNullOrEmpty(entry.Name)) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
                using (var stream = entry.Open())
                using (var writeStream = new FileStream(absolutePath, FileMode.CreateNew, FileAccess.Write))
                {
                    // Extract at most the entry's declared length: a forged central directory can
                    // understate the size, and an unbounded copy would fill the disk.
                    var buffer = new byte[81920];
                    long written = 0; int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        written += read;
                        if (written > entry.Length)
                            throw new InvalidDataException("Package entry exceeded its declared size.");
                        writeStream.Write(buffer, 0, read);
                    }
                    // A stream that ends early is refused too, so each extracted file matches its
                    // declared length exactly.
                    if (written != entry.Length)
                        throw new InvalidDataException("Package entry was shorter than its declared size.");
                }
            }
        }

        if (!File.Exists(paths.StateFilePath))
            throw new InvalidDataException("Project JSON file was not found in the package.");

        // The project is read from the state file that extraction just placed at StateFilePath.
        var imported = paths.LoadProject(null);
        foreach (var doc in imported.Documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each document's extracted file is passed to VerifyChecksum, so the archive's content
            // is checked against the loaded records.
            ProjectFileStore.VerifyChecksum(doc, paths.GetDocumentPath(doc));
        }

        foreach (var snip in imported.Snips)
        {
            // A snip whose DocumentId matches no imported document aborts the import rather than
            // loading a dangling reference.
            if (!imported.Documents.Any(d => d.Id == snip.DocumentId))
                throw new InvalidDataException("Package snip references a missing document.");
        }

        return imported;
    }
}
