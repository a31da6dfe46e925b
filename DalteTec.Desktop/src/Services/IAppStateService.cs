/*
 * Declares app state operations: the data directory, plus async load, save and read of AppState.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace DalteTec.Desktop.Services;

public interface IAppStateService
{
    void EnsureAppDataDirectoryExists();
    string GetAppDataDirectory();
    Task LoadStateAsync();
    Task SaveStateAsync(AppState state);
    Task<AppState> GetStateAsync();
}
