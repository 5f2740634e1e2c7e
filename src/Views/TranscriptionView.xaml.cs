/*
 * Shows the install state of the speech model held in App.SpeechModel and lets the user start or
 * cancel its download and open its folder. The download itself runs in MainWindow; this view only
 * asks it to start or stop and reads IsModelDownloadRunning. While the view is loaded, a timer
 * calls Refresh every 750 ms. Refresh picks one of three states in priority order (downloading,
 * installed, or files missing) and sets the status text, colour, buttons and progress display to
 * match.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Scribe0_WinUI_App.Services.Speech;

namespace Scribe0_WinUI_App.Views;

public partial class TranscriptionView : UserControl
{
    /// <summary>
    /// Exists only while the view is loaded; the Unloaded handler stops and drops it so polling
    /// ends.
    /// </summary>
    private DispatcherTimer? pollTimer;

    public TranscriptionView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Refreshes once right away so the first state appears without waiting 750 ms for the
            // first tick.
            Refresh();
            pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
            pollTimer.Tick += (_, _) => Refresh();
            pollTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            pollTimer?.Stop();
            pollTimer = null;
        };
    }

    private void Refresh()
    {
        var svc = App.SpeechModel;
        PathText.Text = svc.ModelFolder;

        // If the main window is not a MainWindow, no download is treated as running.
        var isDownloading = (Application.Current.MainWindow is MainWindow mw) && mw.IsModelDownloadRunning;
        var isInstalled = svc.IsInstalled();

        // Download state wins over the file check, so a running download shows progress even when
        // the files are already present.
        if (isDownloading)
        {
            StatusText.Text = "Downloading...";
            StatusText.Foreground = (Brush)Application.Current.Resources["TealActiveBrush"];
            ProgressBar.Visibility = Visibility.Visible;
            ProgressDetail.Visibility = Visibility.Visible;
            DownloadButton.IsEnabled = false;
            DownloadButton.Content = "Downloading...";
            CancelButton.Visibility = Visibility.Visible;
            UpdateProgressFromBytes();
        }
        else if (isInstalled)
        {
            StatusText.Text = "Installed";
            StatusText.Foreground = (Brush)Application.Current.Resources["BadgeGreenBrush"];
            ProgressBar.Visibility = Visibility.Collapsed;
            ProgressDetail.Visibility = Visibility.Collapsed;
            DownloadButton.IsEnabled = true;
            DownloadButton.Content = "Re-download";
            CancelButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            var missing = svc.ListMissingFiles();
            // Reports "Not installed" when every model file is missing; any other count is shown
            // as incomplete.
            StatusText.Text = missing.Count == SherpaParakeetProvider.RequiredFiles.Length
                ? "Not installed"
                : $"Incomplete ({missing.Count} file(s) missing)";
            StatusText.Foreground = (Brush)Application.Current.Resources["StatusAmberBrush"];
            ProgressBar.Visibility = Visibility.Collapsed;
            ProgressDetail.Visibility = Visibility.Collapsed;
            DownloadButton.IsEnabled = true;
            DownloadButton.Content = "Download";
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateProgressFromBytes()
    {
        try
        {
            var folder = App.SpeechModel.ModelFolder;
            if (!Directory.Exists(folder)) return;
            long total = 0;
            // Sums the sizes of every file directly in the folder, whatever its name, as the count
            // of bytes downloaded so far.
            foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
                total += new FileInfo(f).Length;
            var expected = App.SpeechModel.ExpectedTotalBytes;
            // Percent is capped at 100 and is 0 when the expected size is not positive: 300 MB of
            // an expected 600 MB gives 50.0, and anything over 600 MB still shows 100.
            var percent = expected > 0 ? Math.Min(100.0, (total * 100.0) / expected) : 0.0;
            ProgressBar.Value = percent;
            // Sizes are shown in mebibytes (1048576 bytes), rounded to whole numbers.
            ProgressDetail.Text = $"{total / 1048576.0:0} / {expected / 1048576.0:0} MB ({percent:0.0}%)";
        }
        catch { /* best-effort */ }
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
        {
            mw.StartModelDownload();
            // Refreshes immediately so the buttons change without waiting for the next tick.
            Refresh();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
        {
            mw.CancelModelDownload();
            // Same immediate refresh as after starting a download.
            Refresh();
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = App.SpeechModel.ModelFolder;
            // Creates the folder first so it can be opened before any model has been downloaded.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure creating or opening the folder is shown to the user instead of
            // propagating.
            MessageBox.Show($"Could not open folder:\n\n{ex.Message}", "Transcription",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
