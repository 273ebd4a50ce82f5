/*
 * Decides whether a scanned barcode string is accepted and returns the trimmed value to store, or
 * null. Normalize rejects blank, control-character and product barcodes first. It then takes one
 * of three paths: courier-label checks through CourierLabelCatalog, matching against sample codes
 * through SampleCodePattern, or the local length, content and prefix rules. Validate and Normalize
 * both call ParsePrefixes, so prefixes are parsed again on every call.
 */
using ObriVan.Core.Services;

namespace ObriVan.Core.Models;

/// <summary>Shipping-label barcode rule with courier detection and guarded multi-frame confirmation.</summary>
public sealed record BarcodeScanRule(
    BarcodeContentMode ContentMode = BarcodeContentMode.Any,
    int MinimumLength = 5,
    int MaximumLength = 120,
    string AllowedPrefixes = "",
    int RequiredMatches = 2)
{
    /// <summary>
    /// Prefixes may be separated by ASCII or full-width commas and semicolons, or placed one per
    /// line.
    /// </summary>
    private static readonly char[] PrefixSeparators = [',', ';', '，', '；', '\r', '\n'];
    private readonly BarcodeRuleKind _kind = BarcodeRuleKind.OwnCodes;
    private readonly OwnCodeCheck _ownCheck = OwnCodeCheck.Rules;
    private readonly IReadOnlyList<string> _disabledCouriers = Array.Empty<string>();
    private readonly bool _acceptOtherCouriers;
    private readonly IReadOnlyList<string> _samples = Array.Empty<string>();
    private readonly bool _samplePrefixMustMatch = true;

    /// <summary>What counts as decoded data. UPC/EAN packaging is product code, not an order.</summary>
    public BarcodeRuleKind Kind { get => _kind; init => _kind = value; }

    /// <summary>How a courier code is proven to belong to this operation.</summary>
    public OwnCodeCheck OwnCheck { get => _ownCheck; init => _ownCheck = value; }

    /// <summary>Courier names to exclude (GHTK, VNPost, ShopeeExpress...). Empty excludes nothing.</summary>
    public IReadOnlyList<string> DisabledCouriers { get => _disabledCouriers; init => _disabledCouriers = value; }

    /// <summary>Also accept codes that fit no courier pattern.</summary>
    public bool AcceptOtherCouriers { get => _acceptOtherCouriers; init => _acceptOtherCouriers = value; }

    public IReadOnlyList<string> Samples { get => _samples; init => _samples = value; }
    public bool SamplePrefixMustMatch { get => _samplePrefixMustMatch; init => _samplePrefixMustMatch = value; }

    /// <summary>Returns the exact barcode to store, or null when it fails the accepted form.</summary>
    public string? Normalize(string? value, string? symbology = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.Any(char.IsControl)
            || CourierLabelCatalog.IsProductBarcode(normalized, symbology))
        {
            return null;
        }

        // Courier-label mode returns straight from the catalog, so MinimumLength, MaximumLength,
        // ContentMode and AllowedPrefixes have no effect here.
        if (Kind == BarcodeRuleKind.CourierLabels)
        {
            return CourierLabelCatalog.Accepts(
                normalized, symbology, DisabledCouriers, AcceptOtherCouriers)
                ? normalized
                : null;
        }

        // With OwnCheck set to Samples but an empty list, control falls through to the rules
        // below. A match against any one sample is enough.
        if (OwnCheck == OwnCodeCheck.Samples && Samples.Count > 0)
        {
            return Samples.Any(sample => SampleCodePattern.Matches(normalized, sample, SamplePrefixMustMatch))
                ? normalized
                : null;
        }

        // Bounds are inclusive: with the defaults 5 and 120, a four-character code returns null
        // and a five-character code continues.
        if (normalized.Length < MinimumLength || normalized.Length > MaximumLength)
        {
            return null;
        }

        // DigitsOnly tests the ASCII range 0-9 rather than char.IsDigit, so non-ASCII digits are
        // rejected; Any imposes no content check.
        var hasRequiredContent = ContentMode switch
        {
            BarcodeContentMode.Alphanumeric => normalized.All(char.IsAsciiLetterOrDigit),
            BarcodeContentMode.DigitsOnly => normalized.All(character => character is >= '0' and <= '9'),
            _ => true
        };
        if (!hasRequiredContent)
        {
            return null;
        }

        // Matching ignores case: with AllowedPrefixes "SPX", the scan "spx123" passes and is
        // returned unchanged. With no prefixes, every code that gets this far is accepted.
        var prefixes = ParsePrefixes();
        return prefixes.Count == 0 || prefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ? normalized
            : null;
    }

    /// <summary>Returns human-readable configuration errors. Empty means the rule is valid.</summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (MinimumLength is < 1 or > 120 || MaximumLength is < 1 or > 120 || MinimumLength > MaximumLength)
        {
            errors.Add("Độ dài mã quét phải từ 1 đến 120 và giá trị tối thiểu không được lớn hơn tối đa.");
        }

        if (RequiredMatches is < 1 or > 5)
        {
            errors.Add("Số lần xác nhận mã quét phải từ 1 đến 5.");
        }

        if (ParsePrefixes().Any(prefix => prefix.Any(char.IsControl)))
        {
            errors.Add("Tiền tố mã quét không hợp lệ.");
        }

        return errors;
    }

    /// <summary>
    /// A null or separator-only AllowedPrefixes yields an empty list. Entries are trimmed, and
    /// case-only duplicates collapse to the first one seen, so "ab; AB" gives the single entry
    /// "ab".
    /// </summary>
    public IReadOnlyList<string> ParsePrefixes()
        => AllowedPrefixes?.Split(
                PrefixSeparators,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
            ?? Array.Empty<string>();
}
