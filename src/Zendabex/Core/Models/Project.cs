/*
 * Holds the data model kept for one workbook's project: its identity and paths, its folder paths,
 * and lists of documents, snips, cell links, audit events and cross-reference reservations. Every
 * list starts empty rather than null, so a new state can be filled without null checks. Audit
 * events carry their action and entity type as plain strings, which the AuditActions and
 * AuditEntityTypes constants supply.
 */
using System;
using System.Collections.Generic;

namespace Zendabex.Core.Models
{
    /// <summary>The project kept with a workbook: its documents, snips, cell links and audit trail.</summary>
    public sealed class ProjectState
    {
        public int SchemaVersion { get; set; } = 6;
        /// <summary>
        /// Each new instance gets a fresh GUID in the "N" format: 32 hex digits with no hyphens or
        /// braces.
        /// </summary>
        public string ProjectId { get; set; } = Guid.NewGuid().ToString("N");
        public string WorkbookPath { get; set; }
        public string SharedVaultPath { get; set; }
        public string Revision { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        /// <summary>The test reference the project's cross references use.</summary>
        public string TestReference { get; set; }
        /// <summary>Document folders (categories), as paths.</summary>
        public List<string> Folders { get; set; } = new List<string>();
        /// <summary>
        /// Each document keeps its own category paths, which need not also appear in Folders.
        /// </summary>
        public List<DocumentRecord> Documents { get; set; } = new List<DocumentRecord>();
        public List<SnipRecord> Snips { get; set; } = new List<SnipRecord>();
        public List<CellLinkRecord> CellLinks { get; set; } = new List<CellLinkRecord>();
        public List<AuditEventRecord> AuditTrail { get; set; } = new List<AuditEventRecord>();
        public List<XrefReservation> XrefReservations { get; set; } = new List<XrefReservation>();
    }

    /// <summary>A cross-reference number taken by a document for a reference.</summary>
    public sealed class XrefReservation
    {
        public string Reference { get; set; }
        public int Number { get; set; }
        public string DocumentId { get; set; }
    }

    public sealed class AuditEventRecord
    {
        public string Actor { get; set; }
        public string Action { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// Each constant's value equals its name, so a stored Action reads the same as the constant
    /// that wrote it.
    /// </summary>
    public static class AuditActions
    {
        public const string AddSnip = "AddSnip";
        public const string RemoveSnip = "RemoveSnip";
        public const string RemoveCellLink = "RemoveCellLink";
        public const string EditSnip = "EditSnip";
        public const string UpdateReview = "UpdateReview";
    }

    public static class AuditEntityTypes
    {
        public const string Snip = "Snip";
        public const string Link = "Link";
    }
}
