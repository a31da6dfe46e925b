/*
 * Shows the license text in a dialog and records whether the user accepted it. The text is looked
 * up in three places in turn: an embedded resource, then LICENSE.txt beside the assembly, then a
 * fixed message. Each lookup swallows its own exceptions, so a failure moves on to the next one.
 * Ticking the checkbox enables the accept button, and both buttons set Accepted before closing the
 * window.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DalteTec.Desktop.Views
{
    /// <summary>
    /// License agreement dialog.
    /// </summary>
    public partial class EulaWindow : Window
    {
        /// <summary>
        /// Starts false, and only Accept_Click sets it to true, so closing the window any other way
        /// reads as declined.
        /// </summary>
        public bool Accepted { get; private set; }

        public EulaWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes into the EulaText element created
            // there.
            LoadEulaText();
        }

        private void LoadEulaText()
        {
            try
            {
                // Try to load from the assembly resources
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "DalteTec.Desktop.installer.LICENSE.txt";

                // Returns null rather than throwing when no resource has this name, which falls
                // through to the file lookup below.
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    EulaText.Text = reader.ReadToEnd();
                    return;
                }
            }
            catch
            {
                // Fall through
            }

            // Try to load from the folder alongside the assembly
            try
            {
                // GetDirectoryName can return null, in which case the current directory is
                // searched instead.
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                var licensePath = Path.Combine(exeDir, "LICENSE.txt");
                if (File.Exists(licensePath))
                {
                    EulaText.Text = File.ReadAllText(licensePath);
                    return;
                }
            }
            catch
            {
                // Fall through
            }

            // Final fallback - show a message
            EulaText.Text = "License agreement could not be loaded. Please visit https://product-site.example for details.";
        }

        private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate
            // checkbox as unchecked.
            AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }
    }
}
