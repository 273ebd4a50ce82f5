namespace ObriVan.App.Services;

/// <summary>
/// A serial port the OS can see, plus the driver name Windows gives it, if any.
/// </summary>
public sealed record ScalePort(string Name, string? Driver)
{
    /// <summary>
    /// Ports with no driver name show only the port name.
    /// </summary>
    public override string ToString() => Driver is null ? Name : $"{Name} · {Driver}";
}
