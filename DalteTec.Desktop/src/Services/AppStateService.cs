/*
 * Loads and saves the app state as indented JSON in a fixed folder under local application data,
 * and caches the last loaded or saved object in _state. GetStateAsync loads on first use and then
 * returns the cached instance, so callers share one object until they pass it to SaveStateAsync.
 * Saves run one at a time through a single-slot semaphore; loads do not take it.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Keeps the <see cref="AppState"/> as JSON in the app-data directory; a missing or unreadable
/// file gives the defaults.
/// </summary>
public class AppStateService : IAppStateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _appDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seltevan,LLC", "SeltevanEcho");
    private readonly SemaphoreSlim _lock = new(1, 1);
    private AppState? _state;

    private string StateFilePath => Path.Combine(_appDataDirectory, "app_state.json");

    public void EnsureAppDataDirectoryExists() => Directory.CreateDirectory(_appDataDirectory);

    public string GetAppDataDirectory() => _appDataDirectory;

    public async Task LoadStateAsync()
    {
        AppState? state = null;
        try
        {
            if (File.Exists(StateFilePath))
            {
                await using var stream = File.OpenRead(StateFilePath);
                // A file holding the JSON literal null deserializes to null, which the fallback
                // below handles.
                state = await JsonSerializer.DeserializeAsync<AppState>(stream, JsonOptions);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Other exception types still propagate.
            state = null;
        }

        state ??= new AppState();
        // A JSON null for a list replaces its initializer, so these lines restore empty lists for
        // callers that iterate them.
        state.AvailableColumns ??= new();
        state.ColumnConfigurations ??= new();
        _state = state;
    }

    public async Task SaveStateAsync(AppState state)
    {
        await _lock.WaitAsync();
        try
        {
            _state = state;
            // The folder is created on every save, so the first save works.
            EnsureAppDataDirectoryExists();
            await File.WriteAllTextAsync(StateFilePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<AppState> GetStateAsync()
    {
        if (_state == null)
            await LoadStateAsync();
        // After LoadStateAsync, _state is never null.
        return _state!;
    }
}
