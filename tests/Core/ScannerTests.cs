using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Core;

public class ScannerTests
{
    static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    // Keys come 10 ms apart; '~' is a 500 ms pause before the next key.
    [Theory]
    [InlineData("ABC123", 10, "ABC123")]
    [InlineData("xy~ABC123", 10, "ABC123")]
    [InlineData("ABC123", 500, null)]
    [InlineData("AB", 10, null)]
    [InlineData(" A\tB1 ", 10, "AB1")]
    public void KeyboardScannerBuffer_SplitsScansByGapAndMinimumLength(string keys, int enterAfterMs, string? expected)
    {
        var buffer = new KeyboardScannerBuffer();
        var at = T0;
        foreach (var key in keys)
        {
            // The '~' only adds time and is never appended, so "xy" falls before a 500 ms gap and
            // is cut off.
            at = at.AddMilliseconds(key == '~' ? 500 : 10);
            if (key != '~') buffer.Append(key, at);
        }

        Assert.Equal(expected, buffer.Submit(at.AddMilliseconds(enterAfterMs)));
    }

    [Fact]
    public void MultiScannerRouter_KeepsEachDevicesKeysApart()
    {
        var router = new MultiScannerRouter();
        var at = T0;
        // Each key advances the clock by 5 ms before it is sent.
        DeviceScan? Key(string device, int vk, bool down = true) => router.Key(device, vk, down, at = at.AddMilliseconds(5));

        Key("HID#A", 0x10);                 // shift down
        Key("HID#A", 0x53);                 // S
        Key("HID#A", 0x10, down: false);    // shift up
        Key("HID#A", 0x50);                 // p
        Key("HID#B", 0x61);                 // keypad 1
        Key("HID#A", 0x31);                 // 1
        Key("HID#A", 0x31, down: false);
        Key("HID#B", 0x62);
        Key("HID#A", 0x70);                 // F1: no character, buffer kept
        Key("HID#A", 0xBD);                 // -
        Key("HID#B", 0x63);
        Key("HID#A", 0x39);                 // 9

        // The expected time is computed before Key advances the clock, so the scan carries the
        // time of the Enter key. The device is named in another case and still finds HID#A's keys.
        Assert.Equal(new DeviceScan("hid#a", "Sp1-9", at.AddMilliseconds(5)), Key("hid#a", 0x0D));
        // Tab ends a scan as Enter does; B's keypad digits never mix into A's buffer.
        Assert.Equal(new DeviceScan("HID#B", "123", at.AddMilliseconds(5)), Key("HID#B", 0x09));
    }

    // Settings reach the rule through RecordingSettings.BarcodeRule, as the app builds it.
    [Theory]
    [InlineData("courier", " GYKX7N4Q ", null, "GYKX7N4Q")]
    [InlineData("courier", "S21834.BO.SG7.A12.123456789", null, null)]
    [InlineData("courier", "ORDER-777", null, null)]
    [InlineData("courier+other", "ORDER-777", "QR_CODE", "ORDER-777")]
    [InlineData("courier+other", "S21834.BO.SG7.A12.123456789", null, null)]
    [InlineData("courier+other", "ABC12345", "ean-8", null)]
    [InlineData("inferred", "851234567890", null, "851234567890")]
    [InlineData("inferred", "12345", null, null)]
    [InlineData("any", "4006381333931", null, null)]
    [InlineData("any", "96385074", null, null)]
    [InlineData("any", "4006381333932", null, "4006381333932")]
    [InlineData("rules", "ab1234", null, "ab1234")]
    [InlineData("rules", "CD12345", null, "CD12345")]
    [InlineData("rules", "XY1234", null, null)]
    [InlineData("rules", "AB12", null, null)]
    [InlineData("rules", "AB-1234", null, null)]
    [InlineData("samples", "spx-99999", null, "spx-99999")]
    [InlineData("samples", "2024/ZZ-7", null, "2024/ZZ-7")]
    [InlineData("samples", "ABC-99999", null, null)]
    [InlineData("samples", "SPX-1234", null, null)]
    [InlineData("samplesAnyPrefix", "ABC-99999", null, "ABC-99999")]
    public void BarcodeScanRule_Normalize_AcceptsOnlyOrderCodes(string mode, string code, string? symbology, string? expected)
    {
        var settings = new RecordingSettings();
        settings = mode switch
        {
            "courier" => settings with { BarcodeRuleKind = BarcodeRuleKind.CourierLabels, BarcodeDisabledCouriers = "vnpost, GHTK" },
            "courier+other" => settings with { BarcodeRuleKind = BarcodeRuleKind.CourierLabels, BarcodeDisabledCouriers = "GHTK", BarcodeAcceptOtherCouriers = true },
            "inferred" => settings with { BarcodeContentMode = BarcodeContentMode.DigitsOnly },
            "rules" => settings with { BarcodeRuleKind = BarcodeRuleKind.OwnCodes, BarcodeContentMode = BarcodeContentMode.Alphanumeric, BarcodeMinimumLength = 6, BarcodeAllowedPrefixes = "AB， cd" },
            "samples" or "samplesAnyPrefix" => settings with
            {
                BarcodeRuleKind = BarcodeRuleKind.OwnCodes, BarcodeOwnCodeCheck = OwnCodeCheck.Samples,
                BarcodeSamples = "SPX-12345\n2024/AB-1", BarcodeSamplePrefixMustMatch = mode == "samples"
            },
            _ => settings with { BarcodeRuleKind = BarcodeRuleKind.OwnCodes },
        };

        Assert.Equal(expected, settings.BarcodeRule.Normalize(code, symbology));
    }
}
