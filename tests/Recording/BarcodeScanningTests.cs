using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Xunit;
using ZXing;

namespace Tests.Recording;

/// <summary>
/// Camera barcode reading from 8-bit luma frames (the part after OpenCV's JPEG decode, whose native
/// runtime is not available here), and the label presence and decline rules.
/// </summary>
public class BarcodeScanningTests
{
    [Theory]
    [InlineData(BarcodeFormat.CODE_128, "SPXVN041234567890")]
    [InlineData(BarcodeFormat.QR_CODE, "ORDER-QR-42")]
    public void Scanner_ReportsACodeOnceItHasBeenSeenInAsManyFramesAsTheRuleAsks(BarcodeFormat format, string text)
    {
        using var scanner = new BarcodeScannerService();
        scanner.UpdateRule(new BarcodeScanRule(BarcodeContentMode.Any, 1, 120, "", RequiredMatches: 2));
        var detected = new List<BarcodeScanResult>();
        var observed = new List<IReadOnlyList<string>>();
        scanner.BarcodeDetected += (_, result) => detected.Add(result);
        scanner.FrameAnalyzed += (_, observation) => observed.Add(observation.Values);
        var (gray, width, height) = Frame(format, text);

        scanner.Analyze(gray, width, height);
        Assert.Empty(detected);
        scanner.Analyze(gray, width, height);
        scanner.Analyze(gray, width, height);

        var result = Assert.Single(detected);
        Assert.Equal((text, format.ToString()), (result.Value, result.Format));
        Assert.All(observed, values => Assert.Equal([text], values));
    }

    [Fact]
    public void Scanner_KeepsTheCurrentOrderQuietSearchesTheFramedAreaAndRefusesProductCodes()
    {
        using var scanner = new BarcodeScannerService();
        scanner.UpdateRule(new BarcodeScanRule(BarcodeContentMode.Any, 1, 120, "", RequiredMatches: 1));
        var detected = new List<string>();
        var observed = new List<IReadOnlyList<string>>();
        scanner.BarcodeDetected += (_, result) => detected.Add(result.Value);
        scanner.FrameAnalyzed += (_, observation) => observed.Add(observation.Values);
        var (order, width, height) = Frame(BarcodeFormat.CODE_128, "A-100");

        // The order being recorded is seen but not reported as a new scan.
        scanner.SetLightweightMode(true, null, "A-100");
        scanner.Analyze(order, width, height);
        Assert.Equal([["A-100"]], observed);
        Assert.Empty(detected);

        // Lightweight search looks only in the framed area, here the empty right edge.
        scanner.SetFocusArea(0.85, 0, 0.15, 1);
        scanner.Analyze(order, width, height);
        Assert.Empty(observed[^1]);

        // The full search falls back to the whole frame; after Reset the label counts again.
        scanner.SetLightweightMode(false);
        scanner.Reset();
        scanner.Analyze(order, width, height);
        Assert.Equal(["A-100"], detected);

        var (product, productWidth, productHeight) = Frame(BarcodeFormat.EAN_13, "5901234123457");
        scanner.Analyze(product, productWidth, productHeight);
        Assert.Empty(observed[^1]);
        Assert.Single(detected);
    }

    [Fact]
    public void EndCode_BarsDrawnFromCode128ReadBackAsTheEndCode()
    {
        // The printed sheet's bars: 3 pixels a module, 10 quiet modules either side, as EndCodeSheet draws them.
        var widths = Code128.Encode(Code128.EndCode);
        const int module = 3, height = 120;
        var width = (widths.Sum() + 20) * module;
        var gray = Enumerable.Repeat((byte)255, width * height).ToArray();
        var x = 10 * module;
        for (var i = 0; i < widths.Count; i++)
        {
            if (i % 2 == 0)
                for (var row = 0; row < height; row++)
                    Array.Fill(gray, (byte)0, row * width + x, widths[i] * module);
            x += widths[i] * module;
        }

        using var scanner = new BarcodeScannerService();
        scanner.UpdateRule(new BarcodeScanRule(BarcodeContentMode.Any, 1, 120, "", RequiredMatches: 1));
        string? read = null;
        scanner.BarcodeDetected += (_, result) => read = result.Value;
        scanner.Analyze(gray, width, height);

        Assert.True(Code128.IsEndCode(read));
        Assert.True(Code128.IsEndCode(" wk-end "));
        Assert.False(Code128.IsEndCode("WK-END-2"));
    }

    [Fact]
    public void PresenceTracker_ReportsTheLabelLeavingOnceAfterEnoughMissedFramesAndTimeThenItsReturn()
    {
        var start = DateTimeOffset.UtcNow;
        DateTimeOffset At(double seconds) => start.AddSeconds(seconds);
        var tracker = new BarcodePresenceTracker(TimeSpan.FromSeconds(1.2), TimeSpan.MaxValue, 3);
        tracker.Start("A1", At(0));

        Assert.Equal(BarcodePresenceTransition.None, tracker.ObserveTransition(["A1"], At(0.1)));
        // Three empty frames, but not yet 1.2 s since the label was last seen.
        foreach (var second in new[] { 0.5, 0.6, 0.7 })
            Assert.Equal(BarcodePresenceTransition.None, tracker.ObserveTransition([], At(second)));
        Assert.Equal(BarcodePresenceTransition.Departed, tracker.ObserveTransition([], At(1.4)));
        Assert.Equal(BarcodePresenceTransition.None, tracker.ObserveTransition([], At(1.5)));
        Assert.Equal(BarcodePresenceTransition.Returned, tracker.ObserveTransition(["a1"], At(3)));
        Assert.Equal(BarcodePresenceTransition.None, tracker.ObserveTransition(["A1"], At(3.1)));

        // Rearmed, the label counts as just seen; reset, nothing is followed.
        tracker.Rearm(At(5));
        Assert.Equal(BarcodePresenceTransition.None, tracker.ObserveTransition([], At(5.5)));
        tracker.Reset();
        Assert.Equal(BarcodePresenceTransition.None, tracker.ObserveTransition([], At(20)));
    }

    [Fact]
    public void DeclinedLabel_StaysRefusedWhileInViewAndIsForgottenOnceGoneLongEnough()
    {
        var start = DateTimeOffset.UtcNow;
        DateTimeOffset At(double seconds) => start.AddSeconds(seconds);
        var filter = new DeclinedBarcodeFilter(TimeSpan.FromSeconds(1.5));
        filter.Decline(" A1 ", At(0));

        Assert.True(filter.IsSuppressed("a1", At(1)));
        Assert.False(filter.IsSuppressed("B2", At(1)));
        filter.Observe(["A1"], At(1.4));
        Assert.True(filter.IsSuppressed("A1", At(2.8)));
        // Out of sight for more than 1.5 s: showing it again is a new scan, for good.
        Assert.False(filter.IsSuppressed("A1", At(3.0)));
        filter.Observe(["A1"], At(3.1));
        Assert.False(filter.IsSuppressed("A1", At(3.2)));
    }

    /// <summary>A 640×480 luma frame with the code drawn by ZXing at its centre, on white.</summary>
    private static (byte[] Gray, int Width, int Height) Frame(BarcodeFormat format, string text)
    {
        const int width = 640, height = 480;
        var square = format == BarcodeFormat.QR_CODE;
        var writer = new BarcodeWriterPixelData
        {
            Format = format,
            Options = new ZXing.Common.EncodingOptions { Width = square ? 240 : 360, Height = square ? 240 : 140, Margin = 4 },
        };
        var code = writer.Write(text);
        var gray = Enumerable.Repeat((byte)255, width * height).ToArray();
        var left = (width - code.Width) / 2;
        var top = (height - code.Height) / 2;
        for (var row = 0; row < code.Height; row++)
            for (var column = 0; column < code.Width; column++)
                gray[(top + row) * width + left + column] = code.Pixels[(row * code.Width + column) * 4];
        return (gray, width, height);
    }
}
