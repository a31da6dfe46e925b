namespace DalteTec.Core.Detection;

/// <summary>
/// Represents the result of comparing two records.
/// </summary>
/// <param name="Record1Id">The identifier of the first record.</param>
/// <param name="Record2Id">The identifier of the second record.</param>
/// <param name="Score">The similarity score between 0.0 and 1.0.</param>
/// <param name="FieldScores">Individual field comparison scores.</param>
public sealed record MatchResult(
    string Record1Id,
    string Record2Id,
    double Score,
    IReadOnlyDictionary<string, double> FieldScores)
{
    /// <summary>
    /// Optional metadata about the comparison.
    /// </summary>
    public Dictionary<string, object> Metadata { get; init; } = new();

    /// <summary>
    /// Gets a value indicating whether this is considered a match at or above the given threshold.
    /// </summary>
    public bool IsAboveThreshold(double threshold) => Score >= threshold;

    /// <summary>
    /// Gets the match quality as a descriptive string.
    /// </summary>
    public string Quality => Score switch
    {
        >= 0.95 => "Exact",
        >= 0.85 => "Very High",
        >= 0.75 => "High",
        >= 0.65 => "Moderate",
        >= 0.50 => "Low",
        _ => "Very Low"
    };
}
