using System;

namespace DalteTec.Desktop.Models;

/// <summary>
/// Represents an active deduplication review session stored in the database.
/// </summary>
public class ReviewSession
{
    /// <summary>
    /// Unique identifier for this session.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Session status: in_progress, completed.
    /// </summary>
    public string Status { get; set; } = "in_progress";

    /// <summary>
    /// When the session was created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// When the session was last updated.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Source file path.
    /// </summary>
    public string? SourceFilePath { get; set; }

    /// <summary>
    /// Source file type.
    /// </summary>
    public string? SourceFileType { get; set; }

    /// <summary>
    /// Similarity threshold used for deduplication.
    /// </summary>
    public double SimilarityThreshold { get; set; }

    /// <summary>
    /// Total records processed.
    /// </summary>
    public int TotalRecordsProcessed { get; set; }

    /// <summary>
    /// Total number of duplicate groups found.
    /// </summary>
    public int TotalGroups { get; set; }

    /// <summary>
    /// Number of records with no duplicates.
    /// </summary>
    public int SingletonCount { get; set; }

    /// <summary>
    /// Number of groups with 100% similarity matches (all values identical).
    /// </summary>
    public int All100PercentCount { get; set; }

    /// <summary>
    /// Number of groups needing review (&lt; 100% similarity).
    /// </summary>
    public int NeedsReviewCount { get; set; }
}
