namespace DalteTec.Desktop.Models;

/// <summary>
/// Represents a matched pair of records (rows) with their similarity score.
/// </summary>
public class RecordMatchPair
{
    /// <summary>
    /// Gets or sets the row number of the first record in the pair.
    /// </summary>
    public int RowNumber1 { get; set; }

    /// <summary>
    /// Gets or sets the row number of the second record in the pair.
    /// </summary>
    public int RowNumber2 { get; set; }

    /// <summary>
    /// Gets or sets the match score (0.0 to 1.0).
    /// </summary>
    public double Score { get; set; }

    /// <summary>
    /// Gets or sets the group ID of the first record (null for singletons).
    /// </summary>
    public int? GroupId1 { get; set; }

    /// <summary>
    /// Gets or sets the group ID of the second record (null for singletons).
    /// </summary>
    public int? GroupId2 { get; set; }

    /// <summary>
    /// Determines whether this is a cross-group match (records matched despite being in different groups).
    /// </summary>
    public bool IsCrossGroupMatch => GroupId1 != GroupId2;
}
