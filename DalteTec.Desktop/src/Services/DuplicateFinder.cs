/*
 * Finds groups of duplicate records. Rows are first filtered by each column's regex. Core's
 * DuplicateDetector then scores pairs on the search columns, and pairs that fail a column's
 * CharsToMatch rule are dropped. The remaining pairs are joined into groups. Rows are identified
 * throughout by their 1-based position, passed to the detector as text and parsed back. Each row's
 * normalized search values are cached and reused for the character rules and the per-record
 * trigram details. The grouping mode and the progress interval come from the app state, and
 * LoadWordLists reads the word lists from text files in the app-data Data folder.
 */
using System.Text.RegularExpressions;
using DalteTec.Core.Detection;
using DalteTec.Core.Matching;
using DalteTec.Core.Preprocessing;
using DalteTec.DataAccess.Abstractions;
using DalteTec.Desktop.Models;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Finds the groups of duplicate records among the records of a run, with Core's
/// DuplicateDetector over the search columns and the word lists in the app-data Data folder.
/// </summary>
public class DuplicateFinder
{
    /// <summary>
    /// Commas and both line-break characters, so lists written one per line, comma-separated, or
    /// with CRLF endings all split the same way.
    /// </summary>
    private static readonly char[] ListSeparators = { ',', '\r', '\n' };

    private readonly IServiceProvider? _serviceProvider;

    public DuplicateFinder(IServiceProvider? serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task<DuplicateFinderResult> FindDuplicatesAsync(
        IReadOnlyList<DataRecord> records,
        IReadOnlyList<ColumnConfig> columnConfigs,
        double similarityThreshold,
        int threadCount,
        IProgress<DetectionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Without a provider or the service, a default AppState supplies transitive grouping and a
        // report interval of 100.
        var appStateService = _serviceProvider?.GetService(typeof(IAppStateService)) as IAppStateService;
        var state = appStateService == null ? new AppState() : await appStateService.GetStateAsync();
        var transitive = state.UseTransitiveGrouping;

        // Match-only columns are compared like search columns, but only IsOutput columns appear in
        // the results.
        var searchColumns = columnConfigs.Where(c => c.IsSearchColumn || c.IsMatchOnly).ToList();
        var outputColumns = columnConfigs.Where(c => c.IsOutput).Select(c => c.ColumnName).ToList();
        // Each non-blank pattern is compiled once here, so an invalid pattern throws before any
        // comparing starts.
        var filters = columnConfigs
            .Where(c => !string.IsNullOrWhiteSpace(c.FilterPattern))
            .Select(c => (c.ColumnName, Pattern: new Regex(c.FilterPattern)))
            .ToList();

        // Only records whose values match every filter pattern are compared; rows keep their
        // 1-based position in the records passed in.
        var rows = Enumerable.Range(1, records.Count)
            .Where(row => filters.All(f => f.Pattern.IsMatch(records[row - 1].GetString(f.ColumnName))))
            .ToList();
        // The filtered count is set even when no comparing follows.
        var result = new DuplicateFinderResult { RecordsAfterFiltering = rows.Count };
        // With no search or match-only columns, the result holds only the filtered count and no
        // groups.
        if (searchColumns.Count == 0)
            return result;

        var wordLists = LoadWordLists(_serviceProvider);
        // ToDictionary throws if two search columns share a name.
        var columnOptions = searchColumns.ToDictionary(c => c.ColumnName, ToColumnOptions);
        // ParallelDegree is at least 1, and parallel processing is on only for two or more
        // threads. For example, a threadCount of 0 gives degree 1 and no parallelism.
        var options = new DetectionOptions
        {
            Threshold = similarityThreshold,
            ParallelDegree = Math.Max(1, threadCount),
            EnableParallelProcessing = threadCount > 1,
            MatchingColumns = searchColumns.Select(c => c.ColumnName).ToList(),
            ColumnOptions = columnOptions,
            WordLists = wordLists,
            Progress = progress == null ? null : new EveryNthRecordProgress(progress, state.ReportEveryRecords),
            CancellationToken = cancellationToken
        };

        // Reads the raw values by 1-based row, so row 1 reads records[0].
        Dictionary<string, string> SearchValues(int row) =>
            searchColumns.ToDictionary(c => c.ColumnName, c => records[row - 1].GetString(c.ColumnName));

        // Detection runs on a worker thread. Each id is the row number as text; for example, row 7
        // becomes "7".
        var matches = await Task.Run(() => new DuplicateDetector(options).DetectDuplicates(
            rows, row => row.ToString(), SearchValues), cancellationToken);

        // The CharsToMatch rules are checked on the values as the detector compared them.
        var preprocessor = new TextPreprocessor(wordLists);
        var textOptions = columnOptions.ToDictionary(kv => kv.Key, kv =>
        {
            // The options are cloned, so turning phonetic search off here leaves columnOptions,
            // which the detector used, unchanged.
            var text = kv.Value.Clone();
            text.UsePhoneticSearch = false;
            return text;
        });
        var normalized = new Dictionary<int, Dictionary<string, string>>();
        // Each row is preprocessed at most once; later calls for the same row return the cached
        // dictionary.
        Dictionary<string, string> Normalized(int row) =>
            normalized.TryGetValue(row, out var values)
                ? values
                : normalized[row] = preprocessor.ProcessFields(SearchValues(row), textOptions);

        foreach (var match in matches.Results)
        {
            // Checked on each pair, so a cancel during this loop throws
            // OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            // The ids parse back because they are the row numbers that row.ToString() produced.
            int row1 = int.Parse(match.Record1Id), row2 = int.Parse(match.Record2Id);
            var values1 = Normalized(row1);
            var values2 = Normalized(row2);
            // A pair is kept only if every search column passes its rule. For example, with "= 3",
            // the values "smith" and "smyth" compare "smi" with "smy", and the pair is dropped.
            // Rows are stored smaller first.
            if (searchColumns.All(c => CheckCharConstraint(values1[c.ColumnName], values2[c.ColumnName], c.CharsToMatch).passed))
                result.MatchPairs.Add(new RecordMatchPair { RowNumber1 = Math.Min(row1, row2), RowNumber2 = Math.Max(row1, row2), Score = match.Score });
        }

        // Each kept pair is recorded from both rows, so the map is symmetric and every row in a
        // pair is a key. A repeated pair keeps its later score.
        var neighbours = new Dictionary<int, Dictionary<int, double>>();
        foreach (var pair in result.MatchPairs)
        {
            AddNeighbour(neighbours, pair.RowNumber1, pair.RowNumber2, pair.Score);
            AddNeighbour(neighbours, pair.RowNumber2, pair.RowNumber1, pair.Score);
        }

        // Groups are numbered 1, 2, and so on, in the order produced, which follows ascending
        // start row.
        foreach (var members in transitive ? ConnectedGroups(neighbours) : DirectMatchGroups(neighbours))
        {
            var group = new DuplicateGroup { GroupId = result.Groups.Count + 1 };
            foreach (var row in members.OrderBy(r => r))
            {
                // A member's score is its best score to another member of the same group. Every
                // member has such a score, since groups come only from kept pairs.
                var (best, score) = neighbours[row].Where(n => members.Contains(n.Key)).MaxBy(n => n.Value);
                // Trigram counts compare the member's normalized values, joined with spaces,
                // against those of its best match.
                var (_, total, hits) = SimilarityScorer.CalculateTrigramSimilarityWithDetails(
                    string.Join(" ", Normalized(row).Values), string.Join(" ", Normalized(best).Values));
                group.Records.Add(new DuplicateRecord
                {
                    RowNumber = row,
                    MatchScore = score,
                    TotalTrigrams = total,
                    MatchingTrigrams = hits,
                    OriginalValues = outputColumns.ToDictionary(c => c, c => records[row - 1].GetString(c))
                });
            }
            result.Groups.Add(group);
        }

        // In non-transitive mode a row can sit in several groups, so the next total counts it once
        // per group.
        result.DuplicateGroupsFound = result.Groups.Count;
        result.TotalDuplicateRecords = result.Groups.Sum(g => g.Records.Count);
        return result;
    }

    /// <summary>
    /// Passes on Core's preprocessing reports only at every N-th record (the "Report progress
    /// every N records" setting) and at the last one; Core reports the comparing phase sparingly
    /// itself, so those pass as they come.
    /// </summary>
    private sealed class EveryNthRecordProgress : IProgress<DetectionProgress>
    {
        private readonly IProgress<DetectionProgress> _progress;
        private readonly int _every;

        public EveryNthRecordProgress(IProgress<DetectionProgress> progress, int every)
        {
            _progress = progress;
            _every = every;
        }

        public void Report(DetectionProgress value)
        {
            // Phases other than preprocessing pass unfiltered. With every set to 100 and a total
            // of 250, preprocessing reports at 100, 200 and 250.
            if (value.Phase != DetectionPhase.Preprocessing || value.Processed % _every == 0 || value.Processed == value.Total)
                _progress.Report(value);
        }
    }

    private static void AddNeighbour(Dictionary<int, Dictionary<int, double>> neighbours, int row, int other, double score)
    {
        if (!neighbours.TryGetValue(row, out var scores))
            neighbours[row] = scores = new Dictionary<int, double>();
        // The score is assigned rather than added, so each neighbour has one entry.
        scores[other] = score;
    }

    /// <summary>Transitive grouping: every record linked through any chain of matches.</summary>
    private static IEnumerable<HashSet<int>> ConnectedGroups(Dictionary<int, Dictionary<int, double>> neighbours)
    {
        var seen = new HashSet<int>();
        // Starts are visited in ascending order, so each group begins at its smallest row and the
        // group order is stable.
        foreach (var start in neighbours.Keys.OrderBy(r => r))
        {
            // A row already reached from an earlier start belongs to that start's group and is
            // skipped.
            if (!seen.Add(start))
                continue;
            var group = new HashSet<int> { start };
            // A depth-first walk with an explicit stack. Pairs 1–4 and 4–9 give one group {1, 4,
            // 9} here. Direct grouping would give {1, 4}, {1, 4, 9} and {4, 9}.
            var pending = new Stack<int>(new[] { start });
            while (pending.Count > 0)
            {
                foreach (var next in neighbours[pending.Pop()].Keys)
                {
                    if (seen.Add(next))
                    {
                        group.Add(next);
                        pending.Push(next);
                    }
                }
            }
            yield return group;
        }
    }

    /// <summary>
    /// Non-transitive grouping: each record with the records it matches directly. Groups that
    /// repeat or lie inside another are left to the caller's subset removal.
    /// </summary>
    private static IEnumerable<HashSet<int>> DirectMatchGroups(Dictionary<int, Dictionary<int, double>> neighbours) =>
        neighbours.Keys.OrderBy(r => r).Select(row => new HashSet<int>(neighbours[row].Keys) { row });

    /// <summary>
    /// Maps a column's settings to Core's options, as the Playground window maps its checkboxes.
    /// </summary>
    private static ColumnOptions ToColumnOptions(ColumnConfig c) => new()
    {
        EquateSynonyms = c.EquateSynonyms,
        EquateAddressAbbreviations = c.EquateAddressAbbreviations,
        RemoveHonorifics = c.RemoveTitles,
        RemovePunctuation = c.RemovePunctuation,
        RemoveArticles = c.RemoveArticles,
        RemoveCustomWords = c.RemoveCustom,
        RemoveAllBlanks = c.RemoveBlanks,
        RemoveConsecutiveBlanks = c.RemoveConsecutiveBlanks,
        RemoveDigits = c.RemoveNumerics,
        RemoveNonDigits = c.RemoveNonNumerics,
        IgnoreCase = !c.CaseSensitive,
        UsePhoneticSearch = c.UsePhoneticMatch,
        IgnoreWordOrder = c.IgnoreWordOrder,
        Weight = c.Weight
    };

    /// <summary>
    /// Builds word lists from text files in the Data folder. A missing file leaves its list as
    /// WordLists sets it. An exception skips the remaining files and Compile, and a WordLists
    /// object is still returned.
    /// </summary>
    public static WordLists LoadWordLists(IServiceProvider? serviceProvider)
    {
        var wordLists = new WordLists();

        // Get data directory path
        string dataDir;
        if (serviceProvider != null)
        {
            var appStateService = serviceProvider.GetService(typeof(IAppStateService))
                as IAppStateService;
            // The Data folder sits under the app state service's directory when one is registered;
            // otherwise a fixed folder under local application data is used.
            dataDir = appStateService != null
                ? System.IO.Path.Combine(appStateService.GetAppDataDirectory(), "Data")
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Contoso,Inc", "DalteTec", "Data");
        }
        else
        {
            dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Contoso,Inc", "DalteTec", "Data");
        }

        try
        {
            // Load honorifics
            var honorificsPath = System.IO.Path.Combine(dataDir, "honorific.txt");
            if (System.IO.File.Exists(honorificsPath))
            {
                var content = System.IO.File.ReadAllText(honorificsPath);
                // The file is split on commas and line breaks (App's merge appends missing defaults
                // as new lines), entries are trimmed and empty ones dropped; for example " Mr, ,Dr "
                // yields ["Mr", "Dr"].
                wordLists.Honorifics = content.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            // Load articles
            var articlesPath = System.IO.Path.Combine(dataDir, "articles.txt");
            if (System.IO.File.Exists(articlesPath))
            {
                var content = System.IO.File.ReadAllText(articlesPath);
                wordLists.Articles = content.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            // Load custom words
            var customPath = System.IO.Path.Combine(dataDir, "custom.txt");
            if (System.IO.File.Exists(customPath))
            {
                var content = System.IO.File.ReadAllText(customPath);
                // A custom file holding only whitespace leaves CustomWords as it was.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    wordLists.CustomWords = content.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }
            }

            // Load synonyms
            var synonymsPath = System.IO.Path.Combine(dataDir, "synonyms.txt");
            if (System.IO.File.Exists(synonymsPath))
            {
                var lines = System.IO.File.ReadAllLines(synonymsPath);
                // Synonyms and abbreviations are read line by line; the word files above are
                // also split on commas.
                wordLists.LoadSynonymsFromLines(lines);
            }

            // Load address abbreviations
            var abbreviationsPath = System.IO.Path.Combine(dataDir, "address_abbreviations.txt");
            if (System.IO.File.Exists(abbreviationsPath))
            {
                var lines = System.IO.File.ReadAllLines(abbreviationsPath);
                wordLists.LoadAddressAbbreviationsFromLines(lines);
            }

            // Compile word lists
            wordLists.Compile();
        }
        catch
        {
            // Ignore errors loading word lists
        }

        return wordLists;
    }

    /// <summary>
    /// Tests one column's CharsToMatch rule on two values and returns whether they pass, with a
    /// message. The rule text is read without regard to case; the values are compared exactly.
    /// </summary>
    public static (bool passed, string message) CheckCharConstraint(string val1, string val2, string constraint)
    {
        // Trimming and upper-casing let "all", " None " and "=0" all be read.
        constraint = constraint.Trim().ToUpperInvariant();

        if (constraint == "= 0" || constraint == "=0")
        {
            // "= 0" and "=0" apply no rule.
            return (true, "No constraint (= 0)");
        }

        if (constraint == "ALL")
        {
            var passed = val1 == val2;
            return (passed, passed ? "PASS: Values match exactly" : "FAIL: Values do not match exactly");
        }

        if (constraint == "NONE")
        {
            return (true, "PASS: No matching required");
        }

        // Parse "= N" (first N chars must match)
        if (constraint.StartsWith("="))
        {
            var numPart = constraint.Substring(1).Trim();
            // N must be a positive integer, so "= 3" and "=3" both give 3. A value shorter than N
            // is compared whole. For example, "ab" against "abc" with N = 3 compares "ab" with
            // "abc" and fails.
            if (int.TryParse(numPart, out int n) && n > 0)
            {
                var sub1 = val1.Length >= n ? val1.Substring(0, n) : val1;
                var sub2 = val2.Length >= n ? val2.Substring(0, n) : val2;
                var passed = sub1 == sub2;
                return (passed, passed
                    ? $"PASS: First {n} chars match [{sub1}] = [{sub2}]"
                    : $"FAIL: First {n} chars differ [{sub1}] != [{sub2}]");
            }
        }

        // Parse "<> N" (first N chars must differ)
        if (constraint.StartsWith("<>"))
        {
            // "<> 2" passes when the first two characters differ. For example, "AB1" and "AC1"
            // compare "AB" with "AC" and pass.
            var numPart = constraint.Substring(2).Trim();
            if (int.TryParse(numPart, out int n) && n > 0)
            {
                var sub1 = val1.Length >= n ? val1.Substring(0, n) : val1;
                var sub2 = val2.Length >= n ? val2.Substring(0, n) : val2;
                var passed = sub1 != sub2;
                return (passed, passed
                    ? $"PASS: First {n} chars differ [{sub1}] != [{sub2}]"
                    : $"FAIL: First {n} chars match [{sub1}] = [{sub2}]");
            }
        }

        // Any other text, such as "= -1" or "<> x", passes, so such a rule never drops a pair.
        return (true, "Unknown constraint: " + constraint);
    }
}
