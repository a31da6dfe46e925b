/*
 * Saves a duplicate-detection run with ReviewDatabaseService and then walks through it as the
 * review window does. SaveRun writes names to a CSV with a Length column and runs DuplicateFinder
 * with the chosen grouping mode and threshold. It then stores the result as a session and returns
 * the session ID with the records. Tests read counts, groups, records and match pairs, mark and
 * unmark groups reviewed, export kept records to Excel or CSV, and look up an unknown ID.
 */
using DalteTec.DataAccess.Abstractions;
using DalteTec.DataAccess.Sources;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DalteTec.Tests;

/// <summary>A run saved for review, reviewed and exported, as the review window drives it.</summary>
[Collection("AppData")]
public class ReviewTests
{
    /// <summary>
    /// One database service is shared by every test; sessions are told apart by the ID each SaveRun
    /// returns.
    /// </summary>
    private static readonly ReviewDatabaseService Database = new(new AppStateService());

    private static async Task<(string SessionId, List<DataRecord> Records)> SaveRun(bool transitive, double threshold, params string[] names)
    {
        var path = DataAccessTests.TempPath(".csv");
        // Length holds each name's character count, giving every row a second, unsearched value.
        await File.WriteAllLinesAsync(path, names.Select(n => $"{n},{n.Length}").Prepend("Name,Length"));
        using var source = new CsvDataSource(path);
        await source.ConnectAsync();
        var records = (await source.ReadRecordsAsync(source.Name)).ToList();

        var appState = new AppStateService();
        (await appState.GetStateAsync()).UseTransitiveGrouping = transitive;
        var provider = new ServiceCollection()
            .AddSingleton<IAppStateService>(appState).BuildServiceProvider();
        var columns = new[]
        {
            new ColumnConfig { ColumnName = "Name", IsSearchColumn = true }, new ColumnConfig { ColumnName = "Length" }
        };
        var result = await new DuplicateFinder(provider).FindDuplicatesAsync(records, columns, threshold, 1, null, CancellationToken.None);
        var configs = new[] { new ColumnConfiguration { ColumnName = "Name", IsSearchColumn = true }, new ColumnConfiguration { ColumnName = "Length" } };
        // The run is stored with its source path, a "CSV" type, the threshold and the column
        // settings; the returned ID keys every later query.
        return (await Database.CreateSessionAsync(result, records, path, "CSV", threshold, configs), records);
    }

    /// <summary>
    /// Rows 1-2 and 4-5 are near matches, rows 6-7 are identical and row 3 stands alone.
    /// </summary>
    private static readonly string[] People =
        { "John Smith", "Jon Smith", "Margaret Thornbury", "Katherine Jones", "Catherine Jones", "Peter Brown", "Peter Brown" };

    [Fact]
    public async Task SavedRun_IsReadBackAsASession()
    {
        var (sessionId, _) = await SaveRun(true, 0.8, People);

        var session = await Database.GetSessionAsync(sessionId);
        Assert.NotNull(session);
        // There are seven records in three groups: one singleton, one group matching at 100%
        // throughout, and two groups needing review.
        Assert.Equal(("in_progress", 7, 3), (session!.Status, session.TotalRecordsProcessed, session.TotalGroups));
        Assert.Equal((1, 1, 2), (session.SingletonCount, session.All100PercentCount, session.NeedsReviewCount));
        Assert.Equal(new[] { "Name", "Length" }, await Database.GetColumnNamesAsync(sessionId));
        Assert.Equal(new[] { "Name" }, await Database.GetSearchColumnNamesAsync(sessionId));

        var groups = await Database.GetGroupsNeedingReviewAsync(sessionId);
        // By default only groups needing review come back, each previewed by its first name;
        // including 100% matches adds the third group.
        Assert.Equal(new[] { 1, 2 }, groups.Select(g => g.GroupId));
        Assert.Equal("John Smith", groups[0].PreviewText);
        Assert.Equal(3, (await Database.GetGroupsNeedingReviewAsync(sessionId, include100PercentMatches: true)).Count);

        var records = await Database.GetRecordsInGroupAsync(sessionId, 1);
        Assert.Equal(new[] { 1, 2 }, records.Select(r => r.RowNumber).Order());
        Assert.Equal("Jon Smith", records.Single(r => r.RowNumber == 2).OriginalValues["Name"]);

        var pair = Assert.Single(await Database.GetMatchPairsForGroupAsync(sessionId, 1));
        Assert.Equal((1, 2, false), (pair.RowNumber1, pair.RowNumber2, pair.IsCrossGroupMatch));

        var found = await Database.SearchRecordsAsync(sessionId, "Katherine");
        // A text search finds Katherine Jones as row 4 in group 2.
        Assert.Equal((2, 4), (found[0].GroupId, found[0].RowNumber));
    }

    [Fact]
    public async Task MatchPairs_ToARecordOfAnotherGroup_AreCrossGroup()
    {
        // Non-transitive grouping at 0.93 puts rows 1 and 2 in group 1. Its 2-3 pair reaches a
        // record outside that group, so it is flagged as cross-group.
        var (sessionId, _) = await SaveRun(false, 0.93, "Anna Marie Jones", "Anna Maria Jonas", "Ana Mara Jonas", "Zed");

        var pairs = await Database.GetMatchPairsForGroupAsync(sessionId, 1);

        Assert.Contains(pairs, p => (p.RowNumber1, p.RowNumber2, p.IsCrossGroupMatch) == (1, 2, false));
        Assert.Contains(pairs, p => (p.RowNumber1, p.RowNumber2, p.IsCrossGroupMatch) == (2, 3, true));
    }

    [Fact]
    public async Task MarkingAGroupReviewed_ChangesProgressAndKeptRecords()
    {
        var (sessionId, _) = await SaveRun(true, 0.8, People);
        // Before review there are two groups to review, none reviewed and six records kept, which
        // is seven rows minus one Peter Brown.
        Assert.Equal((2, 0, 6), await Progress(sessionId));

        // Keeping only row 1 in group 1 drops Jon Smith, so five records remain: rows 1, 3, 4, 5
        // and 6.
        await Database.MarkGroupReviewedAsync(sessionId, 1, new List<int> { 1 });

        Assert.Equal((2, 1, 5), await Progress(sessionId));
        Assert.Equal(new[] { 1, 3, 4, 5, 6 }, (await Database.GetKeptRecordsAsync(sessionId)).Select(r => r.RowNumber));
        Assert.True((await Database.GetGroupsNeedingReviewAsync(sessionId))[0].IsReviewed);

        // Unmarking sets the reviewed count back to 0, while the kept count stays at 5.
        await Database.UnmarkGroupReviewedAsync(sessionId, 1);
        Assert.Equal((2, 0, 5), await Progress(sessionId));
    }

    private static async Task<(int, int, int)> Progress(string sessionId)
    {
        var progress = await Database.GetProgressAsync(sessionId);
        return (progress.TotalGroupsToReview, progress.GroupsReviewed, progress.RecordsKept);
    }

    [Theory]
    [InlineData("xlsx")]
    [InlineData("csv")]
    public async Task Export_WritesTheKeptRecords_AndCompletesTheSession(string format)
    {
        var (sessionId, _) = await SaveRun(true, 0.8, People);
        // Group 2 keeps only row 5, Catherine Jones; group 1 is left unreviewed and still keeps
        // both of its rows.
        await Database.MarkGroupReviewedAsync(sessionId, 2, new List<int> { 5 });
        var path = DataAccessTests.TempPath("." + format);

        var stats = await new ReviewExportService(Database).ExportAsync(sessionId, path, format);

        // Five records are kept (one singleton, one reviewed and one from the 100% group among
        // them) and two are removed: Katherine Jones and one Peter Brown.
        Assert.Equal((1, 1, 1, 5, 2), (stats.SingletonRecords, stats.ReviewedKept, stats.All100PercentKept, stats.TotalKept, stats.TotalRemoved));
        IDataSource source = format == "xlsx" ? new ExcelDataSource(path) : new CsvDataSource(path);
        using (source)
        {
            await source.ConnectAsync();
            // An Excel export goes to a Deduplicated sheet, while a CSV's table is the source's
            // own name.
            var table = format == "xlsx" ? "Deduplicated" : source.Name;
            Assert.Equal(new[] { "Name", "Length" }, await source.GetColumnsAsync(table));
            var names = (await source.ReadRecordsAsync(table)).Select(r => r.GetString("Name"));
            Assert.Equal(new[] { "John Smith", "Jon Smith", "Margaret Thornbury", "Catherine Jones", "Peter Brown" }, names);
        }
        // Exporting also marks the session completed.
        Assert.Equal("completed", (await Database.GetSessionAsync(sessionId))!.Status);
    }

    [Fact]
    public async Task UnknownSession_IsNull()
    {
        // An unknown ID gives null instead of throwing.
        Assert.Null(await Database.GetSessionAsync("no-such-session"));
    }
}
