/*
 * Lets the user work through the match groups of one saved session, identified by _sessionId. Once
 * the window has loaded, it adds the fixed Keep, Row and Score grid columns plus one column per
 * source column, then fetches the groups. The group list is filtered and sorted in memory, and
 * selecting a group loads its records as view models. Each Keep toggle is written to the database
 * at once, while marking a group reviewed sends the kept row numbers and reloads the list. Every
 * database, export and diagram action runs through RunAsync, so a failure appears as an error
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DalteTec.Core.Logic;
using DalteTec.Desktop.Models;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.ViewModels;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Reviews the groups of a saved run: choose the records to keep, mark groups reviewed, search,
/// look at the diagrams and export the kept records.
/// </summary>
public partial class DuplicateReviewWindow : Window
{
    private readonly IReviewDatabaseService _database;
    private readonly IReviewExportService _exportService;
    private readonly IDialogService _dialogService;
    private readonly string _sessionId;
    private List<string> _searchColumns = new();
    private List<ReviewRecordViewModel> _records = new();

    public DuplicateReviewWindow(IServiceProvider serviceProvider, string sessionId)
    {
        InitializeComponent();
        // The services are resolved once and kept for the window's lifetime; the casts assume each
        // interface is registered with the provider.
        _database = (IReviewDatabaseService)serviceProvider.GetService(typeof(IReviewDatabaseService))!;
        _exportService = (IReviewExportService)serviceProvider.GetService(typeof(IReviewExportService))!;
        _dialogService = (IDialogService)serviceProvider.GetService(typeof(IDialogService))!;
        _sessionId = sessionId;

        // Filter and sort are set before loading, so the first list shows only unreviewed groups,
        // ordered by id.
        FilterComboBox.ItemsSource = Enum.GetValues<GroupFilterOption>();
        FilterComboBox.SelectedItem = GroupFilterOption.UnreviewedOnly;
        SortComboBox.ItemsSource = Enum.GetValues<GroupSortOption>();
        SortComboBox.SelectedItem = GroupSortOption.GroupId;
        // Loading waits for Loaded so the named controls exist, and it goes through RunAsync so a
        // failure in the async lambda is shown rather than thrown.
        Loaded += async (_, _) => await RunAsync(LoadAsync);
    }

    private int? SelectedGroupId => (GroupsListBox.SelectedItem as ReviewGroupSummary)?.GroupId;

    private async Task LoadAsync()
    {
        // The search column names are kept for the two diagrams, which take them on each open.
        _searchColumns = await _database.GetSearchColumnNamesAsync(_sessionId);
        // The PropertyChanged trigger writes IsKept on every tick instead of on cell commit, so
        // OnRecordChanged saves each change straight away.
        RecordsDataGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Keep",
            Binding = new Binding(nameof(ReviewRecordViewModel.IsKept)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        RecordsDataGrid.Columns.Add(new DataGridTextColumn { Header = "Row", Binding = new Binding(nameof(ReviewRecordViewModel.RowNumber)), IsReadOnly = true });
        // P0 shows the score as a whole percent, so 0.874 is displayed as about 87%.
        RecordsDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Score",
            Binding = new Binding(nameof(ReviewRecordViewModel.MatchScore)) { StringFormat = "P0" },
            IsReadOnly = true
        });
        foreach (var column in await _database.GetColumnNamesAsync(_sessionId))
        {
            // The binding path indexes the OriginalValues dictionary by the column's name.
            RecordsDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column,
                Binding = new Binding($"{nameof(ReviewRecordViewModel.OriginalValues)}[{column}]"),
                IsReadOnly = true
            });
        }
        await LoadGroupsAsync();
    }

    private async Task LoadGroupsAsync(int? selectGroupId = null)
    {
        // Only the 100% option is passed to the query; filtering and sorting below are done on the
        // returned list.
        var groups = await _database.GetGroupsNeedingReviewAsync(_sessionId, Include100CheckBox.IsChecked == true);
        // If nothing is selected, the cast yields null and the list is left unfiltered.
        groups = (FilterComboBox.SelectedItem as GroupFilterOption? ?? GroupFilterOption.All) switch
        {
            GroupFilterOption.UnreviewedOnly => groups.Where(g => !g.IsReviewed).ToList(),
            GroupFilterOption.ReviewedOnly => groups.Where(g => g.IsReviewed).ToList(),
            _ => groups
        };
        // ScoreAscending orders by the lowest score in each group and ScoreDescending by the
        // highest; RecordCount puts the largest groups first.
        groups = (SortComboBox.SelectedItem as GroupSortOption? ?? GroupSortOption.GroupId) switch
        {
            GroupSortOption.ScoreAscending => groups.OrderBy(g => g.MinScore).ToList(),
            GroupSortOption.ScoreDescending => groups.OrderByDescending(g => g.MaxScore).ToList(),
            GroupSortOption.RecordCount => groups.OrderByDescending(g => g.RecordCount).ToList(),
            _ => groups.OrderBy(g => g.GroupId).ToList()
        };
        GroupsListBox.ItemsSource = groups;
        // Reselects the requested group if it is still listed, otherwise the first one. Under
        // UnreviewedOnly, a group just marked reviewed drops out, so the next group becomes
        // selected.
        GroupsListBox.SelectedItem = groups.FirstOrDefault(g => g.GroupId == selectGroupId) ?? groups.FirstOrDefault();
        // OnGroupSelected returns early when nothing is selected, so the grid is cleared here
        // rather than left showing the old records.
        if (GroupsListBox.SelectedItem == null)
            RecordsDataGrid.ItemsSource = null;

        var progress = await _database.GetProgressAsync(_sessionId);
        ProgressLabel.Text = $"Reviewed {progress.GroupsReviewed} of {progress.TotalGroupsToReview} groups ({progress.PercentComplete:F0}%) · " +
                             $"{progress.RecordsKept:N0} of {progress.TotalRecords:N0} records kept";
    }

    private async void OnListOptionsChanged(object sender, RoutedEventArgs e)
    {
        // Option controls can change before Loaded while the constructor sets their defaults; this
        // guard stops a load before LoadAsync has run.
        if (IsLoaded)
            await RunAsync(() => LoadGroupsAsync(SelectedGroupId));
    }

    private async void OnGroupSelected(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedGroupId is not { } groupId)
            return;
        await RunAsync(async () =>
        {
            // Each selection builds fresh view models and subscribes to them, so edits apply to
            // the group now shown.
            _records = (await _database.GetRecordsInGroupAsync(_sessionId, groupId)).Select(r => new ReviewRecordViewModel(r)).ToList();
            foreach (var record in _records)
                record.PropertyChanged += OnRecordChanged;
            RecordsDataGrid.ItemsSource = _records;
        });
    }

    private async void OnRecordChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Keep changes are saved, keyed by row number within the session.
        if (sender is ReviewRecordViewModel record && e.PropertyName == nameof(ReviewRecordViewModel.IsKept))
            await RunAsync(() => _database.UpdateRecordKeptStatusAsync(_sessionId, record.RowNumber, record.IsKept));
    }

    private async void OnMarkReviewedClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedGroupId is not { } groupId)
            return;
        await RunAsync(async () =>
        {
            // The kept row numbers of the current grid are sent along with the mark, and the list
            // is reloaded with this group still selected.
            await _database.MarkGroupReviewedAsync(_sessionId, groupId, _records.Where(r => r.IsKept).Select(r => r.RowNumber).ToList());
            await LoadGroupsAsync(groupId);
        });
    }

    private async void OnUnmarkReviewedClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedGroupId is not { } groupId)
            return;
        await RunAsync(async () =>
        {
            await _database.UnmarkGroupReviewedAsync(_sessionId, groupId);
            await LoadGroupsAsync(groupId);
        });
    }

    private async void OnSearchClicked(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
            SearchResultsListBox.ItemsSource = await _database.SearchRecordsAsync(_sessionId, SearchTextBox.Text));
    }

    private async void OnSearchResultSelected(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResultsListBox.SelectedItem is not SearchResult result)
            return;
        // The found group may be hidden by the filter: show all groups, 100% matches included.
        if (GroupsListBox.Items.Cast<ReviewGroupSummary>().All(g => g.GroupId != result.GroupId))
        {
            Include100CheckBox.IsChecked = true;
            FilterComboBox.SelectedItem = GroupFilterOption.All;
        }
        await RunAsync(() => LoadGroupsAsync(result.GroupId));
    }

    private async void OnGroupDiagramClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedGroupId is not { } groupId)
            return;
        await RunAsync(async () =>
        {
            var diagram = new GroupRelationshipDiagram();
            diagram.SetRecords(groupId, _records, await _database.GetMatchPairsForGroupAsync(_sessionId, groupId), _searchColumns);
            ShowDiagram(diagram, $"Group {groupId}", h => diagram.CloseRequested += h);
        });
    }

    private async void OnCrossGroupDiagramClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedGroupId is not { } groupId)
            return;
        await RunAsync(async () =>
        {
            var diagram = new HorizontalRelationshipDiagram();
            // Records of connected groups are fetched through the given delegate by group id, as
            // the diagram needs them.
            await diagram.SetRecordsAsync(groupId, _records, await _database.GetMatchPairsForGroupAsync(_sessionId, groupId),
                id => _database.GetRecordsInGroupAsync(_sessionId, id), _searchColumns);
            ShowDiagram(diagram, $"Group {groupId} and connected groups", h => diagram.CloseRequested += h);
        });
    }

    private void ShowDiagram(UIElement diagram, string title, Action<EventHandler> onCloseRequested)
    {
        // Owned but modeless, so the review window stays usable while the diagram is open.
        var window = new Window { Title = title, Content = diagram, Owner = this, Width = 900, Height = 600 };
        // Connects the diagram's close request to closing its host window.
        onCloseRequested((_, _) => window.Close());
        window.Show();
    }

    private void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        new DuplicateReviewHelpWindow { Owner = this }.ShowDialog();
    }

    private async void OnExportClicked(object sender, RoutedEventArgs e)
    {
        var path = _dialogService.ShowSaveFileDialog("Export Reviewed Records", "Excel Workbook (*.xlsx)|*.xlsx|CSV File (*.csv)|*.csv");
        if (path == null)
            return;
        await RunAsync(async () =>
        {
            // The format comes from the chosen extension, so "out.xlsx" is exported as "xlsx" and
            // "out.csv" as "csv".
            var format = Path.GetExtension(path).TrimStart('.');
            var stats = await _exportService.ExportAsync(_sessionId, path, format);
            _dialogService.ShowMessage(
                $"Exported {stats.TotalKept:N0} records to {path}.\n\n" +
                $"Records in no group: {stats.SingletonRecords:N0}\nKept from reviewed groups: {stats.ReviewedKept:N0}\n" +
                $"Kept from 100% matches: {stats.All100PercentKept:N0}\nRemoved: {stats.TotalRemoved:N0}",
                "Export Complete");
        });
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Runs a review action and shows its error instead of ending the window.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // The exception is not rethrown, so the async void handlers never pass it on; any steps
        // after the failing call inside the action are skipped.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(ex.Message, "Review Error");
        }
    }
}
