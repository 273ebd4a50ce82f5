/*
 * Runs one stretch of a shared ContinuousRecorder as its own recording session. Progress from the
 * recorder comes in through ReportProgress and is rebased to this session's start. The first
 * StopAsync or DisposeAsync fixes the stop time and asks the recorder to save the span from
 * StartedAt to that time. Save errors are logged and raised through ErrorReceived rather than
 * thrown.
 */
using System.ComponentModel;
using System.IO;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

internal sealed class ContinuousOrderRecording : IRecordingSession
{
    private readonly ContinuousRecorder _recorder;
    /// <summary>
    /// Counters the recorder had already reached when this session began. They are subtracted from
    /// every later report.
    /// </summary>
    private readonly RecordingProgress _progressAtStart;
    private Task? _finishTask;

    public ContinuousOrderRecording(
        ContinuousRecorder recorder, string outputPath, double startedAt, RecordingProgress progressAtStart)
    {
        _recorder = recorder;
        OutputPath = outputPath;
        StartedAt = startedAt;
        _progressAtStart = progressAtStart;
    }

    public string OutputPath { get; }
    public double StartedAt { get; }
    public event EventHandler<RecordingProgress>? ProgressChanged;
    public event EventHandler<string>? ErrorReceived;
    /// <summary>
    /// The accessors store no handler, so Exited never fires for this session.
    /// </summary>
    public event EventHandler<int>? Exited { add { } remove { } }

    internal void ReportProgress(RecordingProgress progress)
    {
        // Once stopping has begun, further reports are dropped.
        if (_finishTask is not null) return;
        // Rebases the counters: a start Frame of 1200 and a current Frame of 1500 report 300. With
        // no start progress, counting starts from zero.
        ProgressChanged?.Invoke(this, new RecordingProgress(
            progress.Frame - (_progressAtStart?.Frame ?? 0),
            progress.FramesPerSecond,
            progress.DroppedFrames - (_progressAtStart?.DroppedFrames ?? 0),
            progress.DuplicatedFrames - (_progressAtStart?.DuplicatedFrames ?? 0),
            TimeSpan.FromSeconds(ContinuousRecorder.Now() - StartedAt),
            progress.Speed));
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Only the first call captures the stop time and starts saving; later calls await the same
        // task.
        lock (this) _finishTask ??= FinishAsync(ContinuousRecorder.Now());
        return _finishTask.WaitAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task FinishAsync(double stoppedAt)
    {
        try { await _recorder.FinishOrderAsync(this, StartedAt, stoppedAt); }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or
            UnauthorizedAccessException or Win32Exception)
        {
            DiagnosticLog.Error("recording", $"Could not save {OutputPath}", exception);
            ErrorReceived?.Invoke(this, exception.Message);
        }
    }
}
