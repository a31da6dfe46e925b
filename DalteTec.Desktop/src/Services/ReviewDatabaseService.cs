/*
 * Stores each duplicate-finding run as a review session in one SQLite file, with every table keyed
 * by session id and rows identified by their 1-based position in the input. CreateSessionAsync
 * writes the session, its columns, all records with their initial kept flags, the groups with
 * their category, the members and the scored pairs in a single transaction. The read methods
 * rebuild review models by joining records, group_members and groups, and the update methods
 * change kept flags and review marks and stamp updated_at. Every public call opens its own
 * connection, and the schema is created on the first open made by each instance.
 */
using System.IO;
using System.Text.Json;
using Dapper;
using DalteTec.Core.Logic;
using DalteTec.Core.Matching;
using DalteTec.DataAccess.Abstractions;
using DalteTec.Desktop.Models;
using DalteTec.Desktop.Views;
using Microsoft.Data.Sqlite;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Keeps review sessions in an SQLite file in the app-data directory: every record of a run, its
/// groups with their scores and category, the scored pairs, and what the user keeps.
/// </summary>
public class ReviewDatabaseService : IReviewDatabaseService
{
    /// <summary>
    /// Category text stored in groups.category; records that belong to no group are reported as
    /// 'Singleton' by QueryRecordsAsync and are never stored with a category.
    /// </summary>
    private const string All100Percent = "All100Percent";
    private const string NeedsReview = "NeedsReview";
    /// <summary>The score at and above which MainWindow counts a match as exact.</summary>
    internal const double ExactMatchScore = 0.995;

    /// <summary>
    /// No foreign keys are declared, so DeleteSessionAsync removes the child rows itself;
    /// match_pairs has no key and relies on CreateSessionAsync inserting each pair once. IF NOT
    /// EXISTS makes repeated runs harmless.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS sessions (
            id TEXT PRIMARY KEY, status TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
            source_file_path TEXT, source_file_type TEXT, threshold REAL NOT NULL, total_records INTEGER NOT NULL,
            total_groups INTEGER NOT NULL, singleton_count INTEGER NOT NULL, all100_count INTEGER NOT NULL,
            needs_review_count INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS session_columns (
            session_id TEXT NOT NULL, ordinal INTEGER NOT NULL, name TEXT NOT NULL, is_search INTEGER NOT NULL,
            PRIMARY KEY (session_id, ordinal));
        CREATE TABLE IF NOT EXISTS records (
            session_id TEXT NOT NULL, row_number INTEGER NOT NULL, values_json TEXT NOT NULL,
            is_kept INTEGER NOT NULL, PRIMARY KEY (session_id, row_number));
        CREATE TABLE IF NOT EXISTS groups (
            session_id TEXT NOT NULL, group_id INTEGER NOT NULL, min_score REAL NOT NULL, max_score REAL NOT NULL,
            category TEXT NOT NULL, reviewed_at TEXT, PRIMARY KEY (session_id, group_id));
        CREATE TABLE IF NOT EXISTS group_members (
            session_id TEXT NOT NULL, group_id INTEGER NOT NULL, row_number INTEGER NOT NULL, match_score REAL NOT NULL,
            PRIMARY KEY (session_id, group_id, row_number));
        CREATE TABLE IF NOT EXISTS match_pairs (
            session_id TEXT NOT NULL, row1 INTEGER NOT NULL, row2 INTEGER NOT NULL, score REAL NOT NULL);
        """;

    /// <summary>The members of groups, each with its record and its group.</summary>
    private const string GroupMembers = """

        FROM group_members m
        JOIN records r ON r.session_id = m.session_id AND r.row_number = m.row_number
        JOIN groups g ON g.session_id = m.session_id AND g.group_id = m.group_id

        """;

    /// <summary>
    /// Points at review_sessions.db in the app-data directory, which the constructor creates first
    /// so the file can be opened.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set after the schema script succeeds once, so later opens by this instance skip it.
    /// </summary>
    private bool _schemaCreated;

    public ReviewDatabaseService(IAppStateService appStateService)
    {
        appStateService.EnsureAppDataDirectoryExists();
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(appStateService.GetAppDataDirectory(), "review_sessions.db")
        }.ToString();
    }

    /// <summary>
    /// The caller owns the returned connection and disposes it with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        if (!_schemaCreated)
        {
            await connection.ExecuteAsync(Schema);
            _schemaCreated = true;
        }
        return connection;
    }

    /// <summary>
    /// Round-trip "O" text, which the query methods read back with DateTime.Parse.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("O");

    public async Task<string> CreateSessionAsync(DuplicateFinderResult result, IReadOnlyList<DataRecord> allRecords,
        string sourceFilePath, string fileType, double threshold, IEnumerable<ColumnConfiguration> columnConfigs)
    {
        // "N" gives 32 hex digits without hyphens.
        var sessionId = Guid.NewGuid().ToString("N");
        var configs = columnConfigs.ToList();
        // Without column settings, every column of the first record is stored as a non-search
        // column; with no records either, no columns are stored.
        var columns = configs.Count > 0
            ? configs.Select(c => (c.ColumnName, c.IsSearchColumn)).ToList()
            : allRecords.FirstOrDefault()?.Columns.Select(c => (c, false)).ToList() ?? new();
        // A group is exact only when every member scores at least ExactMatchScore: scores 1.0 and
        // 0.996 give All100Percent, while 1.0 and 0.99 give NeedsReview. Rows are sorted so that
        // Skip(1) below keeps the lowest row number.
        var groups = result.Groups.Select(g => new
        {
            g.GroupId,
            Min = g.Records.Min(r => r.MatchScore),
            Max = g.Records.Max(r => r.MatchScore),
            Category = g.Records.All(r => r.MatchScore >= ExactMatchScore) ? All100Percent : NeedsReview,
            Rows = g.Records.Select(r => r.RowNumber).OrderBy(r => r).ToList(),
            g.Records
        }).ToList();

        // Records outside every group are kept; an exact-match group keeps its first record;
        // a group that needs review keeps all its records until the user decides.
        var grouped = groups.SelectMany(g => g.Rows).ToHashSet();
        // An exact group with rows 3, 7 and 9 marks 7 and 9 as removed, except that a row also
        // belonging to a NeedsReview group stays kept. Example: if 9 is also in such a group, only
        // 7 is removed.
        var removed = groups.Where(g => g.Category == All100Percent).SelectMany(g => g.Rows.Skip(1))
            .Except(groups.Where(g => g.Category == NeedsReview).SelectMany(g => g.Rows)).ToHashSet();

        await using var connection = await OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // Singletons counts rows 1..N that appear in no group; 10 records with groups covering
        // rows 2, 3 and 5 give 7.
        await connection.ExecuteAsync("""
            INSERT INTO sessions (id, status, created_at, updated_at, source_file_path, source_file_type, threshold,
                total_records, total_groups, singleton_count, all100_count, needs_review_count)
            VALUES (@Id, 'in_progress', @Now, @Now, @SourceFilePath, @FileType, @Threshold, @TotalRecords, @TotalGroups,
                @Singletons, @All100, @NeedsReview)
            """,
            new
            {
                Id = sessionId, Now = Now(), SourceFilePath = sourceFilePath, FileType = fileType, Threshold = threshold,
                TotalRecords = allRecords.Count, TotalGroups = groups.Count,
                Singletons = Enumerable.Range(1, allRecords.Count).Count(r => !grouped.Contains(r)),
                All100 = groups.Count(g => g.Category == All100Percent),
                NeedsReview = groups.Count(g => g.Category == NeedsReview)
            }, transaction);
        // The ordinal is the position in the list, and QueryColumnsAsync orders by it so columns
        // come back in configuration order.
        await connection.ExecuteAsync(
            "INSERT INTO session_columns (session_id, ordinal, name, is_search) VALUES (@SessionId, @Ordinal, @Name, @IsSearch)",
            columns.Select((c, i) => new { SessionId = sessionId, Ordinal = i, Name = c.Item1, IsSearch = c.Item2 }), transaction);
        // Row i+1 matches the 1-based RowNumber used in groups and pairs; values_json holds every
        // column of the record, not only the configured ones. Dapper runs the insert once per
        // element.
        await connection.ExecuteAsync(
            "INSERT INTO records (session_id, row_number, values_json, is_kept) VALUES (@SessionId, @RowNumber, @Json, @IsKept)",
            allRecords.Select((record, i) => new
            {
                SessionId = sessionId,
                RowNumber = i + 1,
                Json = JsonSerializer.Serialize(record.Columns.ToDictionary(c => c, c => record.GetString(c))),
                IsKept = !removed.Contains(i + 1)
            }), transaction);
        await connection.ExecuteAsync("""
            INSERT INTO groups (session_id, group_id, min_score, max_score, category)
            VALUES (@SessionId, @GroupId, @Min, @Max, @Category)
            """,
            groups.Select(g => new { SessionId = sessionId, g.GroupId, g.Min, g.Max, g.Category }), transaction);
        await connection.ExecuteAsync("""
            INSERT INTO group_members (session_id, group_id, row_number, match_score)
            VALUES (@SessionId, @GroupId, @RowNumber, @MatchScore)
            """,
            groups.SelectMany(g => g.Records.Select(r => new { SessionId = sessionId, g.GroupId, r.RowNumber, r.MatchScore })),
            transaction);
        // All pairs from the result are stored, including ones between records of different
        // groups, so GetMatchPairsForGroupAsync can show cross-group matches.
        await connection.ExecuteAsync(
            "INSERT INTO match_pairs (session_id, row1, row2, score) VALUES (@SessionId, @RowNumber1, @RowNumber2, @Score)",
            result.MatchPairs.Select(p => new { SessionId = sessionId, p.RowNumber1, p.RowNumber2, p.Score }), transaction);
        // Nothing is visible to other connections until this commit; if an insert throws,
        // disposing the uncommitted transaction rolls the whole session back.
        await transaction.CommitAsync();
        return sessionId;
    }

    /// <summary>
    /// Null when no session has that id.
    /// </summary>
    public async Task<ReviewSession?> GetSessionAsync(string sessionId) =>
        (await QuerySessionsAsync("WHERE id = @Id", new { Id = sessionId })).FirstOrDefault();

    /// <summary>
    /// Only sessions still 'in_progress', newest first; UpdateSessionStatusAsync takes a session
    /// out of this list by changing its status.
    /// </summary>
    public async Task<List<ReviewSession>> GetActiveSessionsAsync() =>
        await QuerySessionsAsync("WHERE status = @Status ORDER BY created_at DESC", new { Status = "in_progress" });

    private async Task<List<ReviewSession>> QuerySessionsAsync(string where, object parameters)
    {
        await using var connection = await OpenAsync();
        // The where text is spliced into the SQL, so callers pass fixed clauses and supply values
        // only through parameters.
        var rows = await connection.QueryAsync<SessionRow>($"""
            SELECT id AS Id, status AS Status, created_at AS CreatedAt, updated_at AS UpdatedAt,
                source_file_path AS SourceFilePath, source_file_type AS SourceFileType, threshold AS Threshold,
                total_records AS TotalRecords, total_groups AS TotalGroups, singleton_count AS SingletonCount,
                all100_count AS All100Count, needs_review_count AS NeedsReviewCount
            FROM sessions {where}
            """, parameters);
        // SQLite returns integers as 64-bit, so the counts are read as long and narrowed to int
        // here.
        return rows.Select(r => new ReviewSession
        {
            Id = r.Id,
            Status = r.Status,
            CreatedAt = DateTime.Parse(r.CreatedAt),
            UpdatedAt = DateTime.Parse(r.UpdatedAt),
            SourceFilePath = r.SourceFilePath,
            SourceFileType = r.SourceFileType,
            SimilarityThreshold = r.Threshold,
            TotalRecordsProcessed = (int)r.TotalRecords,
            TotalGroups = (int)r.TotalGroups,
            SingletonCount = (int)r.SingletonCount,
            All100PercentCount = (int)r.All100Count,
            NeedsReviewCount = (int)r.NeedsReviewCount
        }).ToList();
    }

    /// <summary>
    /// Child tables are emptied before the session row; each DELETE runs on its own without a
    /// shared transaction.
    /// </summary>
    public async Task DeleteSessionAsync(string sessionId)
    {
        await using var connection = await OpenAsync();
        foreach (var table in new[] { "match_pairs", "group_members", "groups", "records", "session_columns" })
            await connection.ExecuteAsync($"DELETE FROM {table} WHERE session_id = @SessionId", new { SessionId = sessionId });
        await connection.ExecuteAsync("DELETE FROM sessions WHERE id = @SessionId", new { SessionId = sessionId });
    }

    public async Task<List<ReviewGroupSummary>> GetGroupsNeedingReviewAsync(string sessionId, bool include100PercentMatches = false)
    {
        await using var connection = await OpenAsync();
        // When Include100 is true the OR condition holds for every row, so all groups of the
        // session are returned. IsReviewed comes back as 0 or 1 and maps to bool, and RecordCount
        // counts the group's members.
        var groups = (await connection.QueryAsync<GroupRow>("""
            SELECT group_id AS GroupId, min_score AS MinScore, max_score AS MaxScore, category AS Category,
                reviewed_at IS NOT NULL AS IsReviewed,
                (SELECT COUNT(*) FROM group_members m WHERE m.session_id = g.session_id AND m.group_id = g.group_id) AS RecordCount
            FROM groups g
            WHERE session_id = @SessionId AND (category = @NeedsReview OR @Include100)
            ORDER BY group_id
            """, new { SessionId = sessionId, NeedsReview, Include100 = include100PercentMatches })).ToList();

        // The preview shows the search columns of each group's best-scored record.
        var searchColumns = await GetSearchColumnNamesAsync(sessionId);
        // The subquery picks each group's highest-scored member, with the lowest row number
        // breaking ties, so each group yields exactly one row and the dictionary keys are unique.
        // GroupId is never null because the members join is inner.
        var firstRecords = (await QueryRecordsAsync(GroupMembers + """
            WHERE m.session_id = @SessionId AND m.row_number = (SELECT x.row_number FROM group_members x
                WHERE x.session_id = m.session_id AND x.group_id = m.group_id ORDER BY x.match_score DESC, x.row_number LIMIT 1)
            """, new { SessionId = sessionId }))
            .ToDictionary(r => r.GroupId!.Value);
        return groups.Select(g => new ReviewGroupSummary
        {
            GroupId = (int)g.GroupId,
            RecordCount = (int)g.RecordCount,
            PreviewText = firstRecords.TryGetValue((int)g.GroupId, out var first) ? Preview(first.OriginalValues, searchColumns) : "",
            MinScore = g.MinScore,
            MaxScore = g.MaxScore,
            IsReviewed = g.IsReviewed,
            Category = g.Category
        }).ToList();
    }

    /// <summary>
    /// With search columns Name and City and values Name=Ann, City=Rome this gives "Ann | Rome"; a
    /// missing column adds an empty piece. Without search columns only the first key of the values
    /// dictionary is shown.
    /// </summary>
    private static string Preview(Dictionary<string, string> values, List<string> searchColumns) =>
        string.Join(" | ", (searchColumns.Count > 0 ? searchColumns : values.Keys.Take(1))
            .Select(c => values.GetValueOrDefault(c, "")));

    /// <summary>
    /// Members come back best score first, with ties ordered by row number.
    /// </summary>
    public async Task<List<ReviewRecord>> GetRecordsInGroupAsync(string sessionId, int groupId) =>
        await QueryRecordsAsync(GroupMembers + """
            WHERE m.session_id = @SessionId AND m.group_id = @GroupId
            ORDER BY m.match_score DESC, m.row_number
            """, new { SessionId = sessionId, GroupId = groupId });

    /// <summary>
    /// The join keeps only the lowest group id a row belongs to, so a row that sits in two groups
    /// appears once. Rows in no group get a null GroupId, score 0 and category 'Singleton'.
    /// </summary>
    public async Task<List<ReviewRecord>> GetKeptRecordsAsync(string sessionId) =>
        await QueryRecordsAsync("""
            FROM records r
            LEFT JOIN group_members m ON m.session_id = r.session_id AND m.row_number = r.row_number
                AND m.group_id = (SELECT MIN(group_id) FROM group_members x WHERE x.session_id = r.session_id AND x.row_number = r.row_number)
            LEFT JOIN groups g ON g.session_id = m.session_id AND g.group_id = m.group_id
            WHERE r.session_id = @SessionId AND r.is_kept = 1
            ORDER BY r.row_number
            """, new { SessionId = sessionId });

    /// <summary>
    /// fromWhere must start with FROM and bind the aliases r, m and g that the SELECT list uses; m
    /// and g may come from LEFT JOINs, which is what the COALESCE calls handle.
    /// </summary>
    private async Task<List<ReviewRecord>> QueryRecordsAsync(string fromWhere, object parameters)
    {
        await using var connection = await OpenAsync();
        var rows = await connection.QueryAsync<RecordRow>($"""
            SELECT r.row_number AS RowNumber, m.group_id AS GroupId, COALESCE(m.match_score, 0.0) AS MatchScore,
                r.values_json AS ValuesJson, r.is_kept AS IsKept, g.reviewed_at AS ReviewedAt,
                COALESCE(g.category, 'Singleton') AS Category
            {fromWhere}
            """, parameters);
        // The row number doubles as the record id, since it is unique within a session.
        return rows.Select(r => new ReviewRecord
        {
            Id = (int)r.RowNumber,
            RowNumber = (int)r.RowNumber,
            GroupId = (int?)r.GroupId,
            MatchScore = r.MatchScore,
            IsKept = r.IsKept,
            ReviewedAt = r.ReviewedAt == null ? null : DateTime.Parse(r.ReviewedAt),
            OriginalValues = JsonSerializer.Deserialize<Dictionary<string, string>>(r.ValuesJson) ?? new(),
            Category = r.Category
        }).ToList();
    }

    public async Task UpdateRecordKeptStatusAsync(string sessionId, int rowNumber, bool isKept)
    {
        await using var connection = await OpenAsync();
        await connection.ExecuteAsync(
            "UPDATE records SET is_kept = @IsKept WHERE session_id = @SessionId AND row_number = @RowNumber",
            new { SessionId = sessionId, RowNumber = rowNumber, IsKept = isKept });
        // Every change also moves the session's updated_at forward.
        await TouchAsync(connection, sessionId);
    }

    public async Task MarkGroupReviewedAsync(string sessionId, int groupId, List<int> keptRowNumbers)
    {
        await using var connection = await OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var rows = await connection.QueryAsync<long>(
            "SELECT row_number FROM group_members WHERE session_id = @SessionId AND group_id = @GroupId",
            new { SessionId = sessionId, GroupId = groupId }, transaction);
        // Each member is set kept only if listed: for members 4, 6 and 8 with [4], rows 6 and 8
        // become removed, and an empty list removes them all. A row shared with another group
        // changes there too, since is_kept lives on the record.
        await connection.ExecuteAsync(
            "UPDATE records SET is_kept = @IsKept WHERE session_id = @SessionId AND row_number = @RowNumber",
            rows.Select(r => new { SessionId = sessionId, RowNumber = r, IsKept = keptRowNumbers.Contains((int)r) }), transaction);
        await connection.ExecuteAsync(
            "UPDATE groups SET reviewed_at = @Now WHERE session_id = @SessionId AND group_id = @GroupId",
            new { SessionId = sessionId, GroupId = groupId, Now = Now() }, transaction);
        // The transaction is passed on because Microsoft.Data.Sqlite refuses commands without it
        // while the connection has one open.
        await TouchAsync(connection, sessionId, transaction);
        await transaction.CommitAsync();
    }

    public async Task UnmarkGroupReviewedAsync(string sessionId, int groupId)
    {
        await using var connection = await OpenAsync();
        // Only the review mark is cleared; the kept flags stay as the last review left them.
        await connection.ExecuteAsync(
            "UPDATE groups SET reviewed_at = NULL WHERE session_id = @SessionId AND group_id = @GroupId",
            new { SessionId = sessionId, GroupId = groupId });
        await TouchAsync(connection, sessionId);
    }

    public async Task<List<string>> GetColumnNamesAsync(string sessionId) =>
        await QueryColumnsAsync(sessionId, searchOnly: false);

    public async Task<List<string>> GetSearchColumnNamesAsync(string sessionId) =>
        await QueryColumnsAsync(sessionId, searchOnly: true);

    private async Task<List<string>> QueryColumnsAsync(string sessionId, bool searchOnly)
    {
        await using var connection = await OpenAsync();
        // NOT @SearchOnly is true when all columns are wanted, which disables the is_search
        // filter.
        return (await connection.QueryAsync<string>(
            "SELECT name FROM session_columns WHERE session_id = @SessionId AND (is_search = 1 OR NOT @SearchOnly) ORDER BY ordinal",
            new { SessionId = sessionId, SearchOnly = searchOnly })).ToList();
    }

    public async Task<ReviewProgress> GetProgressAsync(string sessionId)
    {
        await using var connection = await OpenAsync();
        // The group counts cover NeedsReview groups only, while the record counts cover the whole
        // session.
        return await connection.QuerySingleAsync<ReviewProgress>("""
            SELECT
                (SELECT COUNT(*) FROM groups WHERE session_id = @SessionId AND category = @NeedsReview) AS TotalGroupsToReview,
                (SELECT COUNT(*) FROM groups WHERE session_id = @SessionId AND category = @NeedsReview AND reviewed_at IS NOT NULL) AS GroupsReviewed,
                (SELECT COUNT(*) FROM records WHERE session_id = @SessionId) AS TotalRecords,
                (SELECT COUNT(*) FROM records WHERE session_id = @SessionId AND is_kept = 1) AS RecordsKept
            """, new { SessionId = sessionId, NeedsReview });
    }

    public async Task<ExportStatistics> GetExportStatisticsAsync(string sessionId)
    {
        await using var connection = await OpenAsync();
        // COUNT(DISTINCT) counts a row once even when it belongs to several matching groups; a
        // kept row in a reviewed exact group is counted in both ReviewedKept and
        // All100PercentKept.
        return await connection.QuerySingleAsync<ExportStatistics>("""
            SELECT
                (SELECT COUNT(*) FROM records r WHERE r.session_id = @SessionId AND NOT EXISTS
                    (SELECT 1 FROM group_members m WHERE m.session_id = r.session_id AND m.row_number = r.row_number)) AS SingletonRecords,
                (SELECT COUNT(DISTINCT r.row_number) FROM records r
                    JOIN group_members m ON m.session_id = r.session_id AND m.row_number = r.row_number
                    JOIN groups g ON g.session_id = m.session_id AND g.group_id = m.group_id
                    WHERE r.session_id = @SessionId AND r.is_kept = 1 AND g.reviewed_at IS NOT NULL) AS ReviewedKept,
                (SELECT COUNT(DISTINCT r.row_number) FROM records r
                    JOIN group_members m ON m.session_id = r.session_id AND m.row_number = r.row_number
                    JOIN groups g ON g.session_id = m.session_id AND g.group_id = m.group_id
                    WHERE r.session_id = @SessionId AND r.is_kept = 1 AND g.category = @All100Percent) AS All100PercentKept,
                (SELECT COUNT(*) FROM records WHERE session_id = @SessionId AND is_kept = 1) AS TotalKept,
                (SELECT COUNT(*) FROM records WHERE session_id = @SessionId AND is_kept = 0) AS TotalRemoved
            """, new { SessionId = sessionId, All100Percent });
    }

    public async Task UpdateSessionStatusAsync(string sessionId, string status)
    {
        await using var connection = await OpenAsync();
        await connection.ExecuteAsync("UPDATE sessions SET status = @Status, updated_at = @Now WHERE id = @SessionId",
            new { SessionId = sessionId, Status = status, Now = Now() });
    }

    /// <summary>
    /// Finds the grouped records whose values contain the text or resemble it, best match first.
    /// </summary>
    public async Task<List<SearchResult>> SearchRecordsAsync(string sessionId, string searchText)
    {
        var results = new List<SearchResult>();
        // A blank query returns an empty list without opening the database.
        if (string.IsNullOrWhiteSpace(searchText))
            return results;

        var query = searchText.Trim().ToUpperInvariant();
        await using var connection = await OpenAsync();
        // The inner joins in GroupMembers limit the search to records in some group, and a row in
        // two groups is scanned once per group.
        var rows = await connection.QueryAsync<SearchRow>("""
            SELECT m.group_id AS GroupId, r.row_number AS RowNumber, r.values_json AS ValuesJson,
                g.reviewed_at IS NOT NULL AS IsReviewed
            """ + GroupMembers + """
            WHERE m.session_id = @SessionId
            ORDER BY m.group_id, r.row_number
            """, new { SessionId = sessionId });
        foreach (var row in rows)
        {
            foreach (var (column, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(row.ValuesJson) ?? new())
            {
                var text = value.ToUpperInvariant();
                // Both sides are upper-cased, so "smith" inside "John Smith" scores 1.0; otherwise
                // the similarity score decides, and 0.8 is the cut-off. Each matching column gives
                // its own result, so one record can appear several times.
                var score = text.Contains(query) ? 1.0 : SimilarityScorer.CalculateBestSimilarity(query, text);
                if (score >= 0.8)
                {
                    results.Add(new SearchResult
                    {
                        GroupId = (int)row.GroupId, RowNumber = (int)row.RowNumber, ColumnName = column,
                        MatchingValue = value, MatchScore = score, IsGroupReviewed = row.IsReviewed
                    });
                }
            }
        }
        // LINQ ordering is stable, so ties on score and group keep the row order of the query.
        return results.OrderByDescending(r => r.MatchScore).ThenBy(r => r.GroupId).ToList();
    }

    /// <summary>
    /// The scored pairs that touch the group; each side names its row's group (this group when the
    /// row is in it), so a pair to a record of another group is a cross-group match.
    /// </summary>
    public async Task<List<RecordMatchPair>> GetMatchPairsForGroupAsync(string sessionId, int groupId)
    {
        await using var connection = await OpenAsync();
        // Each side prefers the requested group when the row belongs to it, else the lowest group
        // it is in, else null. Example: pair (5, 12) where row 5 is in groups 2 and 3 and row 12
        // is in group 7, asked for group 3, gives GroupId1 3 and GroupId2 7.
        var rows = await connection.QueryAsync<PairRow>("""
            SELECT p.row1 AS RowNumber1, p.row2 AS RowNumber2, p.score AS Score,
                COALESCE((SELECT group_id FROM group_members WHERE session_id = p.session_id AND row_number = p.row1 AND group_id = @GroupId),
                    (SELECT MIN(group_id) FROM group_members WHERE session_id = p.session_id AND row_number = p.row1)) AS GroupId1,
                COALESCE((SELECT group_id FROM group_members WHERE session_id = p.session_id AND row_number = p.row2 AND group_id = @GroupId),
                    (SELECT MIN(group_id) FROM group_members WHERE session_id = p.session_id AND row_number = p.row2)) AS GroupId2
            FROM match_pairs p
            WHERE p.session_id = @SessionId AND EXISTS (SELECT 1 FROM group_members m
                WHERE m.session_id = p.session_id AND m.group_id = @GroupId AND m.row_number IN (p.row1, p.row2))
            ORDER BY p.score DESC
            """, new { SessionId = sessionId, GroupId = groupId });
        return rows.Select(r => new RecordMatchPair
        {
            RowNumber1 = (int)r.RowNumber1, RowNumber2 = (int)r.RowNumber2, Score = r.Score,
            GroupId1 = (int?)r.GroupId1, GroupId2 = (int?)r.GroupId2
        }).ToList();
    }

    /// <summary>
    /// Callers holding a transaction must pass it, for the same reason as in
    /// MarkGroupReviewedAsync.
    /// </summary>
    private static Task TouchAsync(SqliteConnection connection, string sessionId, SqliteTransaction? transaction = null) =>
        connection.ExecuteAsync("UPDATE sessions SET updated_at = @Now WHERE id = @SessionId",
            new { SessionId = sessionId, Now = Now() }, transaction);

    /// <summary>
    /// Mirrors the column aliases of QuerySessionsAsync: timestamps arrive as text and counts as
    /// 64-bit integers.
    /// </summary>
    private sealed class SessionRow
    {
        public string Id { get; set; } = "";
        public string Status { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string? SourceFilePath { get; set; }
        public string? SourceFileType { get; set; }
        public double Threshold { get; set; }
        public long TotalRecords { get; set; }
        public long TotalGroups { get; set; }
        public long SingletonCount { get; set; }
        public long All100Count { get; set; }
        public long NeedsReviewCount { get; set; }
    }

    /// <summary>
    /// IsReviewed maps the 0 or 1 from the reviewed_at test.
    /// </summary>
    private sealed class GroupRow
    {
        public long GroupId { get; set; }
        public double MinScore { get; set; }
        public double MaxScore { get; set; }
        public string Category { get; set; } = "";
        public bool IsReviewed { get; set; }
        public long RecordCount { get; set; }
    }

    /// <summary>
    /// GroupId and ReviewedAt are null for records in no group, as produced by the LEFT JOINs of
    /// GetKeptRecordsAsync.
    /// </summary>
    private sealed class RecordRow
    {
        public long RowNumber { get; set; }
        public long? GroupId { get; set; }
        public double MatchScore { get; set; }
        public string ValuesJson { get; set; } = "";
        public bool IsKept { get; set; }
        public string? ReviewedAt { get; set; }
        public string Category { get; set; } = "";
    }

    private sealed class SearchRow
    {
        public long GroupId { get; set; }
        public long RowNumber { get; set; }
        public string ValuesJson { get; set; } = "";
        public bool IsReviewed { get; set; }
    }

    /// <summary>
    /// Group ids are nullable because a pair side may belong to no group.
    /// </summary>
    private sealed class PairRow
    {
        public long RowNumber1 { get; set; }
        public long RowNumber2 { get; set; }
        public double Score { get; set; }
        public long? GroupId1 { get; set; }
        public long? GroupId2 { get; set; }
    }
}
