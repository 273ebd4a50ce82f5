using System.Text.RegularExpressions;

namespace ObriVan.Core.Services;

/// <summary>A courier's shipping-label code: its id, display name, an example and its pattern.</summary>
public sealed record CourierLabelFormat(string Id, string Name, string Example, string Pattern)
{
    public bool Fits(string code) => Regex.IsMatch(code, Pattern, RegexOptions.CultureInvariant);
}

/// <summary>
/// The shipping-label codes of the couriers the recorder knows, and the product codes (UPC/EAN)
/// that are never an order.
/// </summary>
public static class CourierLabelCatalog
{
    public static IReadOnlyList<CourierLabelFormat> Couriers { get; } =
    [
        new("ShopeeExpress", "Shopee Express", "SPXVN041234567890", @"^SPXVN\d{10,14}$"),
        new("GHN", "Giao Hàng Nhanh", "GYKX7N4Q", @"^G[A-Z0-9]{7}$"),
        new("GHTK", "Giao Hàng Tiết Kiệm", "S21834.BO.SG7.A12.123456789", @"^S\d{4,10}\.[A-Z0-9.]{6,30}$"),
        new("JT", "J&T Express", "851234567890", @"^8\d{11}$"),
        new("ViettelPost", "Viettel Post", "VTP1234567890", @"^VTP\d{9,12}$"),
        new("VNPost", "VNPost", "EB123456789VN", @"^[A-Z]{2}\d{9}VN$"),
        new("NinjaVan", "Ninja Van", "NJVVN1234567890", @"^NJV[A-Z]{0,2}\d{8,14}$"),
        new("LazadaExpress", "Lazada Express", "LEXVN1234567890", @"^LEX[A-Z]{0,2}\d{8,14}$"),
    ];

    /// <summary>The first enabled courier whose pattern the code fits, or null.</summary>
    public static CourierLabelFormat? Match(string code, IReadOnlyList<string> disabledCouriers) =>
        Couriers.FirstOrDefault(courier => courier.Fits(code)
            && !disabledCouriers.Contains(courier.Id, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// An enabled courier's code is accepted; a disabled courier's code is refused; a code that
    /// fits no courier is accepted only when other couriers are.
    /// </summary>
    public static bool Accepts(string code, string? symbology, IReadOnlyList<string> disabledCouriers, bool acceptOtherCouriers)
    {
        if (IsProductBarcode(code, symbology))
            return false;
        if (Match(code, disabledCouriers) is not null)
            return true;
        return acceptOtherCouriers && !Couriers.Any(courier => courier.Fits(code));
    }

    /// <summary>
    /// UPC/EAN symbologies are product codes. Without a symbology (a scanner gun), an 8- or
    /// 13-digit code with a valid EAN check digit is taken as one.
    /// </summary>
    public static bool IsProductBarcode(string code, string? symbology)
    {
        if (symbology is not null)
        {
            var name = symbology.Replace("_", "").Replace("-", "").ToUpperInvariant();
            return name.StartsWith("EAN", StringComparison.Ordinal) || name.StartsWith("UPC", StringComparison.Ordinal);
        }
        return code.Length is 8 or 13 && code.All(char.IsAsciiDigit) && HasEanCheckDigit(code);
    }

    private static bool HasEanCheckDigit(string digits)
    {
        var sum = 0;
        for (var i = digits.Length - 2; i >= 0; i--)
        {
            // Weights alternate 3, 1, 3 … counting from the digit next to the check digit.
            var weight = (digits.Length - 2 - i) % 2 == 0 ? 3 : 1;
            sum += (digits[i] - '0') * weight;
        }
        return (10 - sum % 10) % 10 == digits[^1] - '0';
    }
}
