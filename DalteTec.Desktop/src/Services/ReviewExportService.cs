/*
 * Writes a review session's kept records to an Excel or CSV file, then marks the session
 * completed. ExportAsync reads the column names, kept records and statistics from the review
 * database service and picks a writer by format. Both writers walk the session's column list for
 * each row, so output column order follows GetColumnNamesAsync, and a column missing from a
 * record's OriginalValues becomes an empty cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalteTec.DataAccess.Abstractions;
using DalteTec.DataAccess.Writers;
using DalteTec.Desktop.Models;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Service for exporting reviewed deduplication results.
/// </summary>
public class ReviewExportService : IReviewExportService
{
    private readonly IReviewDatabaseService _reviewDatabaseService;

    public ReviewExportService(IReviewDatabaseService reviewDatabaseService)
    {
        _reviewDatabaseService = reviewDatabaseService;
    }

    /// <summary>
    /// Exports the deduplicated data to the specified format.
    /// </summary>
    public async Task<ExportStatistics> ExportAsync(string sessionId, string outputPath, string format)
    {
        // Get data from database
        var columns = await _reviewDatabaseService.GetColumnNamesAsync(sessionId);
        var records = await _reviewDatabaseService.GetKeptRecordsAsync(sessionId);
        var stats = await _reviewDatabaseService.GetExportStatisticsAsync(sessionId);

        // Export based on format
        if (format.Equals("xlsx", StringComparison.OrdinalIgnoreCase))
        {
            await ExportToExcelAsync(outputPath, columns, records);
        }
        else
        {
            // Every format other than xlsx, in any letter case, lands here, so an unknown value
            // such as txt still produces CSV.
            await ExportToCsvAsync(outputPath, columns, records);
        }

        // Mark session as completed
        await _reviewDatabaseService.UpdateSessionStatusAsync(sessionId, "completed");

        // The status changes only after the writer finishes, so if writing throws, the session
        // keeps its prior status.
        return stats;
    }

    private async Task ExportToExcelAsync(string outputPath, List<string> columns, List<ReviewRecord> records)
    {
        // Row building and the synchronous Excel writer run on a pool thread, so the caller's
        // thread is not blocked.
        await Task.Run(() =>
        {
            // Prepare data for Excel writer
            var headers = columns.ToList();
            var rows = new List<List<string>>();

            foreach (var record in records)
            {
                var row = new List<string>();
                foreach (var column in columns)
                {
                    if (record.OriginalValues.TryGetValue(column, out var value))
                    {
                        row.Add(value);
                    }
                    else
                    {
                        row.Add(string.Empty);
                    }
                }
                rows.Add(row);
            }

            // Write using existing Excel writer
            ExcelWriter.WriteTable(
                outputPath,
                headers,
                rows,
                sheetName: "Deduplicated",
                threshold: 0.7);
        });
    }

    private async Task ExportToCsvAsync(string outputPath, List<string> columns, List<ReviewRecord> records)
    {
        var lines = new List<string>();

        // Header row
        lines.Add(string.Join(",", columns.Select(c => $"\"{EscapeCsv(c)}\"")));

        // Data rows
        foreach (var record in records)
        {
            var values = new List<string>();
            foreach (var column in columns)
            {
                var value = record.OriginalValues.TryGetValue(column, out var val) ? val : string.Empty;
                values.Add($"\"{EscapeCsv(value)}\"");
            }
            lines.Add(string.Join(",", values));
        }

        // Lines are joined with the platform newline, with no trailing newline. With no kept
        // records, the file holds only the header.
        await File.WriteAllTextAsync(outputPath, string.Join(Environment.NewLine, lines));
    }

    private static string EscapeCsv(string value)
    {
        if (value == null)
            return string.Empty;

        return value.Replace("\"", "\"\"");
    }
}
