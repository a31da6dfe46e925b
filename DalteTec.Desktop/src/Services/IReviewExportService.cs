using System.Threading.Tasks;
using DalteTec.DataAccess;
using DalteTec.DataAccess.Abstractions;
using DalteTec.Desktop.Models;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Service for exporting reviewed deduplication results.
/// </summary>
public interface IReviewExportService
{
    /// <summary>
    /// Exports the deduplicated data to the specified format.
    /// </summary>
    Task<ExportStatistics> ExportAsync(string sessionId, string outputPath, string format);
}
