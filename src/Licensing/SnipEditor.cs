/*
 * Creates, edits, reviews and removes snip records in a ProjectState, and saves every change
 * through ProjectFileStore.SaveProject. Each method that changes the project first captures the
 * values it will change. It then applies the change and an audit event in memory and saves. If
 * anything throws, it restores the captured values, takes the audit event back out and rethrows.
 * CreateSnip only builds a record; AddSnips attaches it and saves it. For Text snips, DateParser
 * infers the real type from the raw text, and it produces the normalized workbook value for every
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendabex.Core.Models;

namespace Licensing;

public sealed class SnipEditor
{
    private readonly ProjectFileStore _storageService;
    private readonly DateParser _extractionService;

    /// <summary>
    /// Both dependencies are required, so a null one fails here at construction rather than on the
    /// first save or extraction.
    /// </summary>
    public SnipEditor(ProjectFileStore storageService, DateParser extractionService)
    {
        _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
        _extractionService = extractionService ?? throw new ArgumentNullException(nameof(extractionService));
    }

    public SnipRecord CreateSnip(ProjectState project, string documentId, int pageNumber, NormalizedRect rect, SnipType type, string rawText,
        string worksheetName, string cellAddress, string preparedBy)
    {
        if (project is null)
        {
            throw new ArgumentNullException(nameof(project));
        }

        if (rect is null)
        {
            throw new ArgumentNullException(nameof(rect));
        }

        // The document is matched by exact Id, and an unknown id throws InvalidOperationException.
        // This check runs before the page checks, so a missing document is reported even when the
        // page number is also invalid.
        DocumentRecord? document = project.Documents.FirstOrDefault(candidate => candidate.Id == documentId)
            ?? throw new InvalidOperationException("The selected PDF could not be found in the project.");
        if (pageNumber < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pageNumber));
        }

        // A PageCount of zero or less is treated as unknown, and then only the lower bound
        // applies. For example, with PageCount 5, page 6 throws; with PageCount 0, page 40 is
        // accepted.
        if (document.PageCount > 0 && pageNumber > document.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageNumber), "The selected snip page is outside the PDF page range.");
        }

        // Only a Text request is re-inferred from the raw text, while any other requested type is
        // kept as given.
        SnipType resolvedType = type;
        if (resolvedType == SnipType.Text)
        {
            resolvedType = DateParser.InferType(rawText);
        }

        // The record is returned but not added to the project. SourceType keeps Text only when the
        // caller asked for Text, and UpdateSnip uses it to decide whether to infer the type again.
        // The Id is 32 hex digits with no hyphens, and null strings are stored as empty.
        return new SnipRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            DocumentId = documentId,
            PageNumber = pageNumber,
            X = rect.Left,
            Y = rect.Top,
            Width = rect.Width,
            Height = rect.Height,
            Type = resolvedType,
            SourceType = type == SnipType.Text ? SnipType.Text : null,
            RawText = rawText ?? string.Empty,
            ExtractedValue = _extractionService.NormalizeForWorkbook(resolvedType, rawText),
            WorksheetName = worksheetName ?? string.Empty,
            CellAddress = cellAddress ?? string.Empty,
            PreparedBy = preparedBy ?? string.Empty,
            PreparedAtUtc = DateTime.UtcNow,
            Status = ReviewStatus.Prepared
        };
    }

    public void AddSnips(ProjectState project, IReadOnlyList<SnipRecord> snips)
    {
        // The audit events are built before anything is changed, so the catch block can remove
        // exactly these instances. Details takes the form Sheet!A1.
        List<AuditEventRecord> auditEvents = snips.Select(snip => new AuditEventRecord
        {
            Actor = snip.PreparedBy,
            Action = AuditActions.AddSnip,
            EntityType = AuditEntityTypes.Snip,
            EntityId = snip.Id,
            Details = $"{snip.WorksheetName}!{snip.CellAddress}"
        }).ToList();

        project.Snips.AddRange(snips);
        project.AuditTrail.AddRange(auditEvents);

        try
        {
            // The snips and events are already in the lists when SaveProject runs, so they are
            // part of what gets written.
            _storageService.SaveProject(project, true);
        }
        catch
        {
            foreach (SnipRecord snip in snips)
            {
                project.Snips.Remove(snip);
            }

            foreach (AuditEventRecord auditEvent in auditEvents)
            {
                project.AuditTrail.Remove(auditEvent);
            }

            throw;
        }
    }

    public void RemoveSnip(ProjectState project, string snipId, string? userName)
    {
        SnipRecord snip = project.Snips.FirstOrDefault(candidate => candidate.Id == snipId)
            ?? throw new InvalidOperationException("Selected snip was not found.");

        // The index is kept so that a failed save puts the snip back in its original position.
        int originalSnipIndex = project.Snips.IndexOf(snip);
        // The old list is only referenced, not copied. This works because the next step assigns a
        // new list instead of changing this one.
        List<CellLinkRecord> originalLinks = project.CellLinks;

        AuditEventRecord auditEvent = new()
        {
            Actor = userName ?? "System",
            Action = AuditActions.RemoveSnip,
            EntityType = AuditEntityTypes.Snip,
            EntityId = snipId,
            Details = $"{snip.WorksheetName}!{snip.CellAddress}"
        };

        project.Snips.RemoveAt(originalSnipIndex);
        // Each link is rebuilt without the removed id, and links left with no ids are dropped. For
        // example, a link holding [a, b] keeps [b] when a is removed, while a link holding only
        // [a] disappears. The rebuilt links copy just these four properties.
        project.CellLinks = project.CellLinks
            .Select(link => new CellLinkRecord
            {
                WorksheetName = link.WorksheetName,
                WorksheetCodeName = link.WorksheetCodeName,
                CellAddress = link.CellAddress,
                SnipIds = link.SnipIds.Where(id => id != snipId).ToList()
            })
            .Where(link => link.SnipIds.Count > 0)
            .ToList();
        project.AuditTrail.Add(auditEvent);

        try
        {
            _storageService.SaveProject(project, true);
        }
        catch
        {
            // The restore order mirrors the changes: the snip goes back at its old index, the old
            // link list is reassigned by reference, and the audit event is removed.
            project.Snips.Insert(originalSnipIndex, snip);
            project.CellLinks = originalLinks;
            project.AuditTrail.Remove(auditEvent);
            throw;
        }
    }

    /// <summary>
    /// Returns the number of snips removed, and only after a successful save.
    /// </summary>
    public int RemoveCellLinksAndSnips(ProjectState project, IEnumerable<CellLinkRecord> links, string? userName)
    {
        List<CellLinkRecord> targetLinks = links.ToList();
        HashSet<string> targetSnipIds = new(targetLinks.SelectMany(link => link.SnipIds));
        List<CellLinkRecord> originalLinks = project.CellLinks;
        List<SnipRecord> originalSnips = project.Snips;
        // The key uses the worksheet code name when there is one, otherwise the sheet name; the
        // prefixes keep the two kinds apart. For example, code name Sheet1 and cell B2 give
        // code:Sheet1!B2, while an empty code name on sheet Totals gives name:Totals!B2. Links are
        // matched by this key, not by instance.
        Func<CellLinkRecord, string> cellKey = link =>
            (string.IsNullOrEmpty(link.WorksheetCodeName) ? "name:" + link.WorksheetName : "code:" + link.WorksheetCodeName)
            + "!" + link.CellAddress;
        HashSet<string> targetCellKeys = new(targetLinks.Select(cellKey));
        List<CellLinkRecord> keptLinks = originalLinks.Where(link => !targetCellKeys.Contains(cellKey(link))).ToList();
        HashSet<string> keptLinkedSnipIds = new(keptLinks.SelectMany(link => link.SnipIds));
        // A snip is removed only if a target link names it and no kept link still names it. For
        // example, a snip shared with a link at another cell survives.
        List<SnipRecord> linkedSnipsToRemove = originalSnips
            .Where(snip => targetSnipIds.Contains(snip.Id) && !keptLinkedSnipIds.Contains(snip.Id))
            .ToList();

        // The count in Details counts the links as passed in, so duplicates are included. This
        // event sets no EntityId.
        AuditEventRecord auditEvent = new()
        {
            Actor = userName ?? "System",
            Action = AuditActions.RemoveCellLink,
            EntityType = AuditEntityTypes.Link,
            Details = $"{targetLinks.Count} actual Excel cell link(s), removed {linkedSnipsToRemove.Count} tied snip(s)"
        };

        // New lists are assigned, so the original lists stay untouched for the rollback.
        project.CellLinks = keptLinks;
        project.Snips = originalSnips.Except(linkedSnipsToRemove).ToList();
        project.AuditTrail.Add(auditEvent);

        try
        {
            _storageService.SaveProject(project, true);
            return linkedSnipsToRemove.Count;
        }
        catch
        {
            project.CellLinks = originalLinks;
            project.Snips = originalSnips;
            project.AuditTrail.Remove(auditEvent);
            throw;
        }
    }

    public void UpdateSnip(ProjectState project, string snipId, NormalizedRect rect, string rawText, string? userName,
        Action<SnipRecord>? applyEnhancement = null)
    {
        SnipRecord snip = project.Snips.FirstOrDefault(candidate => candidate.Id == snipId)
            ?? throw new InvalidOperationException("Selected snip was not found.");

        SnipType previousType = snip.Type;
        // The type is inferred again only for snips created as Text; other snips keep their stored
        // type.
        SnipType type = snip.SourceType == SnipType.Text ? DateParser.InferType(rawText) : snip.Type;
        string extractedValue = _extractionService.NormalizeForWorkbook(type, rawText);
        // Plain values, so a stored rectangle that the validating constructor would refuse can
        // still be edited.
        (double Left, double Top, double Width, double Height) previousRect = (snip.X, snip.Y, snip.Width, snip.Height);
        string previousRawText = snip.RawText;
        string previousExtractedValue = snip.ExtractedValue;
        ReviewStatus previousReviewStatus = snip.Status;
        string? previousReviewedBy = snip.ReviewedBy;
        DateTime? previousReviewedAtUtc = snip.ReviewedAtUtc;

        AuditEventRecord auditEvent = new()
        {
            Actor = userName ?? "System",
            Action = AuditActions.EditSnip,
            EntityType = AuditEntityTypes.Snip,
            EntityId = snipId
        };

        // The audit event is only appended after these assignments, so the rectangle is copied
        // first.
        snip.X = rect.Left;
        snip.Y = rect.Top;
        snip.Width = rect.Width;
        snip.Height = rect.Height;
        snip.Type = type;
        snip.RawText = rawText;
        snip.ExtractedValue = extractedValue;
        // Any edit resets the review. The snip goes back to Prepared with no reviewer and no
        // review time.
        snip.Status = ReviewStatus.Prepared;
        snip.ReviewedBy = string.Empty;
        snip.ReviewedAtUtc = null;
        project.AuditTrail.Add(auditEvent);

        try
        {
            // The callback runs after the new values are set and inside the try, so an exception
            // from it also triggers the rollback. The rollback restores only the fields captured
            // above.
            applyEnhancement?.Invoke(snip);
            _storageService.SaveProject(project, true);
        }
        catch
        {
            snip.X = previousRect.Left;
            snip.Y = previousRect.Top;
            snip.Width = previousRect.Width;
            snip.Height = previousRect.Height;
            snip.Type = previousType;
            snip.RawText = previousRawText;
            snip.ExtractedValue = previousExtractedValue;
            snip.Status = previousReviewStatus;
            snip.ReviewedBy = previousReviewedBy;
            snip.ReviewedAtUtc = previousReviewedAtUtc;
            project.AuditTrail.Remove(auditEvent);
            throw;
        }
    }

    public void SetSnipReview(ProjectState project, string snipId, ReviewStatus status, string comment, string? reviewerName,
        Action<SnipRecord>? applyEnhancement = null)
    {
        if (project is null)
        {
            throw new ArgumentNullException(nameof(project));
        }

        if (string.IsNullOrWhiteSpace(snipId))
        {
            throw new ArgumentException("Snip ID is required.", nameof(snipId));
        }

        SnipRecord snip = project.Snips.FirstOrDefault(candidate => candidate.Id == snipId)
            ?? throw new InvalidOperationException("Selected snip was not found.");

        ReviewStatus previousStatus = snip.Status;
        string previousComment = snip.Comment;
        string? previousReviewedBy = snip.ReviewedBy;
        DateTime? previousReviewedAtUtc = snip.ReviewedAtUtc;

        snip.Status = status;
        snip.Comment = comment ?? string.Empty;
        // A status other than Prepared stamps the reviewer (a null name becomes empty) and the
        // current UTC time. Prepared clears both.
        snip.ReviewedBy = status != ReviewStatus.Prepared ? reviewerName ?? string.Empty : string.Empty;
        snip.ReviewedAtUtc = status != ReviewStatus.Prepared ? DateTime.UtcNow : null;

        // Unlike the other methods, this one uses the reviewer name as Actor, and a null name
        // becomes empty rather than System.
        project.AuditTrail.Add(new AuditEventRecord
        {
            Actor = reviewerName ?? string.Empty,
            Action = AuditActions.UpdateReview,
            EntityType = AuditEntityTypes.Snip,
            EntityId = snip.Id,
            Details = $"{status}: {snip.Comment}"
        });

        try
        {
            applyEnhancement?.Invoke(snip);
            _storageService.SaveProject(project, true);
        }
        catch
        {
            // This removes the last audit entry, which relies on the event added above still being
            // last when the save fails.
            project.AuditTrail.RemoveAt(project.AuditTrail.Count - 1);
            snip.Status = previousStatus;
            snip.Comment = previousComment;
            snip.ReviewedBy = previousReviewedBy;
            snip.ReviewedAtUtc = previousReviewedAtUtc;
            throw;
        }
    }
}
