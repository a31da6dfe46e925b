/*
 * Shows a splash window with two spinning rings and a row of four dots while it runs the app's
 * startup sequence, then opens MainWindow and closes itself. Loading the window starts the
 * spinners and a dot-cycling loop, then walks through data-directory setup, state loading and a
 * license check. Each stage is reported through UpdateProgress. UpdateProgress and the dot loop
 * share _currentDot, so a progress update also moves the point where the cycling resumes. The
 * animations are stopped before MainWindow opens and again in OnClosed, and MainWindow opens even
 * when a startup step throws.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views
{
    public partial class SplashWindow : Window
    {
        private readonly System.IServiceProvider _serviceProvider;
        /// <summary>
        /// The order Dot1 to Dot4 fixes the indexes that both the step numbers and the cycling loop
        /// refer to.
        /// </summary>
        private readonly System.Windows.Shapes.Ellipse[] _dots;
        /// <summary>
        /// The index of the dot the loop lights next; it is written both by the loop and by
        /// UpdateProgress.
        /// </summary>
        private int _currentDot;
        /// <summary>
        /// Created in SplashWindow_Loaded, so OnClosed uses null-conditional calls in case the
        /// window closes before that point.
        /// </summary>
        private System.Threading.CancellationTokenSource? _animationCts;
        private System.Windows.Media.Animation.Storyboard? _outerSpinStoryboard;
        private System.Windows.Media.Animation.Storyboard? _innerSpinStoryboard;

        public SplashWindow(System.IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _serviceProvider = serviceProvider;
            _dots = new[] { Dot1, Dot2, Dot3, Dot4 };
            
            SetVersionLabel();
            Loaded += SplashWindow_Loaded;
        }

        private void SetVersionLabel()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                
                string versionString = version != null 
                    ? $"Version {version.Major}.{version.Minor}.{version.Build}" 
                    : "Version 1.0.0";
                
                // Try to get the informational version which may include pre-release suffix
                var infoVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
                // When an informational version is present it replaces the numeric one, so it can
                // carry a pre-release suffix.
                if (infoVersion != null && !string.IsNullOrEmpty(infoVersion.InformationalVersion))
                {
                    // Strip any build metadata
                    var ver = infoVersion.InformationalVersion;
                    // For example "1.4.0-beta+abc123" becomes "1.4.0-beta"; because the check is >
                    // 0, a '+' in the first position is left in place.
                    var plusIndex = ver.IndexOf('+');
                    if (plusIndex > 0)
                    {
                        ver = ver.Substring(0, plusIndex);
                    }
                    versionString = $"Version {ver}";
                }
                
                VersionLabel.Text = versionString;
            }
            catch
            {
                VersionLabel.Text = "Version 1.0.0";
            }
        }

        private async void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Kept in a field so that both the end of initialization and OnClosed can stop the dot
            // loop.
            _animationCts = new System.Threading.CancellationTokenSource();
            StartSpinnerAnimations();
            // Not awaited, so the loop runs alongside the initialization below and interleaves
            // with it at each await.
            StartDotAnimation(_animationCts.Token);
            
            // Perform actual initialization
            await InitializeApplicationAsync();
        }

        private void StartSpinnerAnimations()
        {
            // Use WPF Storyboard for smooth transform animations
            _outerSpinStoryboard = new System.Windows.Media.Animation.Storyboard();
            // The outer ring turns once every 2 seconds, and the inner one turns the other way
            // once every 1.5 seconds.
            var outerAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(2),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(outerAnimation, SpinnerOuter);
            // The path animates the Angle of a RotateTransform set as the element's
            // RenderTransform, so the element must have such a transform for the animation to
            // apply.
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(outerAnimation, 
                new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            _outerSpinStoryboard.Children.Add(outerAnimation);
            _outerSpinStoryboard.Begin();

            _innerSpinStoryboard = new System.Windows.Media.Animation.Storyboard();
            var innerAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 360,
                To = 0,
                Duration = TimeSpan.FromSeconds(1.5),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(innerAnimation, SpinnerInner);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(innerAnimation, 
                new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            _innerSpinStoryboard.Children.Add(innerAnimation);
            _innerSpinStoryboard.Begin();
        }

        private async System.Threading.Tasks.Task StartDotAnimation(System.Threading.CancellationToken ct)
        {
            // The brushes are created once per run of the loop and reused on every tick.
            var activeColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#e94560")!;
            var inactiveColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#3a3a5a")!;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // InvokeAsync queues the repaint on the UI thread and is awaited, so the index
                    // changes only after the paint has run.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        for (int i = 0; i < _dots.Length; i++)
                        {
                            _dots[i].Fill = (i == _currentDot) ? activeColor : inactiveColor;
                        }
                    });
                    
                    // The modulo wraps the index, so with four dots 3 is followed by 0.
                    _currentDot = (_currentDot + 1) % _dots.Length;
                    // Cancelling the token makes Delay throw TaskCanceledException, which ends the
                    // loop through the catch below; the while check covers a cancel that lands
                    // between ticks.
                    await System.Threading.Tasks.Task.Delay(400, ct);
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each step shows its status and then pauses; the fixed delays add up to 2200 ms on a
        /// normal run, on top of the time the services take.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeApplicationAsync()
        {
            try
            {
                UpdateProgress(0, "Starting...", "Preparing application");
                await System.Threading.Tasks.Task.Delay(300);

                // Step 1: Ensure app data directory exists
                UpdateProgress(1, "Initializing...", "Setting up application data directory");
                var appStateService = _serviceProvider.GetService(typeof(IAppStateService)) as IAppStateService;
                // Without a state service, both the directory and the loading steps are skipped
                // but the progress text still advances.
                appStateService?.EnsureAppDataDirectoryExists();
                await System.Threading.Tasks.Task.Delay(300);

                // Step 2: Load application state
                UpdateProgress(1, "Loading Settings...", "Reading previous application state");
                if (appStateService != null)
                {
                    await appStateService.LoadStateAsync();
                }
                await System.Threading.Tasks.Task.Delay(400);

                // Step 3: Initialize license service
                UpdateProgress(2, "Checking License...", "Validating license status");
                var licenseService = _serviceProvider.GetService(typeof(ILicenseClientService)) as ILicenseClientService;
                if (licenseService != null)
                {
                    // Awaited before any status query so that the validity, email and trial calls
                    // run on an initialized service.
                    await licenseService.InitializeAsync();
                    
                    // Check license status for display
                    bool isValid = await licenseService.IsLicenseValidAsync();
                    if (isValid)
                    {
                        var email = await licenseService.GetLicenseEmailAsync();
                        // An empty or null email falls back to a generic licensed message.
                        UpdateProgress(2, "License Valid", !string.IsNullOrEmpty(email) 
                            ? $"Licensed to: {email}" 
                            : "Professional license active");
                    }
                    else
                    {
                        // Check trial status
                        var expirationDate = await licenseService.GetTrialExpirationDateAsync();
                        if (expirationDate.HasValue)
                        {
                            // Only dates are compared, so a trial ending tomorrow gives 1 day;
                            // ending today gives 0 and is reported as expired.
                            int daysRemaining = (expirationDate.Value.Date - DateTime.Today).Days;
                            if (daysRemaining > 0)
                            {
                                UpdateProgress(2, "Trial Mode", $"{daysRemaining} days remaining");
                            }
                            else
                            {
                                UpdateProgress(2, "Trial Expired", "Please activate a license");
                            }
                        }
                        else
                        {
                            // A missing expiration date is shown as the start of a trial.
                            UpdateProgress(2, "Trial Mode", "Starting trial period");
                        }
                    }
                }
                await System.Threading.Tasks.Task.Delay(400);

                // Step 4: Prepare UI
                UpdateProgress(3, "Almost Ready...", "Preparing main interface");
                await System.Threading.Tasks.Task.Delay(500);

                // Complete
                UpdateProgress(3, "Ready!", "Launching application...");
                await System.Threading.Tasks.Task.Delay(300);

                // Cancel animation
                _animationCts?.Cancel();
                _outerSpinStoryboard?.Stop();
                _innerSpinStoryboard?.Stop();

                // Show main window
                var mainWindow = new MainWindow(_serviceProvider);
                mainWindow.Show();
                Close();
            }
            catch (Exception ex)
            {
                // Step 3 lights all four dots; the error stays visible for 3 seconds and startup
                // then continues to the main window anyway.
                UpdateProgress(3, "Error", $"Failed to initialize: {ex.Message}");
                await System.Threading.Tasks.Task.Delay(3000);
                
                // Still show main window on error
                var mainWindow = new MainWindow(_serviceProvider);
                mainWindow.Show();
                Close();
            }
        }

        private void UpdateProgress(int step, string status, string detail)
        {
            // Set outside the dispatcher so the loop's next tick lights only this dot and then
            // cycles on from it: step 2 lights dots 0–2, and the next tick shows dot 2 alone.
            _currentDot = step;
            // Invoke is synchronous, so the labels and dots are updated before the caller's next
            // delay starts.
            Dispatcher.Invoke(() =>
            {
                StatusLabel.Text = status;
                DetailLabel.Text = detail;
                
                // Update dots
                var activeColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#e94560")!;
                var inactiveColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#3a3a5a")!;
                for (int i = 0; i < _dots.Length; i++)
                {
                    // Every dot up to and including the step is active, so step 1 lights dots 0
                    // and 1.
                    _dots[i].Fill = (i <= step) ? activeColor : inactiveColor;
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // Also covers the window being closed before initialization finishes, which stops the
            // dot loop and both spinners.
            _animationCts?.Cancel();
            _outerSpinStoryboard?.Stop();
            _innerSpinStoryboard?.Stop();
            base.OnClosed(e);
        }
    }
}
