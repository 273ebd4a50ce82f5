using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using ObriVan.App.Services;
using Path = System.IO.Path;

namespace ObriVan.App;

public partial class MainWindow
{
    /// <summary>
    /// An end code arrived: saves the order being recorded, or is ignored when nothing is
    /// being recorded.
    /// </summary>
    private async Task EndOrderByEndCodeAsync(string source)
    {
        // A second end code while a stop is already running must not start another save.
        if (_recordingSession is null || _isStoppingRecording)
        {
            DiagnosticLog.Info("scanner", $"End code from the {source} with no order being recorded: ignored");
            return;
        }

        DiagnosticLog.Info("scanner", $"End code from the {source}: saving '{_recordingOrder?.TrackingNumber}'");
        RecordingDetailText.Text = L("EndCodeScanned");

        // The order is stopped as if the user stopped it.
        await StopRecordingAsync(restartPreview: true, endedByOperator: true);
    }

    // The end-code card opens while the pointer is over the print button and closes
    // shortly after it leaves.
    private void WorkspaceEndCode_MouseEnter(object sender, MouseEventArgs e)
    {
        // One timer is created lazily and shared by enter and leave.
        _endCodeCardClose ??= NewEndCodeCardTimer();
        _endCodeCardClose.Stop(); // the pointer came over; the hide is off
        if (WorkspaceEndCodeCard.IsOpen) return;

        // The preview is built only once and reused on later hovers.
        WorkspaceEndCodePreview.Content ??= EndCodeSheet.Codes(150, 210);
        WorkspaceEndCodePrinterText.Text = EndCodeSheet.PrinterName is { } name
            ? string.Format(L("EndCodeCardPrinter"), name)
            : L("EndCodeNoPrinter");
        WorkspaceEndCodeCard.IsOpen = true;
    }

    /// <summary>
    /// Each leave restarts the countdown, so the card closes 350 ms after the last exit.
    /// </summary>
    private void WorkspaceEndCode_MouseLeave(object sender, MouseEventArgs e)
    {
        _endCodeCardClose ??= NewEndCodeCardTimer();
        _endCodeCardClose.Stop();
        _endCodeCardClose.Start();
    }

    /// <summary>Closing waits a beat because the pointer crosses the small gap between the button and the card.</summary>
    private DispatcherTimer NewEndCodeCardTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The card stays open if the pointer reached the card itself or came back to the
            // button during the delay.
            if (!WorkspacePrintEndCodeButton.IsMouseOver && !(WorkspaceEndCodeCard.Child?.IsMouseOver ?? false))
                WorkspaceEndCodeCard.IsOpen = false;
        };
        return timer;
    }

    private void WorkspacePrintEndCode_Click(object sender, RoutedEventArgs e) => PrintWorkspaceEndCode(dialog: false);

    private void WorkspaceChooseEndCodePrinter_Click(object sender, RoutedEventArgs e)
    {
        // The card is closed before the print dialog so it does not sit over the dialog.
        WorkspaceEndCodeCard.IsOpen = false;
        PrintWorkspaceEndCode(dialog: true);
    }

    /// <summary>
    /// Printing the end code may fail; the failure is logged and shown, and never stops the order.
    /// </summary>
    private void PrintWorkspaceEndCode(bool dialog)
    {
        try
        {
            // A null printer means no default printer was found, or the dialog was cancelled. Only
            // the direct case reports "no printer"; a cancelled dialog stays silent.
            var printer = dialog ? EndCodeSheet.PrintWithDialog() : EndCodeSheet.PrintDirect();
            if (printer is not null)
                RecordingDetailText.Text = string.Format(L("EndCodeSent"), printer);
            else if (!dialog)
                RecordingDetailText.Text = L("EndCodeNoPrinter");
        }
        catch (Exception exception) when (exception is PrintSystemException or InvalidOperationException or IOException)
        {
            // Only print, state and IO errors are caught here; anything else propagates.
            DiagnosticLog.Warn("print", "The end code could not be printed", exception);
            RecordingDetailText.Text = string.Format(L("EndCodePrintFailed"), exception.Message);
        }

        // Clicking the button took the keyboard; give it back to the scanner.
        Dispatcher.BeginInvoke(new Action(TakeKeyboardBackForScanner), DispatcherPriority.Background);
    }
}
