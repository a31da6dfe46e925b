/*
 * Runs one duplicate search from the window's current settings and writes the result to a
 * timestamped CSV or Excel file. The click handler checks the license, loads the source records on
 * a background thread, and passes them with copied column settings to the finder, whose progress
 * is shown on the UI thread. It then narrows the groups: exact-match-only groups are dropped
 * unless exact matches are included, subset groups are removed, and trial mode keeps three groups
 * chosen at random. It then builds the output rows, a run summary and a column-settings table, and
 * stores the result for review. The cancellation token source is shared with the rest of the
 * window and lives only for the length of one run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using NuGet.Versioning;
using Velopack;
using Velopack.Sources;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;
using DalteTec.Core.Detection;
using DalteTec.DataAccess.Abstractions;
using DalteTec.DataAccess.Writers;

using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace DalteTec.Desktop;

/// <summary>
/// Duplicate records finder window
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Token source for the run in progress. Each click disposes the old one and makes a new one,
    /// and the finally block disposes it and sets it back to null, so it holds a value only while a
    /// search is running.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    /// <summary>
    /// Async void event handler, so nothing awaits it: every failure has to be handled by the catch
    /// blocks inside, or it would reach the dispatcher unhandled. The finally block always restores
    /// the buttons, even when the method returns early.
    /// </summary>
    private async void OnFindDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Check license/trial status
            if (_licenseService != null)
            {
                // The license is checked before any UI state changes. An early return still runs
                // the finally block, which enables the find button and shows the Reset button.
                var licenseStatus = _licenseService.GetLicenseStatus();
                if (licenseStatus == LicenseStatus.TrialExpired)
                {
                    MessageBox.Show(
                        "Your trial period has expired. Please purchase a license to continue using SeltevanEcho.\n\n" +
                        "Visit https://www.dravitra.com to purchase a license, or click the key icon to enter your activation key.",
                        "Trial Expired",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                else if (licenseStatus == LicenseStatus.LicenseExpired)
                {
                    MessageBox.Show(
                        "Your license has expired. Please renew your license to continue using SeltevanEcho.\n\n" +
                        "Visit https://www.dravitra.com to renew, or contact support for assistance.",
                        "License Expired",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // Create new cancellation token source for this operation
            _cancellationTokenSource?.Dispose();
            // The previous source is disposed before it is replaced. Its token is passed to the
            // loader and to the finder.
            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;

            // Disable controls and reset visibility
            BtnFindDuplicates.IsEnabled = false;
            // Cancel replaces Open Results and Reset while the run is active. The results panel
            // stays hidden until a new file has been written.
            BtnOpenResults.Visibility = Visibility.Collapsed;
            BtnCancel.Visibility = Visibility.Visible;
            BtnReset.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            ResultsPanel.Visibility = Visibility.Collapsed;
            StatusMessageLabel.Text = "";

            // Save state before starting
            await SaveCurrentStateAsync();

            // Times everything from saving state through building the rows and summary. It stops
            // before the output file is written, so the reported processing time leaves out the
            // write.
            var stopwatch = Stopwatch.StartNew();

            // Determine output file extension and name
            var isExcelOutput = OutputExcelRadio.IsChecked == true;
            var outputExtension = isExcelOutput ? ".xlsx" : ".csv";
            // Second-resolution stamp, giving names such as duplicates_yyyyMMdd_HHmmss.csv in the
            // results directory.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var outputFileName = $"duplicates_{timestamp}{outputExtension}";
            var resultsDir = GetResultsDirectory();
            // The path is stored before any data is loaded, so the field already points at the new
            // file name even if the run fails later.
            _lastResultsFilePath = Path.Combine(resultsDir, outputFileName);

            // Load data from source
            ProgressLabel.Text = "Loading data from source...";
            // The bar is indeterminate while loading because the loader reports no progress.
            // Awaiting an empty dispatcher call at Render priority lets the label and bar repaint
            // before the background work starts.
            ProcessingProgressBar.IsIndeterminate = true; // Indeterminate during loading
            
            // Force UI update before starting background load
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            // The load runs on the thread pool to keep the window responsive. The token goes to
            // both Task.Run and the loader, so a cancel surfaces as OperationCanceledException,
            // which is caught below.
            var records = await Task.Run(async () => await LoadDataFromSourceAsync(cancellationToken), cancellationToken);
            
            ProcessingProgressBar.IsIndeterminate = false;
            // Loading counts as the first 10% of the bar. Detection fills 10 to 90, and writing
            // starts at 95.
            ProcessingProgressBar.Value = 10;

            // Returning here still runs the finally block, which restores the buttons. The
            // progress panel stays visible with its last text.
            if (records == null || records.Count == 0)
            {
                MessageBox.Show("No data loaded from source. Please check your file selection.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Get settings (threads and record limiting only - record control now in Processing tab)
            var state = _appStateService != null ? await _appStateService.GetStateAsync() : null;
            // Without a state service, the run falls back to one thread per logical processor,
            // debug off and no record limit.
            var threadCount = state?.ThreadCount ?? Environment.ProcessorCount;
            var debugMode = state?.DebugMode ?? false;
            // A limit of 0 or less means no limit.
            var limitRecords = state?.LimitRecords ?? 0;

            // Apply record limit - truncate to first N records
            var originalRecordCount = records.Count;
            // Keeps the first N records in source order. For example, 1,200 loaded with a limit of
            // 500 leaves 500, and the label reads "Loaded 500 of 1200".
            if (limitRecords > 0 && records.Count > limitRecords)
            {
                records = records.Take(limitRecords).ToList();
                ProgressLabel.Text = $"Loaded {records.Count} of {originalRecordCount} records (limited). Processing...";
            }
            else
            {
                ProgressLabel.Text = $"Loaded {records.Count} records. Processing...";
            }
            ProcessingProgressBar.Value = 10;

            // Get similarity threshold
            var similarityThreshold = ThresholdSlider.Value / 100.0;

            // The finder takes its own copy of each column configuration
            var columnConfigs = _columnConfigurations.Select(c => new Services.ColumnConfig
            {
                ColumnName = c.ColumnName,
                IsSearchColumn = c.IsSearchColumn,
                IsMatchOnly = c.IsMatchOnly,
                IsOutput = c.IsOutput,
                FilterPattern = c.FilterPattern,
                CharsToMatch = c.CharsToMatch,
                UsePhoneticMatch = c.UsePhoneticMatch,
                EquateSynonyms = c.EquateSynonyms,
                EquateAddressAbbreviations = c.EquateAddressAbbreviations,
                RemoveTitles = c.RemoveTitles,
                RemovePunctuation = c.RemovePunctuation,
                RemoveArticles = c.RemoveArticles,
                RemoveCustom = c.RemoveCustom,
                RemoveBlanks = c.RemoveBlanks,
                RemoveConsecutiveBlanks = c.RemoveConsecutiveBlanks,
                RemoveNumerics = c.RemoveNumerics,
                RemoveNonNumerics = c.RemoveNonNumerics,
                CaseSensitive = c.CaseSensitive,
                IgnoreWordOrder = c.IgnoreWordOrder,
                Weight = c.Weight
            }).ToList();

            // Create progress reporter
            var progress = new Progress<DetectionProgress>(p =>
            {
                // Progress<T> was created on the UI thread, so callbacks are posted back to it;
                // Dispatcher.Invoke at Render priority makes the updates paint promptly.
                // Detection's 0–100% is mapped to 10–90% with truncation: 50% gives 10 + 40 = 50,
                // and 37.5% gives 10 + 30 = 40.
                Dispatcher.Invoke(() =>
                {
                    // Scale progress from 10-90%
                    var scaledProgress = 10 + (int)(p.Percentage * 0.8);
                    ProcessingProgressBar.Value = scaledProgress;
                    
                    // Build status text with timing info
                    var timingInfo = "";
                    // Elapsed and remaining time are only shown in the comparing phase, once some
                    // time has passed. Remaining is added only when the finder supplies an
                    // estimate.
                    if (p.Phase == DetectionPhase.Comparing && p.Elapsed.TotalSeconds > 0)
                    {
                        timingInfo = $" | Elapsed: {FormatTimeSpan(p.Elapsed)}";
                        if (p.Remaining.HasValue)
                        {
                            timingInfo += $" | Remaining: {FormatTimeSpan(p.Remaining.Value)}";
                        }
                    }
                    
                    // Preprocessing and comparing show counts with thousands separators; any other
                    // phase shows only the scaled percentage.
                    ProgressLabel.Text = p.Phase switch
                    {
                        DetectionPhase.Preprocessing => $"Preprocessing... {p.Processed:N0}/{p.Total:N0}",
                        DetectionPhase.Comparing => $"Comparing... {p.Processed:N0}/{p.Total:N0} ({p.MatchesFound:N0} matches){timingInfo}",
                        _ => $"Processing... {scaledProgress}%"
                    };
                }, DispatcherPriority.Render);
            });

            // Find duplicates
            var finder = new DuplicateFinder(_serviceProvider);
            
            // The finder receives the possibly limited record list, the copied column settings,
            // the threshold as a fraction, and the thread count. The groups it returns are changed
            // in place by the filtering steps that follow.
            var result = await finder.FindDuplicatesAsync(
                records,
                columnConfigs,
                similarityThreshold,
                threadCount,
                progress,
                cancellationToken);

            // Build set of all duplicate record row numbers, before exact-match groups are dropped,
            // so that their records are not written as non-duplicates
            var duplicateRecordNumbers = new HashSet<int>(
                result.Groups.SelectMany(g => g.Records.Select(r => r.RowNumber)));

            // Filter out exact matches if not enabled
            if (IncludeExactMatchesCheckBox.IsChecked != true)
            {
                // A group is kept if at least one of its records scores below the exact-match
                // constant. For example, scores 1.0 and 0.97 keep the group, while 1.0 and 1.0
                // drop it.
                var filteredGroups = new List<DuplicateGroup>();
                foreach (var group in result.Groups)
                {
                    // Keep group only if it has at least one non-exact match (score < 1.0)
                    if (group.Records.Any(r => r.MatchScore < ReviewDatabaseService.ExactMatchScore)) // 0.995, not 1.0, to allow for floating point
                    {
                        filteredGroups.Add(group);
                    }
                }
                // Both counts are recomputed so that the summary and the on-screen text describe
                // only the groups that remain.
                result.Groups = filteredGroups;
                result.DuplicateGroupsFound = result.Groups.Count;
                result.TotalDuplicateRecords = result.Groups.Sum(g => g.Records.Count);
            }

            // Remove subset groups if enabled (when one group's records are a subset of another)
            var removeSubsetGroups = _appStateService != null ? (await _appStateService.GetStateAsync())?.RemoveSubsetGroups ?? true : true;
            // Compares every pair of groups by their row-number sets, with O(n²) set checks. Given
            // {2,5} and {2,5,9}, the first is removed. With two equal sets, the earlier group is
            // removed, because the subset test on i is checked first.
            if (removeSubsetGroups && result.Groups.Count > 1)
            {
                var groupsToRemove = new HashSet<int>();
                
                for (int i = 0; i < result.Groups.Count; i++)
                {
                    // Groups already marked for removal are skipped as both i and j, so a removed
                    // group never causes another group to be removed.
                    if (groupsToRemove.Contains(i)) continue;
                    
                    var recordsI = new HashSet<int>(result.Groups[i].Records.Select(r => r.RowNumber));
                    
                    for (int j = i + 1; j < result.Groups.Count; j++)
                    {
                        if (groupsToRemove.Contains(j)) continue;
                        
                        // Rebuilt for each pair. The sets are only read, never changed.
                        var recordsJ = new HashSet<int>(result.Groups[j].Records.Select(r => r.RowNumber));
                        
                        // Check if group i's records are a subset of group j's records
                        if (recordsI.IsSubsetOf(recordsJ))
                        {
                            // Group i is a subset of group j, remove group i
                            groupsToRemove.Add(i);
                            // Once group i is marked there is nothing more to decide for it, so
                            // the inner loop stops.
                            break; // No need to check other groups against group i
                        }
                        else if (recordsJ.IsSubsetOf(recordsI))
                        {
                            // Group j is a subset of group i, remove group j
                            groupsToRemove.Add(j);
                        }
                    }
                }
                
                if (groupsToRemove.Count > 0)
                {
                    // The indexed Where overload filters by original positions, which is how the
                    // indexes in groupsToRemove were recorded.
                    var filteredGroups = result.Groups.Where((_, idx) => !groupsToRemove.Contains(idx)).ToList();
                    
                    // Renumber groups
                    for (int i = 0; i < filteredGroups.Count; i++)
                    {
                        // After removal, group IDs run 1..n in the order the groups remain, with
                        // no gaps.
                        filteredGroups[i].GroupId = i + 1;
                    }
                    
                    // Logged only when at least one group was removed.
                    _messageService?.AddInfo($"Removed {groupsToRemove.Count} subset/duplicate group(s), {filteredGroups.Count} groups remain");
                    
                    result.Groups = filteredGroups;
                    result.DuplicateGroupsFound = result.Groups.Count;
                    result.TotalDuplicateRecords = result.Groups.Sum(g => g.Records.Count);
                }
            }

            // Apply trial mode filtering (show only 3 random groups)
            var isTrialMode = _licenseService?.IsTrialMode() ?? false;
            // Counted after the exact and subset filtering but before the trial cut. The
            // watermark, the on-screen notice and the usage stats use this count.
            var originalGroupCount = result.Groups.Count;
            
            // With three or fewer groups, trial users get every group and no watermark.
            if (isTrialMode && result.Groups.Count > 3)
            {
                var random = new Random();
                
                // Weighted random selection on a threshold-relative scale:
                // - Perfect matches (99.5% and above) have the lowest weight
                // - Other groups are weighted between 3 and 5 by their position above the threshold
                var thresholdLower = similarityThreshold; // e.g., 0.80 for 80%
                // Groups at or above this average score get weight 1. Others get 3 + 2 × their
                // position between the threshold and 0.995. With a threshold of 0.80 and an
                // average of 0.90, normalized is 0.10 / 0.195 ≈ 0.51, so the weight is ≈ 4.03.
                var thresholdUpper = 0.995; // Perfect match boundary
                
                var groupsWithWeights = result.Groups.Select((group, index) => 
                {
                    var avgSimilarity = group.Records.Average(r => r.MatchScore);
                    
                    double weight;
                    if (avgSimilarity >= thresholdUpper)
                    {
                        // Near-perfect match - very low chance
                        weight = 1.0;
                    }
                    else
                    {
                        // Linear interpolation between threshold and upper bound
                        var range = thresholdUpper - thresholdLower;
                        // If the threshold is 0.995 or higher, the range is not positive, so every
                        // non-perfect group gets the middle weight, 3.0 + 0.5 × 2.0 = 4.0.
                        var normalized = range > 0 ? (avgSimilarity - thresholdLower) / range : 0.5;
                        weight = 3.0 + normalized * 2.0; // Range: 3.0 to 5.0
                    }
                    
                    return new { Group = group, Index = index, AvgSimilarity = avgSimilarity, Weight = weight };
                }).ToList();
                
                // Select 3 groups using weighted random selection without replacement
                var selectedGroups = new List<DuplicateGroup>();
                var available = groupsWithWeights.ToList();
                
                // Roulette-wheel pick without replacement, repeated up to three times. With
                // weights 1, 4 and 5 (total 10), a random value of 3.2 passes the cumulative sums
                // 1 and 5, so the second group is chosen and leaves the pool.
                for (int i = 0; i < 3 && available.Count > 0; i++)
                {
                    // Calculate total weight of remaining available groups
                    var totalWeight = available.Sum(g => g.Weight);
                    
                    // Generate random value between 0 and totalWeight
                    var randomValue = random.NextDouble() * totalWeight;
                    
                    // Find the group corresponding to this random value
                    var cumulativeWeight = 0.0;
                    foreach (var groupData in available)
                    {
                        cumulativeWeight += groupData.Weight;
                        // NextDouble is below 1, so the random value is below the total weight and
                        // some group always matches on each pass.
                        if (randomValue <= cumulativeWeight)
                        {
                            selectedGroups.Add(groupData.Group);
                            // The list is changed during enumeration. The break that follows ends
                            // the foreach before its enumerator can throw on the next MoveNext.
                            available.Remove(groupData);
                            break;
                        }
                    }
                }
                
                // Renumber groups
                for (int i = 0; i < selectedGroups.Count; i++)
                {
                    // The chosen groups are renumbered 1..3 in the order they were drawn.
                    selectedGroups[i].GroupId = i + 1;
                }
                
                // A new result object replaces the old one. Its counts reflect only the three
                // chosen groups, while RecordsAfterFiltering and MatchPairs carry over from the
                // full run.
                result = new DalteTec.Desktop.Services.DuplicateFinderResult
                {
                    Groups = selectedGroups,
                    DuplicateGroupsFound = selectedGroups.Count,
                    TotalDuplicateRecords = selectedGroups.Sum(g => g.Records.Count),
                    RecordsAfterFiltering = result.RecordsAfterFiltering,
                    MatchPairs = result.MatchPairs
                };
            }

            // Reporting jumps to 95% once detection and filtering are done.
            ProcessingProgressBar.Value = 95;
            ProgressLabel.Text = "Writing results...";

            // Get column names for output headers
            var columnNames = _columnConfigurations
                .Where(c => c.IsOutput)
                .Select(c => c.ColumnName)
                .ToList();

            // Build headers: Group ID, Record ID, Match Score (+ debug columns if debug mode), then column names
            var headerList = new List<string> { "Group ID", "Record ID", "Match Score" };
            // The debug columns sit between the score and the data columns. Every row built below
            // has to add its values in this same order.
            if (debugMode)
            {
                headerList.Add("Total Trigrams");
                headerList.Add("Matching Trigrams");
            }
            // Only columns marked as output appear in the file, in the order of the column
            // configurations.
            headerList.AddRange(columnNames);
            var headers = headerList.ToArray();

            // Build rows
            var rows = new List<string[]>();
            foreach (var group in result.Groups)
            {
                foreach (var record in group.Records)
                {
                    // Each duplicate row gets its group ID, source row number and score as a whole
                    // percentage (for example, 0.874 formats as 87% under an English culture).
                    var rowValues = new List<string>
                    {
                        group.GroupId.ToString(),
                        record.RowNumber.ToString(),
                        $"{record.MatchScore:P0}"
                    };

                    // Add debug values if debug mode is enabled
                    if (debugMode)
                    {
                        // The trigram counts appear only in debug mode, matching the two extra
                        // headers.
                        rowValues.Add(record.TotalTrigrams.ToString());
                        rowValues.Add(record.MatchingTrigrams.ToString());
                    }

                    foreach (var col in columnNames)
                    {
                        // A column missing from a record's original values is written as an empty
                        // string.
                        rowValues.Add(record.OriginalValues.GetValueOrDefault(col, ""));
                    }

                    rows.Add(rowValues.ToArray());
                }
            }

            // Include non-duplicate records in output if enabled (pro feature)
            var includeNonDuplicates = state?.IncludeNonDuplicatesInOutput ?? false;
            // A missing license service or any status other than Licensed turns this option off
            // for the run.
            if (includeNonDuplicates)
            {
                // Check license for pro feature
                if (_licenseService == null || _licenseService.GetLicenseStatus() != LicenseStatus.Licensed)
                {
                    // A missing license service or any status other than Licensed turns the option
                    // off for this run. The summary then reports False.
                    includeNonDuplicates = false; // Silently disable - user can enable via menu to see the message
                }
            }
            // Stays 0 when the option is off. The summary reports it only when the option stayed
            // on.
            int nonDuplicateCount = 0;
            if (includeNonDuplicates && records != null)
            {
                // Find non-duplicate records
                var nonDuplicateRecords = new List<(int rowNum, DataRecord record)>();
                for (int i = 0; i < records.Count; i++)
                {
                    // The list position plus one is used as the row number and checked against the
                    // RowNumber values collected before any groups were dropped. Records in
                    // removed or trial-hidden groups therefore do not come back as non-duplicates.
                    int rowNum = i + 1; // 1-based row number
                    if (!duplicateRecordNumbers.Contains(rowNum))
                    {
                        nonDuplicateRecords.Add((rowNum, records[i]));
                    }
                }

                nonDuplicateCount = nonDuplicateRecords.Count;

                // Add separator row if there are duplicates and non-duplicates
                if (rows.Count > 0 && nonDuplicateRecords.Count > 0)
                {
                    // The separator is written only when both sections have rows. Its other cells
                    // are null, which the CSV writer turns into empty quoted fields.
                    var separatorRow = new string[headers.Length];
                    separatorRow[0] = "--- Non-Duplicate Records ---";
                    rows.Add(separatorRow);
                }

                // Add non-duplicate records
                foreach (var (rowNum, record) in nonDuplicateRecords)
                {
                    // Placeholders keep the leading columns aligned with the headers for records
                    // that belong to no group.
                    var rowValues = new List<string>
                    {
                        "N/A",              // Group ID
                        rowNum.ToString(),  // Record ID (original row number)
                        "N/A"               // Match Score
                    };

                    // Add debug values placeholders if debug mode is enabled
                    if (debugMode)
                    {
                        // Empty cells hold the two debug columns' places so the data columns stay
                        // aligned.
                        rowValues.Add("");  // Total Trigrams
                        rowValues.Add("");  // Matching Trigrams
                    }

                    // Add column values
                    foreach (var col in columnNames)
                    {
                        // These values come from the loaded record itself, while duplicate rows
                        // use the values captured in the match results.
                        rowValues.Add(record.GetString(col));
                    }

                    rows.Add(rowValues.ToArray());
                }
            }

            // Trial mode watermark row at end of results
            if (isTrialMode && originalGroupCount > 3)
            {
                // The text uses the group count from before the trial cut, for example "Showing 3
                // random groups out of 1,250 total".
                var watermarkText = $"Showing 3 random groups out of {originalGroupCount:N0} total. Activate license for full results.";
                
                // Add empty row for spacing
                var emptyRow = new string[headers.Length];
                // An all-null row, written as empty fields, separates the watermark from the data.
                rows.Add(emptyRow);
                
                // Add separator
                var separatorRow = new string[headers.Length];
                // Each marker row puts its text only in the first cell. The array is still sized
                // to the header so the row has the same width as the others.
                separatorRow[0] = new string('=', 60);
                rows.Add(separatorRow);
                
                // Add watermark row
                var watermarkRow = new string[headers.Length];
                watermarkRow[0] = $"*** TRIAL VERSION - {watermarkText} ***";
                rows.Add(watermarkRow);
                
                // Add closing separator
                var closingSeparator = new string[headers.Length];
                closingSeparator[0] = new string('=', 60);
                rows.Add(closingSeparator);
            }

            // Lowest match score per group
            var lowestInGroup = result.Groups.ToDictionary(g => g.GroupId, g => g.Records.Min(r => r.MatchScore));

            stopwatch.Stop();

            // Format elapsed time
            var elapsed = stopwatch.Elapsed;
            // Examples: 3,725 s gives "1h 2m 5s", 75 s gives "1m 15s", and 4,370 ms gives "4.3s",
            // because the milliseconds are cut to tenths.
            var elapsedFormatted = elapsed.TotalHours >= 1
                ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m {elapsed.Seconds}s"
                : elapsed.TotalMinutes >= 1
                    ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
                    : $"{elapsed.Seconds}.{elapsed.Milliseconds / 100}s";

            // Build run summary
            var summaryRows = new List<(string, string)>();
            // Label/value pairs. Empty pairs serve as spacer lines between sections.
            summaryRows.Add(("--- Run Summary ---", ""));
            summaryRows.Add(("Run Date/Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Only major.minor.build is shown, with a fixed fallback when the assembly has no
            // version.
            summaryRows.Add(("SeltevanEcho Version", version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0"));
            summaryRows.Add(("Processing Time", elapsedFormatted));
            // This is the count after the record limit was applied, not the number loaded from the
            // source.
            summaryRows.Add(("Total Records Processed", (records?.Count ?? 0).ToString("N0")));
            summaryRows.Add(("Records After Filtering", result.RecordsAfterFiltering.ToString("N0")));
            summaryRows.Add(("Duplicate Groups Found", result.DuplicateGroupsFound.ToString("N0")));
            summaryRows.Add(("Total Duplicate Records", result.TotalDuplicateRecords.ToString("N0")));
            summaryRows.Add(("", ""));
            summaryRows.Add(("--- Data Source ---", ""));
            summaryRows.Add(("Source Type", _fileType));
            summaryRows.Add(("File/Connection", _selectedFilePath ?? "N/A"));
            summaryRows.Add(("Sheet/Table", !string.IsNullOrEmpty(_selectedSheet) ? _selectedSheet : "N/A"));
            summaryRows.Add(("", ""));
            summaryRows.Add(("--- Processing Settings ---", ""));
            // The raw slider value, not the fraction passed to the finder.
            summaryRows.Add(("Similarity Threshold", $"{ThresholdSlider.Value}%"));
            summaryRows.Add(("Thread Count", threadCount.ToString()));
            summaryRows.Add(("Record Limit", limitRecords > 0 ? limitRecords.ToString("N0") : "None"));
            summaryRows.Add(("Include Exact Matches", (IncludeExactMatchesCheckBox.IsChecked == true).ToString()));
            summaryRows.Add(("Remove Subset Groups", removeSubsetGroups.ToString()));
            // This shows whether non-duplicates were actually written, which can be false even
            // when the saved setting was on.
            summaryRows.Add(("Include Non-Duplicates", includeNonDuplicates.ToString()));
            if (includeNonDuplicates)
            {
                summaryRows.Add(("Non-Duplicate Records", nonDuplicateCount.ToString("N0")));
            }
            // Output Format is derived from the extension chosen at the start of the run.
            summaryRows.Add(("Output Format", outputExtension == ".xlsx" ? "Excel" : "CSV"));

            // Build column settings table
            var columnSettingsRows = new List<List<string>>
            {
                new List<string>
                {
                    "Column", "Role", "Chars to Match", "Phonetic Match", "Equate Synonyms", "Equate Address Abbr.",
                    "Remove Titles", "Remove Punctuation", "Remove Articles", "Remove Custom", "Remove Blanks",
                    "Remove Consecutive Blanks", "Remove Numerics", "Remove Non-Numerics", "Case Sensitive",
                    "Ignore Word Order", "Weight", "Filter Pattern"
                }
            };
            foreach (var config in _columnConfigurations)
            {
                // A column with several flags gets the first role in this order: Search, then
                // Match Only, then Output.
                var role = config.IsSearchColumn ? "Search" : config.IsMatchOnly ? "Match Only" : config.IsOutput ? "Output" : "None";
                var settingsRow = new List<string> { config.ColumnName, role };
                // Only search columns have matching settings. Their 16 values plus the name and
                // role fill the 18 header columns.
                if (config.IsSearchColumn)
                {
                    settingsRow.AddRange(new[]
                    {
                        config.CharsToMatch,
                        config.UsePhoneticMatch.ToString(),
                        config.EquateSynonyms.ToString(),
                        config.EquateAddressAbbreviations.ToString(),
                        config.RemoveTitles.ToString(),
                        config.RemovePunctuation.ToString(),
                        config.RemoveArticles.ToString(),
                        config.RemoveCustom.ToString(),
                        config.RemoveBlanks.ToString(),
                        config.RemoveConsecutiveBlanks.ToString(),
                        config.RemoveNumerics.ToString(),
                        config.RemoveNonNumerics.ToString(),
                        config.CaseSensitive.ToString(),
                        config.IgnoreWordOrder.ToString(),
                        config.Weight.ToString("F2"),
                        config.FilterPattern ?? ""
                    });
                }
                else
                {
                    // Other roles get 16 blanks so every row has the same width as the header.
                    settingsRow.AddRange(Enumerable.Repeat("", 16));
                }
                columnSettingsRows.Add(settingsRow);
            }

            // Write output
            if (isExcelOutput)
            {
                // The path was set at the start of the run, so the null-forgiving operator holds
                // here. The Excel file is written synchronously on the UI thread.
                var resultsFile = _lastResultsFilePath!;
                ExcelWriter.WriteTable(resultsFile, headers, rows, "Duplicates", lowestInGroup, similarityThreshold, summaryRows, columnSettingsRows, true);
            }
            else
            {
                // CSV output
                var csvPath = _lastResultsFilePath!;
                // Writes the duplicate rows only. The summary and column settings are not included
                // in CSV output.
                var csvLines = new List<string>();
                // Headers are quoted and escaped like the data fields, since they can come from
                // column names.
                csvLines.Add(string.Join(",", headers.Select(h => $"\"{h.Replace("\"", "\"\"")}\"")));
                foreach (var row in rows)
                {
                    // Every field is quoted and inner quotes are doubled, so He said "hi" becomes
                    // "He said ""hi""". A null cell becomes "".
                    csvLines.Add(string.Join(",", row.Select(v => $"\"{v?.Replace("\"", "\"\"")}\"")));
                }
                // Lines are joined with \n, with no newline after the last line. WriteAllTextAsync
                // writes UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(csvPath, string.Join("\n", csvLines));
            }

            // Show results
            _hasResults = true;
            // The results panel becomes visible only after the file has been written, so a failed
            // write leaves it hidden.
            ResultsPanel.Visibility = Visibility.Visible;

            // These counts reflect all filtering, including the trial cut.
            var resultsSummaryText = $"Found {result.DuplicateGroupsFound:N0} duplicate groups ({result.TotalDuplicateRecords:N0} records) in {elapsedFormatted}";
            if (isTrialMode && originalGroupCount > 3)
            {
                resultsSummaryText += $"\n⚠️ Trial Mode: Showing 3 random groups out of {originalGroupCount:N0} total. Activate license for full results.";
            }
            ResultsSummaryLabel.Text = resultsSummaryText;
            // The status line shows the full path of the file just written.
            StatusMessageLabel.Text = $"Results saved to: {_lastResultsFilePath}";

            // Hide progress panel, show results buttons
            ProgressPanel.Visibility = Visibility.Hidden;
            // The progress panel is hidden instead of collapsed, so it keeps its space in the
            // layout.
            BtnOpenResults.Visibility = Visibility.Visible;

            // Store results for review
            _lastDedupeResult = result;
            // The filtered result and the possibly limited records are kept in fields for review.
            // They are then persisted with the threshold before the app state is updated.
            _lastDedupeRecords = records;
            
            // Save results for persistent review
            await SaveDedupeResultsForReviewAsync(result, records!, similarityThreshold);

            // Update app state with last run time
            if (_appStateService != null)
            {
                // State is read again instead of reusing the earlier copy, so only LastRunTime
                // changes on top of whatever was saved meanwhile. A new state is used if none
                // exists.
                var appState = await _appStateService.GetStateAsync() ?? new AppState();
                appState.LastRunTime = DateTime.Now;
                await _appStateService.SaveStateAsync(appState);
            }

            // Send trial usage stats if in trial mode
            if (_licenseService != null)
            {
                // Called whenever a license service exists, not only in trial mode. It receives
                // the record count after the limit, the group count before the trial cut, and the
                // source type.
                _licenseService.SendTrialUsageStats(
                    records?.Count ?? 0,
                    originalGroupCount,
                    _fileType ?? "Unknown");
            }
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation from both the load and the finder. The progress panel is hidden
            // here, while the buttons are restored in the finally block.
            StatusMessageLabel.Text = "Operation cancelled by user.";
            ProgressPanel.Visibility = Visibility.Hidden;
            // Reset button states are handled in finally block
        }
        catch (Exception ex)
        {
            // Other failures are shown both in the status line and in an error dialog. The
            // progress panel stays visible.
            StatusMessageLabel.Text = $"Error: {ex.Message}";
            ShowError("Error", $"Error finding duplicates: {ex.Message}");
        }
        finally
        {
            // Re-enable controls
            BtnFindDuplicates.IsEnabled = true;
            BtnCancel.Visibility = Visibility.Collapsed;
            // The Cancel button is enabled again so the next run starts with it clickable.
            BtnCancel.IsEnabled = true;
            BtnReset.Visibility = Visibility.Visible;
            ProcessingProgressBar.IsIndeterminate = false;
            
            // Dispose of cancellation token source
            _cancellationTokenSource?.Dispose();
            // Clearing the field makes the next click's dispose call a no-op, and leaves the field
            // null between runs.
            _cancellationTokenSource = null;
        }
    }
}
