namespace DalteTec.Desktop.ViewModels;

/// <summary>
/// A result row as IExportService takes it.
/// </summary>
public class ResultDisplayItem
{
}
