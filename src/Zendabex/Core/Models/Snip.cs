using System;
using System.Collections.Generic;

namespace Zendabex.Core.Models
{
    /// <summary>
    /// Values are ordinal in declaration order, so reordering changes any stored or compared
    /// numbers.
    /// </summary>
    public enum ReviewStatus { Prepared, Reviewed, Rejected }

    public enum SnipType { Text, Number, Date, Sum, Table, Validation, Exception }

    /// <summary>
    /// A region of a document page whose value is written into a worksheet cell. Position and
    /// size are fractions 0..1 of the page.
    /// </summary>
    public sealed class SnipRecord
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public int PageNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public SnipType Type { get; set; }
        /// <summary>The type that was asked for when the stored type was inferred from the text.</summary>
        public SnipType? SourceType { get; set; }
        public string RawText { get; set; }
        /// <summary>The cell value: numbers and dates in invariant form.</summary>
        public string ExtractedValue { get; set; }
        public string WorksheetName { get; set; }
        public string CellAddress { get; set; }
        public string PreparedBy { get; set; }
        public DateTime PreparedAtUtc { get; set; }
        public ReviewStatus Status { get; set; }
        public string ReviewedBy { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// The snips linked to one worksheet cell. The code name keeps the link when the sheet is
    /// renamed.
    /// </summary>
    public sealed class CellLinkRecord
    {
        public string WorksheetName { get; set; }
        public string WorksheetCodeName { get; set; }
        public string CellAddress { get; set; }
        public List<string> SnipIds { get; set; } = new List<string>();
    }
}
