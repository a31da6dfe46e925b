/*
 * Collects scored matches and run totals from a detection run, and derives score statistics and
 * filtered views from the stored list on demand.
 */
namespace DalteTec.Core.Detection;

public sealed class MatchResultSet
{
    private readonly List<MatchResult> _results = new();
    
    public IReadOnlyList<MatchResult> Results => _results.AsReadOnly();
    
    public int Count => _results.Count;
    
    /// <summary>
    /// Recomputed on every read; an empty set gives 0.0 for the average, maximum and minimum alike.
    /// </summary>
    public double AverageScore => _results.Count > 0 ? _results.Average(r => r.Score) : 0.0;
    
    public double MaxScore => _results.Count > 0 ? _results.Max(r => r.Score) : 0.0;
    
    public double MinScore => _results.Count > 0 ? _results.Min(r => r.Score) : 0.0;
    
    public int TotalRecordsAnalyzed { get; set; }
    
    public long ProcessingTimeMs { get; set; }
    
    public void Add(MatchResult result)
    {
        _results.Add(result);
    }
    
    public void AddRange(IEnumerable<MatchResult> results)
    {
        _results.AddRange(results);
    }
    
    public IEnumerable<MatchResult> GetAboveThreshold(double threshold)
    {
        // This is lazy LINQ, so when enumerated later it includes results added after the call.
        return _results.Where(r => r.Score >= threshold);
    }
    
    public IEnumerable<MatchResult> GetTopMatches(int count)
    {
        // OrderByDescending is stable, so tied scores keep their insertion order.
        return _results.OrderByDescending(r => r.Score).Take(count);
    }
}
