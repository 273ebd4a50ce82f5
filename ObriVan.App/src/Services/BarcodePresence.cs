using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// Follows whether the label of the order being recorded is still in front of the label camera.
/// The label has left once it has been missing from at least the given number of analysed frames in
/// a row and for the given time; seen again (within the return window after leaving) it has
/// returned. Each change is reported once.
/// </summary>
internal sealed class BarcodePresenceTracker(TimeSpan departAfter, TimeSpan returnWithin, int missingFrames)
{
    private readonly object _gate = new();
    private string? _value;
    private DateTimeOffset _lastSeen;
    private DateTimeOffset? _departedAt;
    private int _missed;

    /// <summary>Starts following <paramref name="value"/>, taken as in view at <paramref name="at"/>.</summary>
    public void Start(string value, DateTimeOffset at)
    {
        lock (_gate)
        {
            _value = value.Trim();
            Rearm(at);
        }
    }

    /// <summary>Takes the followed label as freshly in view again, forgetting any departure.</summary>
    public void Rearm(DateTimeOffset at)
    {
        lock (_gate)
        {
            _lastSeen = at;
            _departedAt = null;
            _missed = 0;
        }
    }

    /// <summary>Stops following any label.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _value = null;
            _departedAt = null;
            _missed = 0;
        }
    }

    /// <summary>Feeds the codes of one analysed frame; answers whether the label just left or came back.</summary>
    public BarcodePresenceTransition ObserveTransition(IReadOnlyList<string> values, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_value is null) return BarcodePresenceTransition.None;
            var seen = values.Any(value => string.Equals(value.Trim(), _value, StringComparison.OrdinalIgnoreCase));
            if (seen)
            {
                _missed = 0;
                _lastSeen = at;
                if (_departedAt is not { } departed) return BarcodePresenceTransition.None;
                _departedAt = null;
                return at - departed <= returnWithin ? BarcodePresenceTransition.Returned : BarcodePresenceTransition.None;
            }

            _missed++;
            if (_departedAt is not null || _missed < missingFrames || at - _lastSeen < departAfter)
                return BarcodePresenceTransition.None;
            _departedAt = at;
            return BarcodePresenceTransition.Departed;
        }
    }
}

/// <summary>
/// Remembers the label the operator just declined (a duplicate not recorded again), so that it
/// lying on in front of the camera does not start the order after all. The refusal lasts while
/// the label stays in view; once it has been out of sight for the given time, showing it again is
/// a new scan.
/// </summary>
internal sealed class DeclinedBarcodeFilter(TimeSpan forgetAfter)
{
    private readonly object _gate = new();
    private string? _declined;
    private DateTimeOffset _lastSeen;

    public void Decline(string value, DateTimeOffset at)
    {
        lock (_gate)
        {
            _declined = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            _lastSeen = at;
        }
    }

    /// <summary>Feeds the codes of one analysed frame: the declined label in view keeps its refusal.</summary>
    public void Observe(IReadOnlyList<string> values, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_declined is null) return;
            if (at - _lastSeen > forgetAfter)
            {
                _declined = null;
                return;
            }
            if (values.Any(value => string.Equals(value.Trim(), _declined, StringComparison.OrdinalIgnoreCase)))
                _lastSeen = at;
        }
    }

    /// <summary>True while <paramref name="value"/> is the declined label and has not been gone for long.</summary>
    public bool IsSuppressed(string value, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_declined is null) return false;
            if (at - _lastSeen > forgetAfter)
            {
                _declined = null;
                return false;
            }
            return string.Equals(value.Trim(), _declined, StringComparison.OrdinalIgnoreCase);
        }
    }
}
