namespace DalteTec.Desktop.Models;

/// <summary>
/// Represents review progress statistics for a session.
/// </summary>
public class ReviewProgress
{
    /// <summary>
    /// Total number of groups that need review (excludes 100% matches).
    /// </summary>
    public int TotalGroupsToReview { get; set; }

    /// <summary>
    /// Number of groups reviewed so far.
    /// </summary>
    public int GroupsReviewed { get; set; }

    /// <summary>
    /// Total records to be kept.
    /// </summary>
    public int TotalRecords { get; set; }

    /// <summary>
    /// Records marked as kept.
    /// </summary>
    public int RecordsKept { get; set; }

    /// <summary>
    /// Review completion percentage.
    /// </summary>
    public double PercentComplete => TotalGroupsToReview > 0 ? (double)GroupsReviewed / TotalGroupsToReview * 100 : 0;
}
