/*
 * Compresses one or more videos to MP4 through MediaProcessingService. After the person picks a
 * target file, or a folder for several sources, the files are processed one after another with the
 * chosen quality and maximum width. While an export runs, closing the window or pressing Cancel
 * only requests cancellation. A cancelled or failed run re-enables the Export button so it can be
 * tried again.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ObriVan.App.Services;

namespace ObriVan.App;

public partial class VideoExportDialog : Window
{
    private readonly IReadOnlyList<string> _sources;
    private readonly MediaProcessingService _processingService;
    private CancellationTokenSource _cancellation = new();
    private bool _isExporting;

    public VideoExportDialog(string sourcePath, MediaProcessingService processingService)
        : this([sourcePath], processingService)
    {
    }

    public VideoExportDialog(IReadOnlyList<string> sources, MediaProcessingService processingService)
    {
        InitializeComponent();
        _sources = sources;
        _processingService = processingService;
        // Vetoes the close during an export and cancels instead, so the window stays until the
        // awaited work stops.
        Closing += (_, eventArgs) =>
        {
            if (!_isExporting) return;
            _cancellation.Cancel();
            eventArgs.Cancel = true;
        };
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var targets = ChooseTargets();
        if (targets is null) return;
        // A cancelled source would cancel a retry at once, so it is replaced before the next run.
        if (_cancellation.IsCancellationRequested)
        {
            _cancellation.Dispose();
            _cancellation = new();
        }

        // A missing or unrecognised quality tag falls back to Balanced.
        var quality = Enum.TryParse<VideoCompressionQuality>(((QualityComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()) ?? "Balanced", out var parsed)
            ? parsed : VideoCompressionQuality.Balanced;
        // A missing or non-numeric resolution tag leaves maximumWidth at 0.
        _ = int.TryParse((ResolutionComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(), out var maximumWidth);
        _isExporting = true;
        ExportButton.IsEnabled = false;
        ExportProgress.Visibility = Visibility.Visible;
        ExportStatusText.Text = LocalizationService.Text("Exporting");
        try
        {
            // Targets line up with sources by index, and a failure stops the remaining files.
            for (var index = 0; index < _sources.Count; index++)
            {
                if (_sources.Count > 1)
                    ExportStatusText.Text = string.Format(LocalizationService.Text("ExportingCount"), index + 1, _sources.Count);
                await _processingService.CompressVideoAsync(_sources[index], targets[index], quality, maximumWidth, _cancellation.Token);
            }
            ExportStatusText.Text = LocalizationService.Text("ExportComplete");
            // Cleared before DialogResult so the Closing handler lets the window close instead of
            // cancelling.
            _isExporting = false;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            ResetAfterFailure(LocalizationService.Text("Cancelled"));
        }
        catch (Exception exception)
        {
            ResetAfterFailure(exception.GetBaseException().Message);
        }
    }

    private string[]? ChooseTargets()
    {
        if (_sources.Count == 1)
        {
            var source = _sources[0];
            var dialog = new SaveFileDialog
            {
                Title = LocalizationService.Text("ChooseExportPath"),
                Filter = "MP4 video|*.mp4",
                DefaultExt = ".mp4",
                AddExtension = true,
                InitialDirectory = Path.GetDirectoryName(source),
                FileName = Path.GetFileNameWithoutExtension(source) + "_compressed.mp4"
            };
            return dialog.ShowDialog(this) == true ? [dialog.FileName] : null;
        }
        var folder = new OpenFolderDialog
        {
            Title = LocalizationService.Text("ChooseExportFolder"),
            InitialDirectory = Path.GetDirectoryName(_sources[0])
        };
        if (folder.ShowDialog(this) != true) return null;
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each name avoids files already on disk and names given to earlier sources. Sources a.mov
        // and a.avi with nothing on disk get a_compressed.mp4 and then a_compressed_2.mp4.
        return _sources.Select(source =>
        {
            var baseName = Path.GetFileNameWithoutExtension(source) + "_compressed";
            var target = Path.Combine(folder.FolderName, baseName + ".mp4");
            var suffix = 2;
            // Short-circuiting means a path is added to taken only once it is free on disk.
            while (File.Exists(target) || !taken.Add(target))
                target = Path.Combine(folder.FolderName, $"{baseName}_{suffix++}.mp4");
            return target;
        }).ToArray();
    }

    /// <summary>
    /// Logs the message and restores the idle state, showing the message where the progress text
    /// was.
    /// </summary>
    private void ResetAfterFailure(string message)
    {
        ObriVan.Core.Services.DiagnosticLog.Error("export", "Video export failed: " + message);
        _isExporting = false;
        ExportButton.IsEnabled = true;
        ExportProgress.Visibility = Visibility.Collapsed;
        ExportStatusText.Text = message;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // The button only signals cancellation during an export, and the
        // OperationCanceledException catch then resets the window.
        if (_isExporting)
        {
            _cancellation.Cancel();
            return;
        }
        DialogResult = false;
    }
}
