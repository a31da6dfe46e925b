using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DalteTec.DataAccess;
using DalteTec.DataAccess.Abstractions;
using DalteTec.Desktop.Models;
using DalteTec.Core.Logic;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Service for managing deduplication review sessions stored in SQLite database.
/// </summary>
public interface IReviewDatabaseService
{
    /// <summary>
    /// Creates a new review session from deduplication results.
    /// </summary>
    Task<string> CreateSessionAsync(DuplicateFinderResult result, IReadOnlyList<DataRecord> allRecords, string sourceFilePath, string fileType, double threshold, IEnumerable<DalteTec.Desktop.Views.ColumnConfiguration> columnConfigs);

    /// <summary>
    /// Gets session information.
    /// </summary>
    Task<ReviewSession?> GetSessionAsync(string sessionId);

    /// <summary>
    /// Gets list of all active sessions.
    /// </summary>
    Task<List<ReviewSession>> GetActiveSessionsAsync();

    /// <summary>
    /// Deletes a session and all its data.
    /// </summary>
    Task DeleteSessionAsync(string sessionId);

    /// <summary>
    /// Gets duplicate groups that need review (excludes 100% matches).
    /// </summary>
    Task<List<ReviewGroupSummary>> GetGroupsNeedingReviewAsync(string sessionId, bool include100PercentMatches = false);

    /// <summary>
    /// Gets all records in a specific group.
    /// </summary>
    Task<List<ReviewRecord>> GetRecordsInGroupAsync(string sessionId, int groupId);

    /// <summary>
    /// Updates the kept status for a single record.
    /// </summary>
    Task UpdateRecordKeptStatusAsync(string sessionId, int rowNumber, bool isKept);

    /// <summary>
    /// Marks a group as reviewed.
    /// </summary>
    Task MarkGroupReviewedAsync(string sessionId, int groupId, List<int> keptRowNumbers);

    /// <summary>
    /// Gets all records that are kept (for export).
    /// </summary>
    Task<List<ReviewRecord>> GetKeptRecordsAsync(string sessionId);

    /// <summary>
    /// Gets all original column names from the session.
    /// </summary>
    Task<List<string>> GetColumnNamesAsync(string sessionId);

    /// <summary>
    /// Gets the names of the search columns from the session.
    /// </summary>
    Task<List<string>> GetSearchColumnNamesAsync(string sessionId);

    /// <summary>
    /// Gets progress statistics for a session.
    /// </summary>
    Task<ReviewProgress> GetProgressAsync(string sessionId);

    /// <summary>
    /// Gets export statistics.
    /// </summary>
    Task<ExportStatistics> GetExportStatisticsAsync(string sessionId);

    /// <summary>
    /// Updates session status.
    /// </summary>
    Task UpdateSessionStatusAsync(string sessionId, string status);

    /// <summary>
    /// Searches records within a session.
    /// </summary>
    Task<List<SearchResult>> SearchRecordsAsync(string sessionId, string searchText);

    /// <summary>
    /// Unmark a group as reviewed, allowing re-review.
    /// </summary>
    Task UnmarkGroupReviewedAsync(string sessionId, int groupId);

    /// <summary>
    /// Gets pairwise match scores for records within a group to show which records matched.
    /// </summary>
    Task<List<RecordMatchPair>> GetMatchPairsForGroupAsync(string sessionId, int groupId);
}
