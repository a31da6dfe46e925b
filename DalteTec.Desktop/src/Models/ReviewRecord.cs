using System;
using System.Collections.Generic;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.Desktop.Models;

/// <summary>
/// Represents a record within a duplicate group for review.
/// </summary>
public class ReviewRecord
{
    /// <summary>
    /// Database ID.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Original row number from the source file.
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>
    /// Duplicate group ID (null for singletons).
    /// </summary>
    public int? GroupId { get; set; }

    /// <summary>
    /// Match score within the group.
    /// </summary>
    public double MatchScore { get; set; }

    /// <summary>
    /// Formatted match score percentage.
    /// </summary>
    public string MatchScoreFormatted => MatchScore.ToString("P0");

    /// <summary>
    /// Normalized search value.
    /// </summary>
    public string? NormalizedValue { get; set; }

    /// <summary>
    /// Whether this record is marked to keep.
    /// </summary>
    public bool IsKept { get; set; }

    /// <summary>
    /// When the record was reviewed.
    /// </summary>
    public DateTime? ReviewedAt { get; set; }

    /// <summary>
    /// Original data values as dictionary (column name -> value).
    /// </summary>
    public Dictionary<string, string> OriginalValues { get; set; } = new();

    /// <summary>
    /// Category: Original or Duplicate.
    /// </summary>
    public string Category { get; set; } = string.Empty;
}
