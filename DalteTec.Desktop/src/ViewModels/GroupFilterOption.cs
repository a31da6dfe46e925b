namespace DalteTec.Desktop.ViewModels;

/// <summary>
/// Filter options for duplicate groups.
/// </summary>
public enum GroupFilterOption
{
    /// <summary>
    /// Show all groups.
    /// </summary>
    All,

    /// <summary>
    /// Show only unreviewed groups.
    /// </summary>
    UnreviewedOnly,

    /// <summary>
    /// Show only reviewed groups.
    /// </summary>
    ReviewedOnly
}

/// <summary>
/// Sort options for duplicate groups.
/// </summary>
public enum GroupSortOption
{
    /// <summary>
    /// Sort by group ID (default, original order).
    /// </summary>
    GroupId,

    /// <summary>
    /// Sort by lowest score (ascending).
    /// </summary>
    ScoreAscending,

    /// <summary>
    /// Sort by highest score (descending).
    /// </summary>
    ScoreDescending,

    /// <summary>
    /// Sort by record count (descending - larger groups first).
    /// </summary>
    RecordCount
}
