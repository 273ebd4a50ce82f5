/*
 * Renders the stamp label as a transparent PNG sized to the stamp cut for a given video width.
 * Every size is a design value scaled by videoWidth / DesignWidth. The label is a rounded
 * translucent box: the first line holds a kind badge and the order number, and the second holds
 * the timestamp and an optional weight. The box starts at (1,1) and is clamped to cutW - 2 by cutH
 * - 2, so it always fits inside the bitmap. DrawWithShadow paints the number, time and weight over
 * a dark copy offset downward.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObriVan.App.Services;

/// <summary>封片角标：字不走 ffmpeg 的 drawtext。没有开发版 ffmpeg 就没有 freetype，
/// 而角标要跟客户端叠加一模一样，所以用客户端自己的 WPF 文字渲染 PNG、再 overlay 上去。</summary>
internal static class StampOverlayRenderer
{
    /// <summary>角标设计稿的宽度，字号按它等比定。</summary>
    private const double DesignWidth = 1040;

    /// <summary>
    /// isReturn picks one of two colour pairs, for the badge text and for the badge fill.
    /// </summary>
    internal static byte[] RenderPng(string kindText, string orderNumber, DateTime time,
        int videoWidth, string? weight = null, bool isReturn = true)
    {
        var (cutW, cutH) = Core.Services.FfmpegCommandBuilder.StampSize(videoWidth);
        // A 2080-pixel-wide video gives scale 2, so the 22-point number is drawn at 44.
        var scale = videoWidth / DesignWidth;
        FormattedText Text(string text, Typeface typeface, double size, Brush brush)
            => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, size * scale, brush, 1.0);
        var mono = new Typeface(new FontFamily("Cascadia Mono, Consolas"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var monoRegular = new Typeface(new FontFamily("Cascadia Mono, Consolas"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var kind = Text(kindText, new Typeface(new FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 13,
            isReturn ? new SolidColorBrush(Color.FromRgb(0xFF, 0x9A, 0xA0))
                : new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3D)));
        // A blank order number shows a dash instead of empty space.
        var number = Text(string.IsNullOrWhiteSpace(orderNumber) ? "—" : orderNumber.Trim(),
            mono, 22, Brushes.White);
        var time_ = Text(time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            monoRegular, 16, new SolidColorBrush(Color.FromRgb(0xE6, 0xEB, 0xF0)));
        // With no weight, nothing is drawn after the time and clockWidth covers the time alone.
        var weight_ = weight is null ? null : Text(weight, mono, 16, Brushes.White);
        var gap = 14 * scale;
        var clockWidth = time_.WidthIncludingTrailingWhitespace
            + (weight_ is null ? 0 : gap + weight_.WidthIncludingTrailingWhitespace);
        // 左右都留 14 设计点
        var margin = 14 * scale;
        var top = 8 * scale;
        var bottom = 9 * scale;
        var pip = 9 * scale;
        var lineGap = 2 * scale;
        var kindH = 8 * scale;
        var kindBox = kind.WidthIncludingTrailingWhitespace + 2 * kindH;
        var kindBoxH = kind.Height + 2 * lineGap;
        var numberH = Math.Max(kindBoxH, number.Height);
        var numberX = 4 * scale;
        // The box width is the larger of the first-line width and the clock-line width, each
        // capped at cutW - 2.
        var width = Math.Min(cutW - 2, margin + kindBox + pip + number.WidthIncludingTrailingWhitespace
            + numberX + margin);
        width = Math.Max(width, Math.Min(cutW - 2, margin + clockWidth + margin));
        var height = Math.Min(cutH - 2, top + numberH + lineGap + time_.Height + bottom);
        var rect = new Rect(1, 1, width, height);
        // Set after the box width is fixed, so a long number is cut to one line with an ellipsis
        // in the space left after the margins, badge and pip. Math.Max keeps the width positive
        // when the box is clamped narrow.
        number.MaxTextWidth = Math.Max(1, width - margin * 2 - kindBox - pip);
        number.Trimming = TextTrimming.CharacterEllipsis;
        number.MaxLineCount = 1;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(158, 8, 10, 12)),
                null, rect, 8 * scale, 8 * scale);
            var contentTop = rect.Top + top;
            // The badge is centred vertically within numberH, the taller of the badge and the
            // number.
            var kindRect = new Rect(rect.Left + margin, contentTop + (numberH - kindBoxH) / 2,
                kindBox, kindBoxH);
            drawing.DrawRoundedRectangle(isReturn
                    ? new SolidColorBrush(Color.FromRgb(0x3A, 0x14, 0x16))
                    : new SolidColorBrush(Color.FromRgb(0x2A, 0x20, 0x10)),
                null, kindRect, 5 * scale, 5 * scale);
            drawing.DrawText(kind, new Point(kindRect.Left + kindH, kindRect.Top + lineGap));
            var numberOrigin = new Point(kindRect.Right + pip,
                contentTop + (numberH - number.Height) / 2);
            DrawWithShadow(drawing, number, numberOrigin, scale);
            // The second line starts below the first line's height plus lineGap, aligned with the
            // left margin.
            var timeOrigin = new Point(rect.Left + margin, contentTop + numberH + lineGap);
            DrawWithShadow(drawing, time_, timeOrigin, scale);
            if (weight_ is not null)
            {
                DrawWithShadow(drawing, weight_,
                    new Point(rect.Left + margin + time_.WidthIncludingTrailingWhitespace + gap,
                        contentTop + numberH + lineGap), scale);
            }
        }

        // The bitmap covers the whole cut at 96 DPI, so one WPF unit is one pixel and everything
        // outside the box stays transparent.
        var bitmap = new RenderTargetBitmap(cutW, cutH, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The shadow offset is at least one pixel even when scale is below 1. The shadow geometry is
    /// drawn first so the real text lands on top.
    /// </summary>
    private static void DrawWithShadow(DrawingContext drawing, FormattedText text, Point at, double scale)
    {
        var offset = Math.Max(1, scale);
        var geometry = text.BuildGeometry(new Point(at.X, at.Y + offset));
        drawing.DrawGeometry(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), null, geometry);
        drawing.DrawText(text, at);
    }
}
