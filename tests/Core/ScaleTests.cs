using System.Globalization;
using System.Text;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Core;

public class ScaleTests
{
    // '|' splits the input into separate Feed calls; readings are written kg plus S (stable) / U (unstable).
    [Theory]
    [InlineData("\u0002+0012503\u0003", "1.25")]
    [InlineData("\u0002-0001002\u0003\u0002+0012505\u0003", "-1")]
    [InlineData("\u0002+00125|03\u0003", "1.25")]
    [InlineData("=052.1=5.0-=", "1.25 -0.5")]
    [InlineData("ST,GS,+  1.250 kg\r\n", "1.25S")]
    [InlineData("US, +   24 lb\n", "10.886U")]
    [InlineData("WT,NET,+ 0,3|50 kg\r\n", "0.35")]
    [InlineData("+ 1500 g\nST,GS,+  2500 kg\n", "1.5")]
    public void ScaleProtocol_Feed_TurnsFramesIntoReadings(string input, string expected)
    {
        var protocol = new ScaleProtocol();
        // Latin1 turns each char, control chars included, into exactly one byte.
        var readings = input.Split('|').SelectMany(chunk => protocol.Feed(Encoding.Latin1.GetBytes(chunk))).ToList();

        var text = string.Join(" ", readings.Select(r =>
            Math.Round(r.Kilograms, 3).ToString(CultureInfo.InvariantCulture) + r.Stable switch { true => "S", false => "U", null => "" }));
        Assert.Equal(expected, text);
    }

    // Readings are kg@seconds with an optional S/U flag sent by the scale.
    [Theory]
    [InlineData("1.000@0 1.004@0.5 1.001@0.9", true)]
    [InlineData("1.000@0 1.010@0.5 1.011@0.9", false)]
    [InlineData("1.000@0 1.000@0.1S", true)]
    [InlineData("1.000@0 1.000@2U", false)]
    public void ScaleWeightTracker_IsStableOnlyAfterSteadyTimeOrScaleFlag(string readings, bool stable)
    {
        var tracker = new ScaleWeightTracker();
        foreach (var reading in readings.Split(' '))
            Add(tracker, reading);

        Assert.Equal(stable, tracker.Stable);
    }

    [Fact]
    public void ScaleWeightTracker_OrderKeepsHeaviestSettledWeight()
    {
        var tracker = new ScaleWeightTracker();
        Add(tracker, "0.800@0");
        Add(tracker, "0.800@1");
        tracker.BeginOrder();               // a parcel already settled counts at once
        Add(tracker, "3.000@1.2");          // still moving: not trusted
        Add(tracker, "9.000@1.3U");
        Add(tracker, "2.500@1.4");
        Add(tracker, "2.501@2.3");          // settled
        Add(tracker, "1.000@2.4S");

        // 9.000 was flagged unstable and 3.000 never settled, so 2.501 is the heaviest settled
        // weight; ending again gives null.
        Assert.Equal(2.501, tracker.EndOrder());
        Assert.Null(tracker.EndOrder());
        Assert.Equal("2,501 kg", ScaleWeightTracker.Format(2.501));
        Assert.Equal("2501 g", ScaleWeightTracker.Format(2.501, grams: true));
    }

    static void Add(ScaleWeightTracker tracker, string reading)
    {
        var flag = reading[^1] switch { 'S' => true, 'U' => (bool?)false, _ => null };
        var parts = reading.TrimEnd('S', 'U').Split('@');
        tracker.Add(new ScaleReading(double.Parse(parts[0], CultureInfo.InvariantCulture), flag),
            DateTimeOffset.UnixEpoch.AddSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture)));
    }
}
