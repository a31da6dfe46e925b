namespace DalteTec.Desktop.Models;

/// <summary>
/// Represents statistics for the final export.
/// </summary>
public class ExportStatistics
{
    /// <summary>
    /// Number of singleton records (no duplicates).
    /// </summary>
    public int SingletonRecords { get; set; }

    /// <summary>
    /// Number of records kept from reviewed duplicate groups.
    /// </summary>
    public int ReviewedKept { get; set; }

    /// <summary>
    /// Number of records kept from 100% matched groups (added without review).
    /// </summary>
    public int All100PercentKept { get; set; }

    /// <summary>
    /// Total number of records to export.
    /// </summary>
    public int TotalKept { get; set; }

    /// <summary>
    /// Total number of duplicates removed.
    /// </summary>
    public int TotalRemoved { get; set; }
}
