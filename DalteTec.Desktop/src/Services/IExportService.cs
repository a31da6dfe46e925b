/*
 * Declares async export of ResultDisplayItem sequences to a CSV or Excel path, each taking an
 * optional trial message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalteTec.DataAccess.Abstractions;
using DalteTec.Desktop.ViewModels;

namespace DalteTec.Desktop.Services;

public interface IExportService
{
    Task ExportToCsvAsync(string filePath, IEnumerable<ResultDisplayItem> results, string? trialMessage = null);
    Task ExportToExcelAsync(string filePath, IEnumerable<ResultDisplayItem> results, string? trialMessage = null);
}
