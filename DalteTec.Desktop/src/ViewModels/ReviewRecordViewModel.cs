using System.ComponentModel;
using System.Runtime.CompilerServices;
using DalteTec.Desktop.Models;

namespace DalteTec.Desktop.ViewModels;

/// <summary>
/// A record of a review group as the review window and the diagrams show it; Keep is bound to
/// <see cref="IsKept"/>.
/// </summary>
public class ReviewRecordViewModel : INotifyPropertyChanged
{
    public ReviewRecordViewModel(ReviewRecord record)
    {
        Record = record;
    }

    public ReviewRecord Record { get; }
    public int RowNumber => Record.RowNumber;
    public double MatchScore => Record.MatchScore;
    public Dictionary<string, string> OriginalValues => Record.OriginalValues;

    public bool IsKept
    {
        get => Record.IsKept;
        set { Record.IsKept = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
