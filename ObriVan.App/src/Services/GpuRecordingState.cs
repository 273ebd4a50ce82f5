namespace ObriVan.App.Gpu;

/// <summary>Whether recording runs on the graphics chip, for the settings and diagnostics.</summary>
internal enum GpuRecordingState
{
    NotStarted,
    Gpu,
    Cpu,
    /// <summary>The graphics chip was wanted but failed, so recording went back to the CPU.</summary>
    GpuUnavailable,
    /// <summary>The same state under the name the settings page reads.</summary>
    FellBack = GpuUnavailable,
}
