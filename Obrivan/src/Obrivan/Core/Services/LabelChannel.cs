/*
 * Names the companion label video next to each order video by putting a suffix before the
 * extension, and recognises or looks up such files on disk. It also builds an ffmpeg argument list
 * that lays the label over the overview video at a chosen corner and size, with a caption showing
 * the order number and time. Corner and size strings are normalised to fixed sets first, so any
 * unknown value falls back to a default placement.
 */
using System.Globalization;

namespace ObriVan.Core.Services;

/// <summary>快递单画面通道：绑定文件的命名与查找，以及画中画合成参数。</summary>
public static class LabelChannel
{
    /// <summary>绑定文件后缀——命名契约 {orderVideo}_vandon.mp4。</summary>
    public const string Suffix = "_vandon";

    /// <summary>
    /// Example: "D:\rec\a.mp4" gives "D:\rec\a_vandon.mp4"; a bare file name has no directory part,
    /// so the result stays relative.
    /// </summary>
    public static string PathFor(string orderVideoPath)
    {
        return Path.Combine(
            Path.GetDirectoryName(orderVideoPath) ?? "",
            Path.GetFileNameWithoutExtension(orderVideoPath) + Suffix + Path.GetExtension(orderVideoPath));
    }

    /// <summary>快递单绑定文件——后缀命中时为真，扫描录像目录时据此排除。</summary>
    public static bool IsLabelFile(string path)
    {
        return Path.GetFileNameWithoutExtension(path).EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>磁盘探测绑定文件是否存在；不存在返回 null。</summary>
    public static string? FindFor(string orderVideoPath)
    {
        var path = PathFor(orderVideoPath);
        return File.Exists(path) ? path : null;
    }

    /// <summary>尺寸档位 S/M/L 对应的画面宽度占比。</summary>
    public static double SizeShare(string size)
    {
        // Matching is case-sensitive, so "S" or any other unknown string gets the middle 0.32
        // share.
        return size switch
        {
            "s" => 0.25,
            "l" => 0.4,
            _ => 0.32,
        };
    }

    /// <summary>4 角锚夹紧——非法字串回落右上。</summary>
    public static string NormalizeCorner(string corner)
    {
        return corner is "tl" or "bl" or "br" ? corner : "tr";
    }

    /// <summary>3 档尺寸夹紧——非法字串回落中。</summary>
    public static string NormalizeSize(string size)
    {
        return size is "s" or "l" ? size : "m";
    }

    /// <summary>构造画中画合成参数：快递单按画面宽度比例缩放、加白边后叠到指定角，底部叠加工单号与时间戳；encoder 与 fontFile 由调用方提供。</summary>
    public static IReadOnlyList<string> PictureInPictureArguments(
        string overviewPath,
        string labelPath,
        string outputPath,
        string corner,
        string size,
        string orderNumber,
        DateTime recordedAt,
        string encoder,
        string? fontFile)
    {
        // Invariant culture keeps a comma decimal separator out of the filter string; "l" becomes
        // "0.40".
        var share = SizeShare(size).ToString("0.00", CultureInfo.InvariantCulture);
        var (positionX, positionY) = NormalizeCorner(corner) switch
        {
            "tl" => ("W*0.02", "H*0.03"),
            "bl" => ("W*0.02", "H-h-H*0.03"),
            "br" => ("W-w-W*0.02", "H-h-H*0.03"),
            _ => ("W-w-W*0.02", "H*0.03"),
        };
        var stampText = Escape($"{orderNumber}  {recordedAt:yyyy-MM-dd HH:mm:ss}");
        var fontPart = fontFile == null ? "" : $"fontfile='{EscapePath(fontFile)}':";
        // scale2ref sizes the label against the base width while keeping the label's own aspect,
        // with both sides rounded down to even numbers. For a 1920-wide base at share 0.32, the
        // width is trunc(307.2)*2 = 614; the 4-pixel white pad then adds 8 to each side.
        var filter = $"[1:v][0:v]scale2ref=w=trunc(main_w*{share}/2)*2:h=trunc(main_w*{share}/2*ih/iw)*2[lab][base];" +
                     "[lab]pad=w=iw+8:h=ih+8:x=4:y=4:color=white[framed];" +
                     $"[base][framed]overlay=x={positionX}:y={positionY}:eof_action=pass:shortest=0[pip];" +
                     $"[pip]drawtext={fontPart}text='{stampText}':fontcolor=white:fontsize=h/26:box=1:boxcolor=black@0.6:boxborderw=12:x=w*0.02:y=h-th-h*0.04[out]";
        // "0:a?" copies the overview's audio when it has any and does not fail when it has none;
        // +faststart puts the index at the start of the file.
        return
        [
            "-hide_banner", "-y", "-i", overviewPath, "-i", labelPath,
            "-filter_complex", filter,
            "-map", "[out]", "-map", "0:a?",
            "-c:v", encoder, "-b:v", "6M", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart",
            outputPath,
        ];
    }

    /// <summary>
    /// Backslashes, colons and percent signs are escaped for drawtext, and single quotes are
    /// removed because the text is wrapped in single quotes.
    /// </summary>
    static string Escape(string text) => text
        .Replace(@"\", @"\\").Replace("'", "").Replace(":", @"\:").Replace("%", @"\%");

    static string EscapePath(string path) => path
        .Replace(@"\", "/").Replace(":", @"\:").Replace("'", "");
}
