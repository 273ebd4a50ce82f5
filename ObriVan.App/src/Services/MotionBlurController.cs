/*
 * Chooses a short camera exposure for an anti-blur mode and makes up the lost light with digital
 * gain on the pipeline. Attach subscribes to the pipeline's brightness events and applies the
 * mode. SetMode bumps a version counter and runs Apply on a thread-pool task, which sets the
 * camera exposure and the starting gain. OnBrightness then steers the gain frame by frame toward a
 * brightness target learned while the mode was Off. Each result reaches listeners through
 * StatusChanged.
 */
using System;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// Unsupported and Pending carry only a State, so the other fields keep their defaults.
/// </summary>
internal sealed record MotionBlurStatus(
    MotionBlurState State,
    string ExposureTime = "",
    double Gain = 1.0,
    bool LongExposure = false,
    bool Automatic = false);

/// <summary>
/// Keeps orders sharp while people walk through the frame. A short camera
/// exposure is chosen without touching the camera's own gain; the
/// application compensates with bounded digital gain.
/// </summary>
internal sealed class MotionBlurController
{
    private const double MaximumGain = 4.0;
    private const double DefaultTarget = 100.0;
    private readonly object _gate = new();
    private NativeCameraPipeline? _pipeline;
    private string? _device;
    private MotionBlurReduction _mode = MotionBlurReduction.Off;
    /// <summary>
    /// Incremented by each SetMode call, so an Apply started by an earlier call can tell it is
    /// stale and drop its gain and status.
    /// </summary>
    private int _version;
    /// <summary>
    /// -1 means no brightness sample was taken while Off; otherwise it holds the smoothed
    /// brightness that the gain aims for.
    /// </summary>
    private double _offBrightness = -1;
    private double _gain = 1.0;

    public MotionBlurStatus Status { get; private set; } = new(MotionBlurState.Pending);
    public event Action<MotionBlurStatus>? StatusChanged;

    public void Attach(NativeCameraPipeline pipeline, string device, MotionBlurReduction mode)
    {
        lock (_gate)
        {
            // Unsubscribes from the previous pipeline so that attaching again doesn't leave two
            // handlers.
            if (_pipeline is not null) _pipeline.MainBrightnessMeasured -= OnBrightness;
            _pipeline = pipeline;
            _device = device;
            pipeline.MainBrightnessMeasured += OnBrightness;
        }
        SetMode(mode);
    }

    public void Detach()
    {
        lock (_gate)
        {
            if (_pipeline is not null) _pipeline.MainBrightnessMeasured -= OnBrightness;
            _pipeline = null;
        }
    }

    public void SetMode(MotionBlurReduction mode)
    {
        int version;
        lock (_gate) { _mode = mode; version = ++_version; }
        // Fire-and-forget, so the camera calls run off the caller's thread and StatusChanged may
        // be raised from a thread-pool thread.
        _ = System.Threading.Tasks.Task.Run(() => Apply(mode, version));
    }

    public void RestoreCamera()
    {
        var device = _device;
        if (device is not null) CameraExposure.Restore(device);
    }

    private void Apply(MotionBlurReduction mode, int version)
    {
        string? device;
        NativeCameraPipeline? pipeline;
        lock (_gate) { device = _device; pipeline = _pipeline; }
        if (device is null) return;

        if (mode == MotionBlurReduction.Off)
        {
            CameraExposure.Restore(device);
            // If a newer SetMode has run, this run stops here and leaves the gain and status to
            // that call.
            lock (_gate) { if (version != _version) return; _gain = 1.0; }
            pipeline?.SetMainAutoGain(1.0);
            var current = CameraExposure.Read(device);
            // A manual value of -5 or above means 1/32 s or longer, which is reported as a long
            // exposure.
            Publish(current is { } e
                ? new MotionBlurStatus(MotionBlurState.Off, e.Time, 1.0,
                    !e.Automatic && e.Value >= -5, e.Automatic)
                : new MotionBlurStatus(MotionBlurState.Unsupported));
            return;
        }

        var before = CameraExposure.Read(device);
        // -6 = 1/64 s, -7 = 1/128 s. Extra reductions are digital and bounded.
        var target = mode == MotionBlurReduction.Strong ? -7 : -6;
        if (before is null || !CameraExposure.TrySet(device, target))
        {
            Publish(new MotionBlurStatus(MotionBlurState.Unsupported));
            return;
        }
        // Gain makes up the stops lost from the previous manual exposure. For example, -4 to -6
        // gives 2^2 = 4, and -8 to -6 gives 0.25, which is clamped to 1. An automatic previous
        // exposure starts at 1.0, and OnBrightness adjusts it.
        var gain = before.Value.Automatic
            ? 1.0
            : Math.Clamp(Math.Pow(2.0, before.Value.Value - target), 1.0, MaximumGain);
        lock (_gate) { if (version != _version) return; _gain = gain; }
        pipeline?.SetMainAutoGain(gain);
        // 1 << 6 = 64, so a target of -6 prints as 1/64 s.
        DiagnosticLog.Info("camera", $"Anti-blur {mode}: exposure of '{device}' 1/{1 << -target} s (was {(before.Value.Automatic ? "automatic" : before.Value.Time)})");
        Publish(new MotionBlurStatus(MotionBlurState.Active, $"1/{1 << -target}", gain));
    }

    private void OnBrightness(double brightness)
    {
        NativeCameraPipeline? pipeline;
        double gain;
        bool dark;
        string exposure;
        lock (_gate)
        {
            if (_mode == MotionBlurReduction.Off)
            {
                // Exponential average that gives each new sample a weight of 0.3.
                _offBrightness = _offBrightness < 0 ? brightness : _offBrightness * 0.7 + brightness * 0.3;
                return;
            }
            var target = Math.Clamp(_offBrightness < 0 ? DefaultTarget : _offBrightness, 70, 120);
            // Max(brightness, 1) avoids dividing by zero. For example, a target of 100 and a
            // brightness of 40 request a gain of 2.5.
            var requested = Math.Clamp(target / Math.Max(brightness, 1), 1.0, MaximumGain);
            // Moves the gain halfway to the request on each sample, so 1.0 toward 2.5 becomes
            // 1.75.
            _gain += (requested - _gain) * 0.5;
            gain = _gain;
            // Dark when the request is at the cap and even 4x gain can't reach 80% of the target.
            // For example, a brightness of 18 gives 72 < 80.
            dark = requested >= 3.92
                && brightness * MaximumGain < target * 0.8;
            pipeline = _pipeline;
            exposure = _mode == MotionBlurReduction.Strong ? "1/128" : "1/64";
        }
        pipeline?.SetMainAutoGain(gain);
        // Republishes only while anti-blur is active, and only when the gain moves by at least 0.1
        // or the dark flag flips, so not every frame raises an event.
        if (Status.State is MotionBlurState.Active or MotionBlurState.Dark
            && (Math.Abs(Status.Gain - gain) >= 0.1 || Status.State == MotionBlurState.Dark != dark))
            Publish(new MotionBlurStatus(dark ? MotionBlurState.Dark : MotionBlurState.Active, exposure, gain));
    }

    private void Publish(MotionBlurStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}
