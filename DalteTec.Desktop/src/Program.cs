/*
 * A custom entry point runs the Velopack hook first and shows a license agreement when the
 * first-run callback fires. It starts the WPF application only if the agreement is accepted. A
 * refusal starts an uninstall and exits.
 */
using System;
using System.Text.Json;
using System.IO;
using Velopack;
using DalteTec.Desktop.Views;

namespace DalteTec.Desktop
{
    internal class GoogleOAuthConfig
    {
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Set only by the first-run callback registered below and read once afterwards.
        /// </summary>
        private static bool _showEula = false;

        /// <summary>
        /// WPF windows, including the license dialog shown before App exists, need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack hook should be run first
            VelopackApp.Build().OnFirstRun(v => _showEula = true).Run();

            if (_showEula)
            {
                var eula = new EulaWindow();
                eula.ShowDialog();
                if (!eula.Accepted)
                {
                    System.Windows.MessageBox.Show(
                        "The license agreement was not accepted.\n\nSeltevanEcho will now be removed from your computer.",
                        "SeltevanEcho",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);

                    // Trigger Velopack uninstall
                    try
                    {
                        var exeFolder = System.IO.Path.GetDirectoryName(Environment.ProcessPath);
                        if (exeFolder != null)
                        {
                            // Update.exe is looked for one folder above the executable's folder.
                            // If it is missing or fails to start, no uninstall happens, but the
                            // process still exits.
                            var updatePath = System.IO.Path.Combine(exeFolder, "..", "Update.exe");
                            if (File.Exists(updatePath))
                            {
                                System.Diagnostics.Process.Start(updatePath, "--uninstall");
                            }
                        }
                    }
                    catch { }

                    // Exit never returns, so the return after it is not reached.
                    Environment.Exit(0);
                    return;
                }
            }

            // InitializeComponent loads the App's XAML-declared resources and must run before Run
            // starts the message loop.
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
