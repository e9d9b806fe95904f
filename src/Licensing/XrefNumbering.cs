/*
 * Chooses and records cross-reference numbers from 1 to 99,999 for each reference text in a
 * project, and builds labels and file names. Numbers count as used when they appear in
 * project.XrefReservations under the trimmed reference, compared case-insensitively. When
 * SharedVaultPath is set, numbers recorded as files through DocumentStore also count as used. Both
 * reserve methods validate their input and write the shared reservation file first. Only then do
 * they add to the project list and set the document's TestReference and ReferenceNumber, so a
 * rejected shared write leaves the project and the document unchanged.
 */
using System;
using System.Linq;
using Zendabex.Core.Models;
using App.Strings;

namespace Licensing;

public static class XrefNumbering
{
    /// <summary>Builds the reference label, prefixed with the document's test reference when one is set.</summary>
    public static string BuildReferenceLabel(DocumentRecord document, SnipRecord snip)
        => (string.IsNullOrWhiteSpace(document.TestReference) ? StringTable.GetString4() : document.TestReference + '-') + snip.WorksheetName + StringTable.GetString121() + snip.CellAddress;

    /// <summary>Returns the lowest unused number for the specified reference within this project.</summary>
    public static int GetFirstAvailableNumber(ProjectState project, string reference)
        => GetAvailableNumbers(project, reference).First();

    public static System.Collections.Generic.IEnumerable<int> GetAvailableNumbers(ProjectState project, string reference)
    {
        const int MaxReferenceNumber = 99999;
        // For example, with reservations {1, 2, 4} for this reference, the sequence yields 3, 5, 6
        // and so on. GetFirstAvailableNumber takes 3, and its First call throws
        // InvalidOperationException when all 99,999 are used.
        var localUsed = new System.Collections.Generic.HashSet<int>(project.XrefReservations
            .Where(x => string.Equals(x.Reference, reference.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Number));
        if (!string.IsNullOrEmpty(project.SharedVaultPath))
            localUsed.UnionWith(DocumentStore.GetReservedNumbers(project.SharedVaultPath, project.ProjectId, reference));
        // The range is lazy, so callers taking only the first value stop early instead of scanning
        // all 99,999 numbers.
        return Enumerable.Range(1, MaxReferenceNumber).Where(n => !localUsed.Contains(n));
    }

    public static bool IsNumberReserved(ProjectState project, string reference, int number)
        => project.XrefReservations.Any(x => x.Number == number && string.Equals(x.Reference, reference.Trim(), StringComparison.OrdinalIgnoreCase));

    public static void ReserveReference(ProjectState project, DocumentRecord document, string reference, int number)
    {
        // A null reference becomes empty and then fails the length check below.
        reference = (reference ?? string.Empty).Trim();
        // The upper bound of 99,999 matches the five-digit zero-padded names that WriteReservation
        // gives reservation files.
        if (reference.Length == 0 || reference.Length > 80 || number < 1 || number > 99999)
            throw new ArgumentException("A 1-99,999 number and ASCII Xref reference (1-80 characters) are required.");
        if (IsNumberReserved(project, reference, number))
            throw new InvalidOperationException("That Xref number is already reserved by this project or by the shared reservation folder.");

        // The shared claim happens before the in-memory add, so an IOException from
        // WriteReservation leaves the project's list unchanged.
        if (!string.IsNullOrEmpty(project.SharedVaultPath))
            DocumentStore.WriteReservation(project.SharedVaultPath, project.ProjectId, reference, number, document.Id);
        project.XrefReservations.Add(new XrefReservation { Reference = reference, Number = number, DocumentId = document.Id });
        document.TestReference = reference;
        document.ReferenceNumber = number;
    }

    /// <summary>
    /// Returns, in ascending order, the unused numbers for a reference together with the numbers
    /// already reserved for that reference by <paramref name="documentId"/>.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<int> GetReservedNumbersForDocument(ProjectState project, string reference, string documentId)
        => GetAvailableNumbers(project, reference)
            .Concat(project.XrefReservations
                .Where(x => x.DocumentId == documentId && string.Equals(x.Reference, reference.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Number))
            .Distinct()
            .OrderBy(n => n);

    /// <summary>Reserves a number for one document; a reservation that this document already
    /// holds for the same number and reference is reused instead of added again.</summary>
    public static void ReserveReferenceIfUnused(ProjectState project, DocumentRecord document, string reference, int number)
    {
        reference = (reference ?? string.Empty).Trim();
        if (reference.Length == 0 || reference.Length > 80 || number < 1 || number > 99999)
            throw new ArgumentException("A 1-99,999 number and ASCII Xref reference (1-80 characters) are required.");

        // The reference was already trimmed above, so it is compared directly here.
        var collisions = project.XrefReservations.Where(x => x.Number == number && string.Equals(x.Reference, reference, StringComparison.OrdinalIgnoreCase)).ToList();
        // If document A holds the number, a call for document B throws, while a repeat call for A
        // goes on to reuse A's reservation.
        if (collisions.Any(c => c.DocumentId != document.Id))
            throw new InvalidOperationException("That Xref number is already reserved by a different document in this project or by the shared reservation folder.");

        if (!string.IsNullOrEmpty(project.SharedVaultPath))
            DocumentStore.WriteReservation(project.SharedVaultPath, project.ProjectId, reference, number, document.Id);
        // A reservation is added only when none matched, so a repeated call does not create a
        // duplicate entry.
        if (collisions.Count == 0)
            project.XrefReservations.Add(new XrefReservation { Reference = reference, Number = number, DocumentId = document.Id });

        document.TestReference = reference;
        document.ReferenceNumber = number;
    }

    /// <summary>
    /// Replaces control and invalid characters with '_', trims trailing dots and limits the result
    /// to 180 characters.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        // Characters below space, and any character in the string table's set, become '_'. A null
        // name is treated as "Document".
        var chars = (name ?? "Document").Select(c => c < ' ' || StringTable.GetString183().Contains(c) ? '_' : c).ToArray();
        var result = new string(chars).Trim().TrimEnd('.');
        // For example, "..." trims to empty and returns "Document", while a 200-character result
        // is cut to its first 180 characters.
        return result.Length > 0 && result.Length <= 180 ? result : (result.Length == 0 ? "Document" : result.Substring(0, 180));
    }
}
