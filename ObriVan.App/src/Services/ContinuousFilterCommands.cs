using System.Globalization;

namespace ObriVan.App.Services;

/// <summary>
/// The commands the continuous recorder sends over ZeroMQ to the named filters of its FFmpeg graph
/// (crop@zoom, hflip@fliph, vflip@flipv, lutyuv@maincolor, convolution@sharpen, lutyuv@labelcolor,
/// cas@labelsharp, scale@labelsize, overlay@label, drawbox@labelframe, overlay@remark,
/// overlay@stamp), and the picture areas those commands and the GPU recorder's lines share.
/// </summary>
internal static class ContinuousFilterCommands
{
    /// <summary>
    /// One filter command; its text is what the zmq filter reads: "target command argument". The zmq
    /// filter takes each part as one token, so an argument with spaces (a matrix) is quoted.
    /// </summary>
    public sealed record Command(string Target, string Name, string Argument)
    {
        public override string ToString() =>
            $"{Target} {Name} {(Argument.Contains(' ', StringComparison.Ordinal) ? $"'{Argument}'" : Argument)}";
    }

    /// <summary>A rectangle in pixels.</summary>
    public readonly record struct Area(int X, int Y, int Width, int Height);

    /// <summary>
    /// The part of the camera picture a zoom shows: 1/zoom of each side around the centre, pushed
    /// back inside the picture. 1920×1080 at zoom 2 around (0.9, 0.5) gives 960×540 at (960, 270).
    /// </summary>
    public static Area DigitalZoomArea(int width, int height, double zoom, double centerX, double centerY)
    {
        zoom = Math.Max(1, zoom);
        var areaWidth = Even(Math.Min(width, (int)Math.Round(width / zoom)));
        var areaHeight = Even(Math.Min(height, (int)Math.Round(height / zoom)));
        var x = Math.Clamp((int)Math.Round(centerX * width - areaWidth / 2d), 0, Math.Max(0, width - areaWidth));
        var y = Math.Clamp((int)Math.Round(centerY * height - areaHeight / 2d), 0, Math.Max(0, height - areaHeight));
        return new Area(x - x % 2, y - y % 2, areaWidth, areaHeight);
    }

    /// <summary>The crop of the zoom; the size goes first, so the position is checked against it.</summary>
    public static IReadOnlyList<Command> DigitalZoom(int width, int height, double zoom, double centerX, double centerY)
    {
        var area = DigitalZoomArea(width, height, zoom, centerX, centerY);
        return
        [
            new("crop@zoom", "w", Number(area.Width)),
            new("crop@zoom", "h", Number(area.Height)),
            new("crop@zoom", "x", Number(area.X)),
            new("crop@zoom", "y", Number(area.Y)),
        ];
    }

    /// <summary>A camera hung upside down is turned upright by flipping both ways.</summary>
    public static IReadOnlyList<Command> Rotation(bool rotated) =>
    [
        new("hflip@fliph", "enable", Flag(rotated)),
        new("vflip@flipv", "enable", Flag(rotated)),
    ];

    /// <summary>
    /// The offset (in 8-bit levels) and the gain the sliders add up to: exposure is in stops, so
    /// contrast 1.2 at +1 stop gives a gain of 2.4. Switched off, the picture is left as it is.
    /// </summary>
    public static (double Brightness, double Contrast) ColorAdjustment(bool enabled, double brightness, double exposure, double contrast) =>
        enabled ? (brightness, contrast * Math.Pow(2, exposure)) : (0, 1);

    /// <summary>
    /// The colour table of the main or the label picture (luma scaled and offset, chroma scaled
    /// around grey, as the GPU recorder does it); the label's sharpening rides along.
    /// </summary>
    public static IReadOnlyList<Command> ImageAdjustments(
        bool forLabel, bool enabled, double brightness, double exposure, double contrast, double sharpness)
    {
        var target = forLabel ? "lutyuv@labelcolor" : "lutyuv@maincolor";
        var (offset, gain) = ColorAdjustment(enabled, brightness, exposure, contrast);
        var commands = new List<Command>();
        if (offset == 0 && gain == 1)
        {
            commands.Add(new(target, "enable", "0"));
        }
        else
        {
            var chroma = $"clip((val-128)*{Number(gain)}+128,0,255)";
            commands.Add(new(target, "y", $"clip(val*{Number(gain)}+{Number(offset)},0,255)"));
            commands.Add(new(target, "u", chroma));
            commands.Add(new(target, "v", chroma));
            commands.Add(new(target, "enable", "1"));
        }

        if (forLabel)
        {
            // cas takes a strength of 0 to 1; the slider's 0 to 2 is halved.
            var strength = enabled ? Math.Clamp(sharpness / 2, 0, 1) : 0;
            if (strength > 0) commands.Add(new("cas@labelsharp", "strength", Number(strength)));
            commands.Add(new("cas@labelsharp", "enable", Flag(strength > 0)));
        }
        return commands;
    }

    /// <summary>
    /// Sharpening of the main picture's luma in sixteenths, as the GPU recorder rounds it: the
    /// centre gets 16+4n and each of the four neighbours -n, over 16. Sharpness 0.5 gives n = 4.
    /// </summary>
    public static IReadOnlyList<Command> MainSharpen(bool enabled, double sharpness)
    {
        var n = enabled ? (int)Math.Round(Math.Clamp(sharpness, 0, 2) * 8) : 0;
        if (n == 0) return [new("convolution@sharpen", "enable", "0")];
        return
        [
            new("convolution@sharpen", "0m", $"0 -{n} 0 -{n} {16 + 4 * n} -{n} 0 -{n} 0"),
            new("convolution@sharpen", "0rdiv", Number(1 / 16d)),
            new("convolution@sharpen", "enable", "1"),
        ];
    }

    /// <summary>
    /// The label inset in output pixels from fractions of the output: even sizes for yuv420, kept
    /// inside the picture. (0.75, 0.0125, 0.25, 0.25) of 1920×1080 gives 480×270 at (1440, 14).
    /// </summary>
    public static Area LabelArea(int outputWidth, int outputHeight, double x, double y, double width, double height)
    {
        var areaWidth = Even(Math.Clamp((int)Math.Round(width * outputWidth), 2, outputWidth));
        var areaHeight = Even(Math.Clamp((int)Math.Round(height * outputHeight), 2, outputHeight));
        var left = Math.Clamp((int)Math.Round(x * outputWidth), 0, Math.Max(0, outputWidth - areaWidth));
        var top = Math.Clamp((int)Math.Round(y * outputHeight), 0, Math.Max(0, outputHeight - areaHeight));
        return new Area(left, top, areaWidth, areaHeight);
    }

    /// <summary>Size, place and visibility of the label inset and its white frame.</summary>
    public static IReadOnlyList<Command> LabelPicture(
        int outputWidth, int outputHeight, bool visible, double x, double y, double width, double height)
    {
        var area = LabelArea(outputWidth, outputHeight, x, y, width, height);
        return
        [
            new("scale@labelsize", "w", Number(area.Width)),
            new("scale@labelsize", "h", Number(area.Height)),
            new("overlay@label", "x", Number(area.X)),
            new("overlay@label", "y", Number(area.Y)),
            new("drawbox@labelframe", "x", Number(area.X)),
            new("drawbox@labelframe", "y", Number(area.Y)),
            new("drawbox@labelframe", "w", Number(area.Width)),
            new("drawbox@labelframe", "h", Number(area.Height)),
            new("overlay@label", "enable", Flag(visible)),
            new("drawbox@labelframe", "enable", Flag(visible)),
        ];
    }

    public static IReadOnlyList<Command> RemarkVisible(bool visible) => [new("overlay@remark", "enable", Flag(visible))];

    public static IReadOnlyList<Command> StampVisible(bool visible) => [new("overlay@stamp", "enable", Flag(visible))];

    private static string Flag(bool on) => on ? "1" : "0";

    private static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Rounds down to even with a floor of 2, as yuv420 needs.</summary>
    private static int Even(int value) => Math.Max(2, value - value % 2);
}
