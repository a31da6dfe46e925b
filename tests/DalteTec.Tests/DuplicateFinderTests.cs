/*
 * Runs DuplicateFinder end to end on records read from temporary CSV files. ReadCsv writes a
 * Name,City file and reads it back through CsvDataSource. Columns builds a searched Name column
 * and a plain City column that a test can adjust. Services supplies the app state that holds the
 * grouping mode and creates the Data folder for word lists. Find runs detection with no progress
 * reporting, and RowSets reduces the result to row numbers per group so tests can compare exact
 * arrays.
 */
using DalteTec.Core.Detection;
using DalteTec.DataAccess.Abstractions;
using DalteTec.DataAccess.Sources;
using DalteTec.DataAccess.Writers;
using DalteTec.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalteTec.Tests;

/// <summary>Find duplicates as MainWindow.OnFindDuplicatesClicked runs it: records from a source through DuplicateFinder.</summary>
[Collection("AppData")]
public class DuplicateFinderTests
{
    /// <summary>
    /// The header is prepended, so data rows are numbered from 1 in the order given; the source's
    /// Name is the table to read.
    /// </summary>
    private static async Task<List<DataRecord>> ReadCsv(params string[] lines)
    {
        var path = DataAccessTests.TempPath(".csv");
        await File.WriteAllLinesAsync(path, lines.Prepend("Name,City"));
        using var source = new CsvDataSource(path);
        await source.ConnectAsync();
        return (await source.ReadRecordsAsync(source.Name)).ToList();
    }

    /// <summary>
    /// Rows 1-2 and 4-5 hold near-duplicate names; row 3 has no near match.
    /// </summary>
    private static readonly string[] People =
    {
        "John Smith,Leeds", "Jon Smith,Leeds", "Margaret Thornbury,York", "Katherine Jones,York", "Catherine Jones,Leeds"
    };

    /// <summary>
    /// Only Name is searched. City is carried along so it appears in OriginalValues and can be
    /// filtered, and the callbacks let a test change either column's settings.
    /// </summary>
    private static List<ColumnConfig> Columns(Action<ColumnConfig>? name = null, Action<ColumnConfig>? city = null)
    {
        var nameColumn = new ColumnConfig { ColumnName = "Name", IsSearchColumn = true };
        var cityColumn = new ColumnConfig { ColumnName = "City" };
        name?.Invoke(nameColumn);
        city?.Invoke(cityColumn);
        return new List<ColumnConfig> { nameColumn, cityColumn };
    }

    private static ServiceProvider Services(bool transitive = true)
    {
        // AppStateService is a singleton, so the state changed here is the one DuplicateFinder
        // gets from the same provider.
        var provider = new ServiceCollection().AddSingleton<IAppStateService, AppStateService>().BuildServiceProvider();
        var appState = provider.GetRequiredService<IAppStateService>();
        // This blocks on the async load and sets the flag on the returned state object; nothing
        // here saves it to disk.
        appState.GetStateAsync().Result.UseTransitiveGrouping = transitive;
        // This creates the Data folder under app data that the word-list test copies its files
        // into.
        Directory.CreateDirectory(Path.Combine(appState.GetAppDataDirectory(), "Data"));
        return provider;
    }

    private static async Task<DuplicateFinderResult> Find(List<DataRecord> records, List<ColumnConfig> columns,
        double threshold = 0.8, IServiceProvider? services = null) =>
        await new DuplicateFinder(services ?? Services()).FindDuplicatesAsync(records, columns, threshold, 2, null, CancellationToken.None);

    /// <summary>
    /// Group order and record order are kept, so tests can compare nested arrays exactly.
    /// </summary>
    private static List<int[]> RowSets(DuplicateFinderResult result) =>
        result.Groups.Select(g => g.Records.Select(r => r.RowNumber).ToArray()).ToList();

    [Fact]
    public async Task NearDuplicatesFromACsvFile_ComeBackAsGroups()
    {
        var result = await Find(await ReadCsv(People), Columns());

        // The result has two groups holding four records, all five rows passed filtering, and
        // every grouped score lies between 0.8 and 1.
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 4, 5 } }, RowSets(result));
        Assert.Equal((2, 4, 5), (result.DuplicateGroupsFound, result.TotalDuplicateRecords, result.RecordsAfterFiltering));
        Assert.All(result.Groups.SelectMany(g => g.Records), r => Assert.InRange(r.MatchScore, 0.8, 1.0));
        // OriginalValues carries both columns, not just the searched one.
        Assert.Equal("Jon Smith", result.Groups[0].Records[1].OriginalValues["Name"]);
        Assert.Equal("Leeds", result.Groups[0].Records[1].OriginalValues["City"]);
        Assert.Contains(result.MatchPairs, p => (p.RowNumber1, p.RowNumber2) == (1, 2));
    }

    [Theory]
    [InlineData("= 1", 1)]
    [InlineData("<> 1", 1)]
    [InlineData("All", 0)]
    [InlineData("None", 2)]
    public async Task CharsToMatch_DropsPairsThatBreakTheRule(string rule, int groups)
    {
        // With the People rows, "= 1" and "<> 1" each leave one group, "All" leaves none and
        // "None" leaves both.
        var result = await Find(await ReadCsv(People), Columns(name: c => c.CharsToMatch = rule));
        Assert.Equal(groups, result.Groups.Count);
    }

    [Fact]
    public async Task FilterPattern_ChoosesTheRecordsThatAreCompared()
    {
        // The pattern is matched against City, so only the three Leeds rows (1, 2 and 5) are
        // compared. Katherine Jones in York is dropped, so row 5 has no partner.
        var result = await Find(await ReadCsv(People), Columns(city: c => c.FilterPattern = "^Leeds$"));

        Assert.Equal(3, result.RecordsAfterFiltering);
        Assert.Equal(new[] { new[] { 1, 2 } }, RowSets(result));
    }

    [Fact]
    public async Task Grouping_TransitiveJoinsAChain_NonTransitiveKeepsDirectMatches()
    {
        var records = await ReadCsv("Anna Marie Jones,Leeds", "Anna Maria Jonas,Leeds", "Ana Mara Jonas,Leeds");

        // At 0.93 the same three rows group differently by mode: transitive gives one group, while
        // non-transitive gives the three groups asserted below.
        var transitive = await Find(records, Columns(), 0.93, Services(transitive: true));
        var direct = await Find(records, Columns(), 0.93, Services(transitive: false));

        Assert.Equal(new[] { new[] { 1, 2, 3 } }, RowSets(transitive));
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 1, 2, 3 }, new[] { 2, 3 } }, RowSets(direct));
    }

    /// <summary>
    /// Every report is stored synchronously and in order, unlike Progress&lt;T&gt;, so the list is
    /// complete when the run returns.
    /// </summary>
    private sealed class Reports : List<DetectionProgress>, IProgress<DetectionProgress>
    {
        public void Report(DetectionProgress value) => Add(value);
    }

    [Fact]
    public async Task Progress_PassesOnPreprocessingAtEveryNthRecordAndTheLast()
    {
        // With 250 rows and an interval of 100, preprocessing reports come at 100, 200 and the
        // final 250.
        var records = await ReadCsv(Enumerable.Range(1, 250).Select(i => $"Person {i},Leeds").ToArray());
        var services = Services();
        (await services.GetRequiredService<IAppStateService>().GetStateAsync()).ReportEveryRecords = 100;
        var reports = new Reports();

        await new DuplicateFinder(services).FindDuplicatesAsync(records, Columns(), 0.8, 1, reports, CancellationToken.None);

        Assert.Equal(new long[] { 100, 200, 250 }, reports.Where(p => p.Phase == DetectionPhase.Preprocessing).Select(p => p.Processed));
        Assert.Contains(reports, p => p.Phase == DetectionPhase.Comparing);
    }

    [Fact]
    public async Task WordLists_AreReadFromTheShippedDataFiles()
    {
        var services = Services();
        var dataDir = Path.Combine(services.GetRequiredService<IAppStateService>().GetAppDataDirectory(), "Data");
        // The shipped synonyms list is copied into the app-data Data folder, overwriting any
        // earlier copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "synonyms.txt"), Path.Combine(dataDir, "synonyms.txt"), true);
        // App's merge appends a missing default as a new line.
        File.WriteAllText(Path.Combine(dataDir, "honorific.txt"),
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "honorific.txt")) + "\nBaron");
        // The expected pairs are Bob/Robert, through synonyms, and "Baron Smith"/"Smith", once the
        // title is removed.
        var records = await ReadCsv("Bob Jones,Leeds", "Robert Jones,York", "Baron Smith,Leeds", "Smith,York");

        var result = await Find(records, Columns(name: c => { c.EquateSynonyms = true; c.RemoveTitles = true; }), 0.99, services);

        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 } }, RowSets(result));
        // Both files are deleted so other tests see no custom lists.
        File.Delete(Path.Combine(dataDir, "synonyms.txt"));
        File.Delete(Path.Combine(dataDir, "honorific.txt"));
    }

    [Fact]
    public async Task ExcelWriter_WritesARunThatExcelDataSourceReadsBack()
    {
        var result = await Find(await ReadCsv(People), Columns());
        // The columns follow the export layout: group, row, a percentage score and the original
        // values.
        var headers = new[] { "Group ID", "Record ID", "Match Score", "Name", "City" };
        var rows = result.Groups.SelectMany(g => g.Records.Select(r => new[]
            { g.GroupId.ToString(), r.RowNumber.ToString(), $"{r.MatchScore:P0}", r.OriginalValues["Name"], r.OriginalValues["City"] })).ToList();
        // The lowest score in each group is passed to the writer together with the 0.8 threshold.
        var lowest = result.Groups.ToDictionary(g => g.GroupId, g => g.Records.Min(r => r.MatchScore));
        var summary = new List<(string, string)> { ("--- Run Summary ---", ""), ("Duplicate Groups Found", "2") };
        var settings = new List<List<string>> { new() { "Column", "Role" }, new() { "Name", "Search" } };
        var path = DataAccessTests.TempPath(".xlsx");

        // The summary and settings end up in a second sheet named Log, next to Duplicates.
        ExcelWriter.WriteTable(path, headers, rows, "Duplicates", lowest, 0.8, summary, settings, true);

        using var source = new ExcelDataSource(path);
        await source.ConnectAsync();
        Assert.Equal(new[] { "Duplicates", "Log" }, await source.GetTablesAsync());
        var read = await source.ReadRecordsAsync("Duplicates");
        // Rows are read back in the order written, so the third row belongs to group 2.
        Assert.Equal(new[] { "John Smith", "Jon Smith", "Katherine Jones", "Catherine Jones" }, read.Select(r => r.GetString("Name")));
        Assert.Equal("2", read[2].GetString("Group ID"));
        var log = await source.ReadRecordsAsync("Log");
        // Summary pairs are read back under the Setting and Value headers.
        Assert.Contains(log, r => r.GetString("Setting") == "Duplicate Groups Found" && r.GetString("Value") == "2");
    }
}
