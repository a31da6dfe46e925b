namespace DalteTec.Desktop.Models;

/// <summary>
/// Represents a group summary for display in the review grid.
/// </summary>
public class ReviewGroupSummary
{
    /// <summary>
    /// Group ID.
    /// </summary>
    public int GroupId { get; set; }

    /// <summary>
    /// Number of records in this group.
    /// </summary>
    public int RecordCount { get; set; }

    /// <summary>
    /// Preview text from first record.
    /// </summary>
    public string PreviewText { get; set; } = string.Empty;

    /// <summary>
    /// Minimum match score in the group.
    /// </summary>
    public double MinScore { get; set; }

    /// <summary>
    /// Maximum match score in the group.
    /// </summary>
    public double MaxScore { get; set; }

    /// <summary>
    /// Whether this group has been reviewed.
    /// </summary>
    public bool IsReviewed { get; set; }

    /// <summary>
    /// Category classification: All100Percent or NeedsReview.
    /// </summary>
    public string Category { get; set; } = string.Empty;
}
