using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObriVan.App.Services;

/// <summary>
/// Renders the video overlay's remark pill as a PNG. The pill scales with the video width and
/// the font size scales with the pill width, clamped to a readable range.
/// </summary>
static class RemarkOverlayRenderer
{
    internal const double FontWidthRatio = 0.019;
    internal const double MinimumFontSize = 12.5;
    internal const double MaximumFontSize = 36;

    internal static (int Width, int Height) Size(int videoWidth)
    {
        // Example: a 1920-pixel video gives round(1113.6) = 1114 wide and round(116.97) = 117
        // high; width is clamped to 520–2400 and height to 82–190.
        var width = Math.Clamp((int)Math.Round(videoWidth * 0.58d), 520, 2400);
        return (width, Math.Clamp((int)Math.Round(width * .105d), 82, 190));
    }

    internal static byte[] RenderPng(string text, int videoWidth)
    {
        var (width, height) = Size(videoWidth);
        // Example: 1114 × 0.019 = 21.2 pt; the 520 minimum width gives 9.88, raised to 12.5.
        var fontSize = Math.Clamp(width * FontWidthRatio, MinimumFontSize, MaximumFontSize);
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            d.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 17, 21, 27)),
                new Pen(new SolidColorBrush(Color.FromRgb(51, 61, 73)), 2),
                new Rect(1, 1, width - 2, height - 2), 14, 14);
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface(new FontFamily("Microsoft YaHei UI"),
                    FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                fontSize, Brushes.White, 1)
            {
                // 24 pixels of padding on each side and 10 above and below; longer text is cut off
                // with an ellipsis instead of overflowing the pill.
                MaxTextWidth = width - 48, MaxTextHeight = height - 20,
                TextAlignment = TextAlignment.Center, Trimming = TextTrimming.CharacterEllipsis,
            };
            // Vertically centred, but never closer than 6 pixels to the top when the text is
            // taller than the pill.
            d.DrawText(formatted, new Point(24, Math.Max(6, (height - formatted.Height) / 2)));
        }
        // 96 DPI makes one device-independent unit equal one pixel, so the PNG has exactly the
        // computed size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
