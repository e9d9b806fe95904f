/*
 * Handles five jobs: resolving which snips a worksheet cell links to, picking the last of an
 * ordered set of snips that belongs to an existing document, tracking a name with a change
 * counter, editing PDF comments on documents, and importing files into a project in batches. The
 * comment and import paths change the in-memory ProjectState first and then call
 * ProjectFileStore.SaveProject. If that save throws, they restore the earlier state before
 * rethrowing, so memory matches what was last persisted. Import keeps a snapshot of the last saved
 * state so it can roll back to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Zendabex.Core.Models;

namespace Licensing {
  public static class SnipLinkResolver {
    /// <summary>
    /// Prefers links whose worksheet code name and address both match. Only when none do, it falls
    /// back to links matched by worksheet name, and then only where the caller or the link has no
    /// code name. The result keeps only ids of snips that still exist, with duplicates removed, in
    /// first-seen order.
    /// </summary>
    public static IReadOnlyList<string> FindLinkedSnipIds ( ProjectState state,
      string worksheetCodeName, string worksheetName,
      string cellAddress ) {
      // A null state or blank address yields an empty array rather than an exception.
      if (state == null ||
          string.IsNullOrWhiteSpace(cellAddress)) {
        return new string[0];
      }

      var normalizedAddress = NormalizeAddress(cellAddress);
      // Ordinal set of live snip ids, used at the end to drop links that point at snips no longer
      // in the project.
      var snipIDs = new HashSet<string>((state.Snips ??
                                         new List<SnipRecord>()).Where(
        s => s != null &&
             !string.IsNullOrWhiteSpace(s.Id)).Select(
        s => s.Id), StringComparer.Ordinal);
      var cellLinks = state.CellLinks ?? new List<CellLinkRecord>();
      // With no code name from the caller, the strict list is empty, so the name-based fallback
      // always decides.
      var strictLinks =
        string.IsNullOrWhiteSpace(worksheetCodeName)
          ? new List<CellLinkRecord>()
          : cellLinks.Where(
            l => !string.IsNullOrWhiteSpace(l.WorksheetCodeName) &&
                 string.Equals(l.WorksheetCodeName, worksheetCodeName,
                   StringComparison.OrdinalIgnoreCase) &&
                 NormalizeAddress(l.CellAddress) == normalizedAddress).ToList();
      // Example: the caller passes code name "Sheet1" and name "Data". A link with no code name,
      // name "data" and address "$B$2" matches a request for "b2". A link carrying any other code
      // name can never match here.
      var candidates = strictLinks.Count > 0
        ? strictLinks
        : cellLinks.Where(
          l => (string.IsNullOrWhiteSpace(
                  worksheetCodeName) ||
                string.IsNullOrWhiteSpace(
                  l.WorksheetCodeName)) &&
               string.Equals(l.WorksheetName ?? string.Empty,
                 worksheetName ?? string.Empty,
                 StringComparison.OrdinalIgnoreCase) &&
               NormalizeAddress(l.CellAddress) == normalizedAddress).ToList();

      return candidates.SelectMany(
        l => l.SnipIds ?? new List<string>()).Where(
        snipIDs.Contains).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Strips "$", trims and upper-cases, so "$a$1 " becomes "A1". Null becomes an empty string.
    /// </summary>
    private static string NormalizeAddress ( string address ) {
      return (address ?? string.Empty).Replace("$", string.Empty).Trim()
        .ToUpperInvariant();
    }
  }

  public static class SnipLookup {
    /// <summary>
    /// Takes the last id in the given order whose snip belongs to a document still in
    /// state.Documents. The predicate runs only on that one id, and the method returns false when
    /// no id qualifies.
    /// </summary>
    public static bool MatchesLastSnip ( ProjectState state,
      IEnumerable<string> orderedSnipIDs, Func<string, bool> predicate ) {
      var documentSnipIDs =
        new HashSet<string>(state.Snips.Where(
          snip => state.Documents.Any(
            document => document.Id == snip.DocumentId)).Select(
          snip => snip.Id));
      var snipID =
        orderedSnipIDs.LastOrDefault(documentSnipIDs.Contains);
      return snipID != null && predicate(snipID);
    }
  }

  /// <summary>
  /// Holds a current name and a counter that increases by one on each effective change. A null name
  /// is stored as empty.
  /// </summary>
  public sealed class VersionedText {
    private string assignedCodeName;
    private string assignedName;
    private long version;
    private string currentName = string.Empty;

    public string GetName ( ) { return currentName; }

    private void SetName ( string value ) { currentName = value; }

    public long GetVersion ( ) { return version; }

    private void SetVersion ( long value ) { version = value; }

    public void Assign ( string codeName, string name ) {
      name = name ?? string.Empty;
      // Compares against the last assigned pair, not the current name. After Assign("A","x") then
      // Rename("y"), calling Assign("A","x") again returns early and the name stays "y".
      if (codeName == assignedCodeName && name == assignedName) {
        return;
      }

      assignedCodeName = codeName;
      assignedName = name;
      SetName(name);
      SetVersion(GetVersion() + 1);
    }

    public void Rename ( string name ) {
      name = name ?? string.Empty;
      // Rename checks only the current name, so renaming to the same text leaves the version
      // unchanged.
      if (GetName() == name) {
        return;
      }

      SetName(name);
      SetVersion(GetVersion() + 1);
    }
  }

  public sealed class CommentService {
    private readonly ProjectFileStore store;
    public CommentService ( ProjectFileStore store ) { this.store = store; }

    /// <summary>
    /// Adds a comment when commentId is null, appending it under a new GUID in "N" format.
    /// Otherwise it replaces the existing comment in place and throws if that comment is absent.
    /// The page must be at least 1, and the upper bound applies only when PageCount is known (above
    /// 0). Text length is checked before trimming. Font size must be 6 to 72 inclusive.
    /// </summary>
    public DocumentComment AddComment ( ProjectState state, string documentId,
      int pageNumber, NormalizedRect anchor, string text,
      string commentId = null, double fontSize = 16 ) {
      var document = state.Documents.First(
        d => d.Id == documentId);
      if (pageNumber < 1 ||
          document.PageCount > 0 && pageNumber > document.PageCount) {
        throw new ArgumentOutOfRangeException(nameof(pageNumber));
      }

      if (anchor == null ||
          string.IsNullOrWhiteSpace(text) || text.Length > 2000) {
        throw new ArgumentException("PDF comments require 1 to 2000 characters of text.");
      }

      if (double.IsNaN(fontSize) || fontSize < 6 || fontSize > 72) {
        throw new ArgumentOutOfRangeException(nameof(fontSize),
          "PDF comment font size must be from 6 through 72 points.");
      }

      var previous = document.Comments.FirstOrDefault(
        c => c.Id == commentId);
      if (commentId != null && previous == null) {
        throw new InvalidOperationException("The PDF comment to update does not exist.");
      }

      var comment = new DocumentComment {
        Id = commentId ?? Guid.NewGuid().ToString("N"),
        PageNumber = pageNumber, X = anchor.Left, Y = anchor.Top,
        Width = anchor.Width, Height = anchor.Height,
        Text = text.Trim(), FontSize = fontSize
      };
      // New comments go at the end, and updates keep their original position.
      var index = previous == null
        ? document.Comments.Count
        : document.Comments.IndexOf(previous);
      if (previous != null) {
        document.Comments.RemoveAt(index);
      }

      document.Comments.Insert(index, comment);
      // If saving fails, the inserted comment is taken out and the previous one restored at the
      // same index, then the error is rethrown.
      try {
        store.SaveProject(state, true);
      } catch {
        document.Comments.RemoveAt(index);
        if (previous != null) {
          document.Comments.Insert(index, previous);
        }

        throw;
      }

      return comment;
    }

    /// <summary>
    /// First throws if the document or comment is missing. On a save failure the comment goes back
    /// to its original index.
    /// </summary>
    public void RemoveComment ( ProjectState state, string documentId,
      string commentId ) {
      var document = state.Documents.First(
        d => d.Id == documentId);
      var removed = document.Comments.First(
        c => c.Id == commentId);
      var index = document.Comments.IndexOf(removed);
      document.Comments.RemoveAt(index);
      try {
        store.SaveProject(state, true);
      } catch {
        document.Comments.Insert(index, removed);
        throw;
      }
    }
  }

  /// <summary>
  /// Setters are internal, so only this assembly fills it in. GetErrors returns the live list.
  /// </summary>
  public sealed class ImportResult {
    private int processedCount;
    private string lastDocumentId;
    private bool cancelled;
    private readonly List<string> errors = new List<string>();

    public int GetProcessedCount ( ) { return processedCount; }

    internal void SetProcessedCount ( int value ) { processedCount = value; }

    public string GetLastDocumentId ( ) { return lastDocumentId; }

    internal void SetLastDocumentId ( string value ) { lastDocumentId = value; }

    public bool IsCancelled ( ) { return cancelled; }

    internal void SetCancelled ( bool value ) { cancelled = value; }

    public List<string> GetErrors ( ) { return errors; }
  }

  public static class DocumentImporter {
    /// <summary>
    /// For each file, progress is reported first with the count imported so far and the file name.
    /// Import failures other than cancellation are recorded as "name: message" and the loop
    /// continues. Cancellation stops the loop and marks the result as cancelled.
    /// </summary>
    public static ImportResult ImportDocuments ( ProjectFileStore store, ProjectState state,
      IEnumerable<string> sourceFiles,
      Func<string, DocumentRecord> importFile,
      Action<int, string> progress,
      CancellationToken cancellationToken ) {
      var result = new ImportResult();
      var saved = new ProjectSnapshot(state);
      var pending = 0;
      // Does nothing when no import is pending. A failed save resets the counter, restores the
      // last snapshot and rethrows. A successful save takes a new snapshot.
      Action save = delegate {
        if (pending == 0) {
          return;
        }

        try {
          store.SaveProject(state, true);
        } catch {
          pending = 0; saved.WriteBack(state); throw;
        }

        pending = 0;
        saved = new ProjectSnapshot(state);
      };
      try {
        foreach (var source in sourceFiles) {
          cancellationToken.ThrowIfCancellationRequested();
          if (progress != null) {
            progress(result.GetProcessedCount(), Path.GetFileName(source));
          }

          try {
            var document = importFile(source);
            result.SetLastDocumentId(document.Id); result.SetProcessedCount(result.GetProcessedCount() + 1);
            pending = pending + 1;
          } catch (OperationCanceledException) {
            throw;
          } catch (Exception exception) {
            result.GetErrors().Add(Path.GetFileName(source) + ": " +
                            exception.Message);
          }
          // Saves every 25 successful imports. A read-only store gets only the final save in the
          // finally block.
          if (pending >= 25 && !store.IsReadOnly) {
            save();
          }
        }
      } catch (OperationCanceledException) {
        result.SetCancelled(true);
      } finally {
        // This runs even after cancellation or an unexpected error. If it throws, that exception
        // leaves the method instead of the result.
        save();
      }

      return result;
    }

    /// <summary>
    /// Copies the document and audit lists, plus each document's LastImportedAtUtc and a copy of
    /// its categories. These fields sit on shared records, so they must be restored individually.
    /// </summary>
    private sealed class ProjectSnapshot {
      private readonly List<DocumentRecord> documents;
      private readonly List<AuditEventRecord> auditTrail;
      private readonly List<Tuple<DocumentRecord, DateTime, List<string>>>
        stamps;

      public ProjectSnapshot ( ProjectState state ) {
        documents = state.Documents.ToList();
        auditTrail = state.AuditTrail.ToList();
        stamps = documents.Select(
          d => Tuple.Create(d, d.LastImportedAtUtc,
            d.Categories.ToList())).ToList();
      }

      /// <summary>
      /// Replacing the lists wholesale discards documents added after the snapshot. Stamps are
      /// restored only on records that existed when it was taken.
      /// </summary>
      public void WriteBack ( ProjectState state ) {
        state.Documents = documents; state.AuditTrail = auditTrail;
        foreach (var saved in stamps) {
          saved.Item1.LastImportedAtUtc = saved.Item2;
          saved.Item1.Categories = saved.Item3;
        }
      }
    }
  }
}
