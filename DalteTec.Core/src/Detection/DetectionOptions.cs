using DalteTec.Core.Preprocessing;

namespace DalteTec.Core.Detection;

using System.Threading;

/// <summary>
/// Options for a run of duplicate detection.
/// </summary>
public sealed class DetectionOptions
{
    /// <summary>
    /// Gets or sets the threshold.
    /// </summary>
    public double Threshold { get; set; } = 0.7;
    /// <summary>
    /// Gets or sets the use phonetic matching.
    /// </summary>
    public bool UsePhoneticMatching { get; set; }
    /// <summary>
    /// Gets or sets the apply substitutions.
    /// </summary>
    public bool ApplySubstitutions { get; set; } = true;
    /// <summary>
    /// Gets or sets the case insensitive.
    /// </summary>
    public bool CaseInsensitive { get; set; } = true;
    /// <summary>
    /// Gets or sets the max results.
    /// </summary>
    public int MaxResults { get; set; }
    /// <summary>
    /// Gets or sets the matching columns.
    /// </summary>
    public List<string> MatchingColumns { get; set; } = new();
    /// <summary>
    /// Gets or sets the column options.
    /// </summary>
    public Dictionary<string, ColumnOptions> ColumnOptions { get; set; } = new();
    /// <summary>
    /// Gets or sets the default column options.
    /// </summary>
    public ColumnOptions DefaultColumnOptions { get; set; } = Preprocessing.ColumnOptions.Default;
    /// <summary>
    /// Gets or sets the enable parallel processing.
    /// </summary>
    public bool EnableParallelProcessing { get; set; } = true;
    /// <summary>
    /// Gets or sets the parallel threshold.
    /// </summary>
    public int ParallelThreshold { get; set; } = 100;
    /// <summary>
    /// Gets or sets the precompute trigrams.
    /// </summary>
    public bool PrecomputeTrigrams { get; set; } = true;
    /// <summary>
    /// Gets or sets the build trigram index.
    /// </summary>
    public bool BuildTrigramIndex { get; set; } = true;
    /// <summary>
    /// Gets or sets the trigram index threshold.
    /// </summary>
    public int TrigramIndexThreshold { get; set; } = 1000;
    /// <summary>
    /// Gets or sets the word lists.
    /// </summary>
    public WordLists? WordLists { get; set; }
    /// <summary>
    /// Gets or sets the parallel degree.
    /// </summary>
    public int ParallelDegree { get; set; }
    /// <summary>
    /// Gets or sets the cancellation token.
    /// </summary>
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
    /// <summary>
    /// Gets or sets the progress.
    /// </summary>
    public IProgress<DetectionProgress>? Progress { get; set; }
    /// <summary>
    /// Gets the column options.
    /// </summary>
    public ColumnOptions GetColumnOptions(string columnName) =>
        ColumnOptions.TryGetValue(columnName, out var options) ? options : DefaultColumnOptions;
    /// <summary>
    /// Gets the value for default.
    /// </summary>
    public static DetectionOptions Default => new();
    /// <summary>
    /// Gets the Strict.
    /// </summary>
    public static DetectionOptions Strict => new()
    {
        Threshold = 0.85,
        UsePhoneticMatching = true,
        ApplySubstitutions = true
    };
    /// <summary>
    /// Gets the Lenient.
    /// </summary>
    public static DetectionOptions Lenient => new()
    {
        Threshold = 0.5,
        UsePhoneticMatching = false,
        ApplySubstitutions = false
    };
    /// <summary>
    /// Gets the value for names.
    /// </summary>
    public static DetectionOptions ForNames => new()
    {
        Threshold = 0.7,
        UsePhoneticMatching = true,
        DefaultColumnOptions = Preprocessing.ColumnOptions.ForNames
    };
}
