using DalteTec.Desktop.Models;

namespace DalteTec.Desktop.Services;

/// <summary>
/// The groups a run of <see cref="DuplicateFinder"/> found, with the scored pairs behind them.
/// </summary>
public class DuplicateFinderResult
{
    public List<DuplicateGroup> Groups { get; set; } = new();
    public int DuplicateGroupsFound { get; set; }
    public int TotalDuplicateRecords { get; set; }
    /// <summary>The records left to compare after the columns' filter patterns.</summary>
    public int RecordsAfterFiltering { get; set; }
    /// <summary>Every pair at or above the threshold, by 1-based row number.</summary>
    public List<RecordMatchPair> MatchPairs { get; set; } = new();
}

public class DuplicateGroup
{
    public int GroupId { get; set; }
    public List<DuplicateRecord> Records { get; set; } = new();
}

public class DuplicateRecord
{
    /// <summary>1-based index into the records passed to the finder.</summary>
    public int RowNumber { get; set; }
    /// <summary>The best score linking this record to another record of its group.</summary>
    public double MatchScore { get; set; }
    public int TotalTrigrams { get; set; }
    public int MatchingTrigrams { get; set; }
    /// <summary>The output columns' values.</summary>
    public Dictionary<string, string> OriginalValues { get; set; } = new();
}
