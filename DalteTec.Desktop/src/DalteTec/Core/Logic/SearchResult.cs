namespace DalteTec.Core.Logic;

/// <summary>
/// Represents the result of a fuzzy search operation on a single cell
/// </summary>
public class SearchResult
{
    /// <summary>
    /// The group ID this result belongs to
    /// </summary>
    public int GroupId { get; set; }
    
    /// <summary>
    /// Row number of the matching cell
    /// </summary>
    public int RowNumber { get; set; }
    
    /// <summary>
    /// The name of the column where the match was found
    /// </summary>
    public string ColumnName { get; set; } = string.Empty;
    
    /// <summary>
    /// The actual cell value that matched
    /// </summary>
    public string MatchingValue { get; set; } = string.Empty;
    
    /// <summary>
    /// Similarity score of the match
    /// </summary>
    public double MatchScore { get; set; }
    
    /// <summary>
    /// Whether the group this result belongs to has been marked as reviewed
    /// </summary>
    public bool IsGroupReviewed { get; set; }
}
