namespace DalteTec.Core.Detection;

/// <summary>
/// Progress of a run of duplicate detection, as DuplicateDetector reports it.
/// </summary>
public sealed class DetectionProgress{
    /// <summary>
    /// Gets or sets the phase.
    /// </summary>
    public DetectionPhase Phase { get; init; }
    /// <summary>
    /// Gets or sets the processed.
    /// </summary>
    public long Processed { get; init; }
    /// <summary>
    /// Gets or sets the total.
    /// </summary>
    public long Total { get; init; }
    /// <summary>
    /// Gets the percentage.
    /// </summary>
    public double Percentage => Total > 0 ? (double)Processed / Total * 100 : 0;
    /// <summary>
    /// Gets or sets the matches found.
    /// </summary>
    public int MatchesFound { get; init; }
    /// <summary>
    /// Gets or sets the elapsed.
    /// </summary>
    public TimeSpan Elapsed { get; init; }
    /// <summary>
    /// Gets or sets the remaining.
    /// </summary>
    public TimeSpan? Remaining { get; init; }
}
