/*
 * Shows the current log file path and a recent excerpt of its contents, and opens the log folder
 * in the shell. Reload runs when the view loads and when Refresh is clicked, each time reading
 * fresh text from AppLogger.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System;
using System.IO;
using Scribe0_WinUI_App.Storage;

namespace Scribe0_WinUI_App.Views
{
    public partial class LogsView : UserControl
    {
        public LogsView()
        {
            this.InitializeComponent();
            Loaded += (_, _) => Reload();
        }

        private void Reload()
        {
            LogPathText.Text = AppLogger.CurrentLogFilePath;
            // The excerpt is bounded by the argument 300 passed to ReadRecent.
            var text = AppLogger.ReadRecent(300);
            LogContentBox.Text = string.IsNullOrEmpty(text) ? "(No log entries yet for today.)" : text;
            // Scrolls so the end of the excerpt is in view after each reload.
            LogContentBox.ScrollToEnd();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e) => Reload();

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = AppLogger.LogDirectory;
                // Creates the folder first so the shell has an existing path to open.
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                // UseShellExecute lets the OS shell open a folder path, which cannot be started as
                // an executable.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure, whether creating the folder or launching the shell, is reported
                // here instead of propagating out of the handler.
                MessageBox.Show("Could not open log folder:\n\n" + ex.Message, "Logs", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
