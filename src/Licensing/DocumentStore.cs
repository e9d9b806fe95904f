/*
 * Copies a project's documents into a store under a root folder, naming each stored file by the
 * document's upper-case SHA-256 hex, and keeps Xref number reservations as files in a shared
 * folder. CopyDocumentsToStore resolves each target through GetDocumentPath. A file that is
 * already there is passed to VerifyChecksum. Otherwise the source is streamed into a uniquely
 * named temporary file, which is checked and then moved into place. Reservations live in a
 * directory named by hashing the project id and the normalised reference. WriteReservation creates
 * one numbered file per claim, and GetReservedNumbers reads the numbers back from the file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Zendabex.Core.Models;
using App.Strings;

namespace Licensing;

public static class DocumentStore
{
    public static string GetDocumentPath(string storeRoot, DocumentRecord document)
    {
        // The hash must be exactly 64 hex characters before it becomes part of a path, so the
        // record cannot put a separator or a dot segment into Path.Combine.
        if (document.Sha256 == null || document.Sha256.Length != 64 || document.Sha256.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException(StringTable.GetString112());
        // Upper-casing makes lower- and upper-case spellings of the same hash resolve to one file.
        return Path.Combine(storeRoot, StringTable.GetString113(), document.Sha256.ToUpperInvariant() + StringTable.GetString114());
    }

    public static void CopyDocumentsToStore(string storeRoot, ProjectFileStore paths, ProjectState project, CancellationToken cancellationToken = default)
    {
        // The store folder is created once, before the loop, so each File.Create below has a
        // parent directory.
        Directory.CreateDirectory(Path.Combine(storeRoot, StringTable.GetString113()));
        foreach (var doc in project.Documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = GetDocumentPath(storeRoot, doc);
            // A file already at this path carries the same hash in its name, so it is checked
            // instead of copied again.
            if (File.Exists(target))
            {
                ProjectFileStore.VerifyChecksum(doc, target);
                continue;
            }

            var src = paths.EnsureDocumentFile(doc);
            ProjectFileStore.VerifyChecksum(doc, src);
            // The GUID gives each attempt its own temporary name, so two copies of the same
            // document never write to one file.
            var tempTarget = target + StringTable.GetString51() + Guid.NewGuid().ToString("N") + ".zip";
            try
            {
                using (var readStream = File.OpenRead(src))
                using (var writeStream = File.Create(tempTarget))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = readStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked between 81,920-byte chunks, so a large copy can
                        // stop part-way; the finally block then removes the partial file.
                        cancellationToken.ThrowIfCancellationRequested();
                        writeStream.Write(buffer, 0, read);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The copy is checked before it becomes visible under its final name.
                ProjectFileStore.VerifyChecksum(doc, tempTarget);
                try
                {
                    File.Move(tempTarget, target);
                }
                catch (IOException)
                {
                    // If the move failed but the target now exists, a concurrent copy won the race
                    // and its file is checked instead; otherwise the error is rethrown.
                    if (!File.Exists(target)) throw;
                    ProjectFileStore.VerifyChecksum(doc, target);
                }
            }
            finally
            {
                // After a successful move the temporary file is gone, so this deletes only what a
                // failed or cancelled copy left behind.
                if (File.Exists(tempTarget)) File.Delete(tempTarget);
            }
        }
    }

    private static string ReservationDirectory(string sharedRoot, string projectId, string reference)
    {
        using (var sha = SHA256.Create())
        {
            // The NUL separator keeps project "ab" with reference "C" apart from project "a" with
            // reference "BC". Trimming and upper-casing make " abc" and "ABC" share one directory.
            var key = projectId + '\0' + reference.Trim().ToUpperInvariant();
            // BitConverter yields dash-separated byte pairs; removing the dashes leaves 64
            // upper-case hex characters.
            var hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "");
            return Path.Combine(sharedRoot, ".xref-reservations", hex);
        }
    }

    public static IEnumerable<int> GetReservedNumbers(string sharedRoot, string projectId, string reference)
    {
        var dir = ReservationDirectory(sharedRoot, projectId, reference);
        if (!Directory.Exists(dir)) return Array.Empty<int>();
        // For example, "00042.reservation" yields 42. Names that do not parse map to 0 and are
        // filtered out along with other non-positive values.
        return Directory.GetFiles(dir, "*.reservation").Select(f =>
        {
            return int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0;
        }).Where(n => n > 0).ToArray();
    }

    public static void WriteReservation(string sharedRoot, string projectId, string reference, int number, string documentId)
    {
        var dir = ReservationDirectory(sharedRoot, projectId, reference);
        Directory.CreateDirectory(dir);
        // Five-digit zero padding turns 42 into "00042.reservation", which GetReservedNumbers
        // parses back to 42.
        var path = Path.Combine(dir, number.ToString("00000") + ".reservation");
        try
        {
            // FileMode.CreateNew fails when the file exists, so creating the file is the claim on
            // the number.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(documentId);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) also flushes operating-system buffers to disk before the claim is
                // treated as written.
                stream.Flush(true);
            }
        }
        catch (IOException)
        {
            // A clash is accepted only when the existing file holds this same document id, so
            // reserving the same number again for the same document succeeds.
            if (!File.Exists(path) || File.ReadAllText(path) != documentId)
                throw new IOException("The Git-backed reservation ledger rejected the selected Cross Reference No.");
        }
    }
}
