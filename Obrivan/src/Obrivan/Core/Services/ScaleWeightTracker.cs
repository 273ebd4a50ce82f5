using System.Globalization;

namespace ObriVan.Core.Services;

/// <summary>
/// Turns live scale readings into (a) an on-screen weight display and (b) one
/// parcel weight per order.
/// Passive: it only listens to readings that are already being received.
/// </summary>
public sealed class ScaleWeightTracker
{
    public static readonly TimeSpan SteadyFor = TimeSpan.FromSeconds(0.8);

    public const double MinimumParcelKg = 0.005;

    /// <summary>
    /// Two consecutive reads off the same parcel are not always identical, so
    /// only a reading that differs by more than this restarts the steady timer:
    /// 0.2% of the weight, but at least 5 g.
    /// </summary>
    public static double Tolerance(double kg) => Math.Max(MinimumParcelKg, Math.Abs(kg) * 0.002);

    private double? _reference;
    private DateTimeOffset _steadySince;
    private double? _orderMax;
    private bool _orderStarted;

    public double? Current { get; private set; }
    public bool Stable { get; private set; }
    public DateTimeOffset? LastReadingAt { get; private set; }

    public void Add(ScaleReading reading, DateTimeOffset at)
    {
        Current = reading.Kilograms;
        LastReadingAt = at;
        // The reference moves only on a real change, so small jitter does not restart the steady
        // timer.
        if (_reference is not { } reference || Math.Abs(reading.Kilograms - reference) > Tolerance(reference))
        {
            _reference = reading.Kilograms;
            _steadySince = at;
        }
        // A stability flag sent by the scale wins; otherwise the weight must stay within tolerance
        // for SteadyFor.
        Stable = reading.Stable ?? (at - _steadySince >= SteadyFor);

        // A parcel that never settles is never recorded: it has no reliable weight.
        if (_orderStarted && Stable && reading.Kilograms >= MinimumParcelKg
            && (_orderMax is null || reading.Kilograms > _orderMax))
            _orderMax = reading.Kilograms;
    }

    public void BeginOrder()
    {
        _orderStarted = true;
        // A parcel already resting steady on the scale when the order starts counts immediately.
        _orderMax = Stable && Current is { } w && w >= MinimumParcelKg ? Current : null;
    }

    /// <summary>The weight captured during the order, or null when the
    /// scale never produced one worth trusting.</summary>
    public double? EndOrder()
    {
        // Resets the order state so readings after the end are not attributed to the next order.
        var weight = _orderMax;
        _orderStarted = false;
        _orderMax = null;
        return weight;
    }

    public static string Format(double kg, bool grams = false)
        => grams
            ? $"{Math.Round(kg * 1000).ToString("0", CultureInfo.InvariantCulture)} g"
            : $"{kg.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ',')} kg";
}
