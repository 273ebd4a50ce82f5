/*
 * Starts the desktop app. A launch with the recorder switch runs headless and exits. Otherwise the
 * crash handlers, the Velopack hook and diagnostics start, saved membership and settings load, and
 * cached audio past the retention period is pruned. The updater is kept only when it is enabled.
 * With no saved token the sign-in dialog runs first; with one, a cached minimum-version policy can
 * force a blocking update before the main window opens. ShutdownMode changes at each hand-off so
 * closing one window does not end the process while another is about to open. A sign-out clears
 * the token and returns to sign-in.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObriVan.App.Gpu;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Velopack;

namespace ObriVan.App;

public partial class App
{
    /// <summary>
    /// Upper bound on waiting for the main window to finalize its recording after a UI-thread
    /// crash; after it the crash message is shown and the process exits anyway.
    /// </summary>
    private static readonly TimeSpan CrashFinalizeTimeout = TimeSpan.FromSeconds(35);
    /// <summary>
    /// How long startup blocks while looking for a mandatory update; on timeout the app starts
    /// normally, as if no update existed.
    /// </summary>
    private static readonly TimeSpan MandatoryUpdateCheckTimeout = TimeSpan.FromSeconds(30);

    private MembershipRefresher? _membershipRefresher;
    /// <summary>
    /// Stays 0 until the first UI-thread crash; Interlocked.Exchange sets it to 1, so only that
    /// first crash runs finalization and exit, and later ones are only recorded.
    /// </summary>
    private int _handlingCrash;
    /// <summary>
    /// Makes sure Updates.Start runs only once, even when a sign-out reopens the main window.
    /// </summary>
    private bool _updatesStarted;

    /// <summary>
    /// The background updater of this install; null when updates are not configured for it.
    /// Everything else checks it for null and carries on.
    /// </summary>
    internal UpdateService? Updates { get; private set; }

    /// <summary>
    /// Whether to restart into a downloaded update when the app exits.
    /// </summary>
    internal bool RestartAfterUpdate { get; set; }

    /// <summary>
    /// Whether the main window asked for a sign-out before closing.
    /// </summary>
    internal bool SignOutRequested { get; set; }

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification =
        "Entry point: a failed startup is logged and the app shuts down.")]
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The GPU recorder child is this program started again with --gpu-recorder: it records and
        // exits without any window, crash handler or updater hook.
        if (e.Args.Contains(GpuRecorderHost.Switch))
        {
            // The value Run returns becomes the process exit code.
            Shutdown(GpuRecorderHost.Run(e.Args));
            return;
        }

        // These handlers are attached before the Velopack hook and diagnostics start, which run
        // outside the try below, so failures there are still recorded.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        DispatcherUnhandledException += App_DispatcherUnhandledException;

        // Runs Velopack's install and update hooks before any window is created.
        VelopackApp.Build().Run();
        DiagnosticsService.Start();

        base.OnStartup(e);

        try
        {
            DiagnosticLog.Internal("Application startup");

            var client = new MembershipClient();
            var store = new MembershipStateStore();
            // The loaded state gives the DeviceId for the updater and the Token that decides
            // whether sign-in comes first.
            var loaded = await store.LoadAsync();

            var settings = SettingsStore.Exists
                ? await new SettingsStore().LoadAsync()
                : new RecordingSettings();

            // The cloud cache's cut-off downloads go, and its copies older than the saved retention
            // period (the default settings' period when no settings file exists yet).
            DiagnosticsService.RemoveBadDownloadedAudio(retentionDays: settings.RecordingRetentionDays);
            DiagnosticsService.RemoveOldAudio(retentionDays: settings.RecordingRetentionDays);

            var updateService = new UpdateService(loaded.DeviceId);
            // Disabled means updates are not configured here; the service is disposed and Updates
            // stays null, so every later Updates?. call is skipped.
            if (updateService.State.Stage != UpdateStage.Disabled)
            {
                Updates = updateService;
            }
            else
            {
                updateService.Dispose();
            }

            // Without a token the mandatory-update check is skipped, and the updater starts only
            // once the main window opens.
            if (loaded.Token is null)
            {
                ShowSignIn(client, store, loaded, null);
                return;
            }

            // A build below the minimum version updates before it gets into the app.
            if (Updates is { } updates && updates.CachedPolicyRequiresUpdate())
            {
                // True means the update path has already called Shutdown; false means no update
                // was found in time, so startup continues.
                if (await TryRunMandatoryUpdateAsync(updates))
                {
                    return;
                }
            }

            ShowMainWindow(client, store);
        }
        catch (Exception exception)
        {
            // An explicit Shutdown is needed because no window may be open whose close could end
            // the process.
            DiagnosticLog.Error("startup", "Startup failed", exception);
            Shutdown();
        }
    }

    /// <summary>
    /// Runs the modal sign-in. A true dialog result opens the main window; any other result, such
    /// as closing the dialog, shuts the app down.
    /// </summary>
    private void ShowSignIn(MembershipClient client, MembershipStateStore store, MembershipState state, string? message)
    {
        // Closing the sign-in window must not end the app before the main window opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var window = new MembershipWindow(client, store, state, message);
        var result = window.ShowDialog();

        if (result is true)
        {
            ShowMainWindow(client, store);
        }
        else
        {
            Shutdown();
        }
    }

    private async void SignOutAfterMainWindowClosed(MembershipClient client, MembershipStateStore store)
    {
        // Cleared so that ShowMainWindow creates a fresh refresher for the next session.
        _membershipRefresher?.Dispose();
        _membershipRefresher = null;

        // Uses the in-memory session state and falls back to the saved file only when none is
        // held. Only Token and OfflineLicense are cleared; DeviceId and the other fields are kept.
        var current = MembershipSession.State ?? await store.LoadAsync();
        var state = current with { Token = null, OfflineLicense = null };
        // A save that fails with an IO or access error is ignored, so the sign-in dialog still
        // appears.
        await SaveQuietlyAsync(store, state);
        DiagnosticLog.Info("membership", "Signed out on this computer");

        ShowSignIn(client, store, state, null);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _membershipRefresher?.Dispose();

        try
        {
            // A failed hand-off is only logged, so Dispose, CleanExit and base.OnExit still run.
            Updates?.ApplyOnExit(RestartAfterUpdate);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Error("update", "Could not hand the update to the updater", exception);
        }

        Updates?.Dispose();
        DiagnosticsService.CleanExit();
        base.OnExit(e);
    }

    /// <summary>
    /// Builds a small progress window in code. Returns false after closing it when no update is
    /// found in time. Returns true after calling Shutdown, whether the download and restart
    /// succeeded or failed with a message.
    /// </summary>
    private async Task<bool> TryRunMandatoryUpdateAsync(UpdateService updates)
    {
        var status = new TextBlock
        {
            Text = string.Format(LocalizationService.Text("UpdateMandatoryDownloading"), "…"),
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap,
        };
        var progress = new ProgressBar
        {
            Height = 16,
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = true,
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(status);
        panel.Children.Add(progress);

        var window = new Window
        {
            Title = LocalizationService.Text("UpdateMandatoryTitle"),
            Content = panel,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.Show();

        UpdateInfo? update;
        try
        {
            // WaitAsync only stops the wait and does not cancel the search; a TimeoutException is
            // handled like finding no update.
            update = await updates.FindMandatoryUpdateAsync().WaitAsync(MandatoryUpdateCheckTimeout);
        }
        catch (TimeoutException)
        {
            update = null;
        }

        if (update is null)
        {
            DiagnosticLog.Warn("update", "Mandatory update required by the cached policy is not available now; starting normally");
            window.Close();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            return false;
        }

        var version = update.TargetFullRelease.Version.ToString();
        DiagnosticLog.Warn("update", "Version " + updates.CurrentVersion + " is below the minimum; installing " + version);
        // The placeholder "…" is replaced by the target version, and the bar switches from
        // indeterminate to the 0–100 range.
        status.Text = string.Format(LocalizationService.Text("UpdateMandatoryDownloading"), version);
        progress.IsIndeterminate = false;

        // Any failure except OutOfMemoryException is logged and shown, and the app then shuts down
        // instead of running the outdated build.
        try
        {
            // Dispatcher.Invoke marshals each progress value onto the UI thread, which owns the
            // ProgressBar.
            await updates.DownloadAsync(update, value => Dispatcher.Invoke(() => progress.Value = value));
            // If this returns without ending the process, the code falls through to the same close
            // and Shutdown as the failure path.
            updates.RestartToApply();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticLog.Error("update", "Mandatory update failed", exception);
            MessageBox.Show(
                string.Format(LocalizationService.Text("UpdateMandatoryFailed"), exception.Message),
                LocalizationService.Text("UpdateMandatoryTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        window.Close();
        Shutdown();
        return true;
    }

    /// <summary>
    /// The window becomes Application.MainWindow, so closing it ends the app unless a sign-out was
    /// requested.
    /// </summary>
    private void ShowMainWindow(MembershipClient client, MembershipStateStore store)
    {
        var window = new MainWindow();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        window.Closing += (_, _) =>
        {
            if (SignOutRequested)
            {
                // The mode is switched in Closing, before the window is gone, so this close does
                // not trigger the OnMainWindowClose shutdown.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
        };
        window.Closed += (_, _) =>
        {
            if (!SignOutRequested)
            {
                return;
            }

            // Reset so the next main window's close ends the app normally unless another sign-out
            // is requested.
            SignOutRequested = false;
            SignOutAfterMainWindowClosed(client, store);
        };
        window.Show();

        _membershipRefresher = new MembershipRefresher(client, store);
        _membershipRefresher.Start();

        if (!_updatesStarted)
        {
            _updatesStarted = true;
            Updates?.Start();
        }

        // Pending crash reports are uploaded only when a session state exists and OfflineUntilUtc
        // is null. The upload runs without being awaited.
        if (MembershipSession.State is { } state && MembershipSession.OfflineUntilUtc is null)
        {
            _ = DiagnosticsService.UploadPendingCrashReportsAsync(state);
        }
    }

    private async void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled stops WPF from ending the process at once, which leaves time to
        // finalize the recording.
        e.Handled = true;
        DiagnosticsService.RecordCrash(e.Exception, "ui-thread");

        if (Interlocked.Exchange(ref _handlingCrash, 1) != 0)
        {
            return;
        }

        try
        {
            if (MainWindow is MainWindow mainWindow)
            {
                // The wait is bounded by CrashFinalizeTimeout; a timeout or finalization error is
                // logged and the exit continues.
                await mainWindow.FinalizeRecordingAfterCrashAsync().WaitAsync(CrashFinalizeTimeout);
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Error("crash", "Could not finalize the recording after a crash", exception);
        }

        MessageBox.Show(
            LocalizationService.Text("CrashMessage"),
            LocalizationService.Text("CrashTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        _membershipRefresher?.Dispose();
        // Ends the process with code 1 once the message is dismissed.
        Environment.Exit(1);
    }

    /// <summary>
    /// Only records the crash; the runtime still terminates the process for an exception that is
    /// unhandled on a background thread.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            DiagnosticsService.RecordCrash(exception, "background-thread");
        }
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        DiagnosticLog.Error("app", "Unobserved task exception", e.Exception);
        // Marking it observed after logging keeps it from being treated as unhandled.
        e.SetObserved();
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception still reaches the caller.
    /// </summary>
    private static async Task SaveQuietlyAsync(MembershipStateStore store, MembershipState state)
    {
        try
        {
            await store.SaveAsync(state);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
