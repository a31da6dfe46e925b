/*
 * Starts the application by building a dependency-injection container, seeding the per-user Data
 * folder from embedded text resources, catching UI-thread exceptions, showing the splash window
 * and starting a background update check. OnStartup must build the provider before
 * CopyDefaultDataFiles runs, because that method resolves the message and app-state services from
 * it. The update check is fire-and-forget and reports progress through the same message service
 * singleton. OnExit disposes the provider, which also disposes any disposable singletons it
 * created.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;
using Velopack;

namespace DalteTec.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Null until OnStartup builds it, which is why the update check reads it with a
        /// null-conditional.
        /// </summary>
        private IServiceProvider _serviceProvider;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Set up dependency injection
            var services = new ServiceCollection();
            ConfigureServices(services);
            // Must come before CopyDefaultDataFiles, which calls GetRequiredService on this
            // provider.
            _serviceProvider = services.BuildServiceProvider();

            // Copy default data files if not already present
            CopyDefaultDataFiles();

            // Catch unhandled exceptions on the WPF dispatcher (the UI thread).
            // This keeps the app alive and shows a friendly error instead of crashing.
            DispatcherUnhandledException += (s, ex) =>
            {
                MessageBox.Show(
                    $"An unexpected error occurred:\n\n{ex.Exception.Message}",
                    "SeltevanEcho Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Marking the exception handled stops WPF from terminating the process. This
                // handler only sees exceptions raised on the dispatcher thread.
                ex.Handled = true;
            };

            // The splash window is constructed directly with the provider and is the first window
            // shown.
            var splash = new SplashWindow(_serviceProvider);
            splash.Show();

            // Check for updates silently in the background — never block the UI
            _ = CheckForUpdatesAsync();
        }

        /// <summary>
        /// Waits five seconds, returns early when the app was not installed through Velopack or no
        /// newer release exists, downloads the release, stages it to apply on exit, then asks the
        /// user. Any exception along the way is swallowed by the catch below, so a network failure
        /// leaves the app running unchanged.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // Give the app a moment to fully load before checking
                await Task.Delay(5000);

                var mgr = new UpdateManager("https://updates.example/downloads/releases");

                if (!mgr.IsInstalled)
                    return; // Not installed via Velopack — skip silently

                // A null result means no newer release was found on the feed.
                var newVersion = await mgr.CheckForUpdatesAsync();
                if (newVersion == null)
                    return; // Already on latest version — nothing to do

                // GetService rather than GetRequiredService, so a missing registration just skips
                // the progress messages.
                var messages = _serviceProvider?.GetService<IMessageService>();
                messages?.AddInfo($"Downloading update v{newVersion.TargetFullRelease.Version}...");

                await mgr.DownloadUpdatesAsync(newVersion);

                // Hands the staged release to the updater, which waits for this process to exit
                // and then applies it, so the update is installed whenever the app next closes;
                // the Yes choice below only makes that exit happen now.
                mgr.WaitExitThenApplyUpdates(newVersion.TargetFullRelease);

                messages?.AddInfo($"Update v{newVersion.TargetFullRelease.Version} ready — restart to apply.");

                // Notify the user and offer to restart now
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var result = MessageBox.Show(
                        $"A new version (v{newVersion.TargetFullRelease.Version}) has been downloaded and is ready to install.\n\n" +
                        "Would you like to close the application now to apply the update?\n\n" +
                        "Click Yes to close and update, or No to update next time you restart.",
                        "Update Available — SeltevanEcho",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    // Choosing No leaves the staged update to be applied on the next normal exit.
                    if (result == MessageBoxResult.Yes)
                        System.Windows.Application.Current.Shutdown();
                });
            }
            catch
            {
                // Update check failed — silently ignore, never interrupt the user
            }
        }

        /// <summary>
        /// The six services are singletons shared by every window; windows are transient, so each
        /// resolve creates a new instance.
        /// </summary>
        private void ConfigureServices(IServiceCollection services)
        {
            // Singleton services
            services.AddSingleton<IAppStateService, AppStateService>();
            services.AddSingleton<ILicenseClientService, LicenseClientService>();
            services.AddSingleton<IMessageService, MessageService>();
            services.AddSingleton<IReviewDatabaseService, ReviewDatabaseService>();
            services.AddSingleton<IReviewExportService, ReviewExportService>();
            services.AddSingleton<IDialogService, DialogService>();

            // Windows — SplashWindow is transient, shown first
            services.AddTransient<SplashWindow>();
            services.AddTransient<MainWindow>();
            services.AddTransient<ActivationWindow>();
            services.AddTransient<SettingsWindow>();
            services.AddTransient<HelpWindow>();
            services.AddTransient<SupportWindow>();
        }

        /// <summary>
        /// Seeds or tops up each data file: a missing file gets the embedded resource copied byte
        /// for byte, while an existing file only gets resource lines it lacks appended, so user
        /// edits are never overwritten. For example, if synonyms.txt holds "mr" and the resource
        /// has "Mr" and "Dr", the case-insensitive comparison appends only "Dr".
        /// </summary>
        private void CopyDefaultDataFiles()
        {
            var messages = _serviceProvider.GetRequiredService<IMessageService>();
            var appState = _serviceProvider.GetRequiredService<IAppStateService>();

            appState.EnsureAppDataDirectoryExists();
            string appDataPath = appState.GetAppDataDirectory();
            string dataDir = Path.Combine(appDataPath, "Data");

            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            var assembly = Assembly.GetExecutingAssembly();
            var resources = new[]
            {
                ("DalteTec.Desktop.Resources.Data.articles.txt", "articles.txt"),
                ("DalteTec.Desktop.Resources.Data.custom.txt", "custom.txt"),
                ("DalteTec.Desktop.Resources.Data.honorific.txt", "honorific.txt"),
                ("DalteTec.Desktop.Resources.Data.synonyms.txt", "synonyms.txt"),
                ("DalteTec.Desktop.Resources.Data.address_abbreviations.txt", "address_abbreviations.txt")
            };

            var copied = new List<string>();
            var preserved = new List<string>();

            // Each file is handled independently; a failure on one is logged and the loop moves
            // on.
            foreach (var (resourceName, fileName) in resources)
            {
                string targetPath = Path.Combine(dataDir, fileName);
                
                try
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        // A null stream means no embedded resource has that name; continue still
                        // exits the using block cleanly.
                        if (stream == null)
                        {
                            messages.AddWarning($"Could not find embedded resource: {resourceName}");
                            continue;
                        }

                        if (!File.Exists(targetPath))
                        {
                            // File doesn't exist - copy it from resources
                            using (var fileStream = File.Create(targetPath))
                            {
                                stream.CopyTo(fileStream);
                                copied.Add(targetPath);
                            }
                        }
                        else
                        {
                            // File exists - merge with existing entries, preserving user data
                            using (var resourceReader = new StreamReader(stream))
                            {
                                // Splitting on '\n' then trimming strips the '\r' of CRLF line
                                // endings, and blank lines are dropped so they never count as new
                                // entries.
                                var resourceLines = resourceReader.ReadToEnd().Split('\n')
                                    .Select(l => l.Trim())
                                    .Where(l => !string.IsNullOrEmpty(l))
                                    .ToList();

                                var existingContent = File.ReadAllText(targetPath);
                                var existingLines = existingContent.Split('\n')
                                    .Select(l => l.Trim())
                                    .Where(l => !string.IsNullOrEmpty(l))
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                                // Resource order is kept, and the existing file's own lines are
                                // never reordered or removed.
                                var newEntries = resourceLines.Where(l => !existingLines.Contains(l)).ToList();
                                
                                if (newEntries.Count > 0)
                                {
                                    // Append new entries while preserving file metadata/structure
                                    var appendContent = Environment.NewLine + string.Join(Environment.NewLine, newEntries);
                                    // The leading newline keeps the first new entry from joining
                                    // the file's last line when the file has no trailing newline;
                                    // if it does end with one, the extra blank line is ignored by
                                    // the trimming above on later runs.
                                    File.AppendAllText(targetPath, appendContent);
                                    // The suffix becomes part of the reported name, so the summary
                                    // below shows it, such as "synonyms.txt (+3 new entries)".
                                    copied.Add($"{targetPath} (+{newEntries.Count} new entries)");
                                }
                                else
                                {
                                    // Only files that already existed and gained nothing are
                                    // listed as preserved.
                                    preserved.Add(fileName);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers read, write and permission failures for this one file.
                    messages.AddError($"Failed to copy {fileName}: {ex.Message}");
                }
            }

            if (copied.Count > 0)
            {
                messages.AddInfo($"Default data files copied to: {dataDir}");
                foreach (var file in copied)
                {
                    // Both freshly created and merged files are reported under the "Created"
                    // label.
                    messages.AddInfo($"  Created: {Path.GetFileName(file)}");
                }
            }

            if (preserved.Count > 0)
            {
                messages.AddInfo($"Existing data files preserved (not overwritten): {string.Join(", ", preserved)}");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The pattern test is false when the provider is null, so exiting before startup
            // finished does not throw.
            if (_serviceProvider is IDisposable disposable)
                disposable.Dispose();

            base.OnExit(e);
        }
    }
}
