namespace Zendabex.Core.Models
{
    /// <summary>
    /// Values are ordinal in declaration order, so reordering changes any stored or compared
    /// numbers.
    /// </summary>
    public enum ReviewStatus { Prepared, Reviewed, Rejected }

    public enum SnipType { Text, Number, Date, Sum, Table, Validation, Exception }
}
