/*
 * Works out the size and top-left corner of a label window from fractions of the picture, and for
 * a window that was dragged, finds which edge it sits against. AnchorOf uses a tolerance wider
 * than EdgeMargin, so a window placed by Start reads back with the same anchor.
 */
namespace ObriVan.Core.Services;

/// <summary>快递单窗口比例放置计算。</summary>
public static class LabelWindowPlacement
{
    /// <summary>快递单角锚离画面内缘的距离占画面边长的比例。</summary>
    public const double EdgeMargin = 0.0125;

    const double EdgeTolerance = 0.020000000000000004;

    /// <summary>按素材比例计算窗口尺寸：长边取画面宽度乘以尺寸比例，并限制在画面 90% 以内。</summary>
    public static (double Width, double Height) Size(double pictureWidth, double pictureHeight, double labelAspect, double size)
    {
        // Example: for a 1000×600 picture at size 0.4, aspect 2 gives 400×200; a portrait aspect
        // of 0.5 gives height 400 and width 200. Neither result is near the 90% limits.
        if (labelAspect <= 0 || double.IsNaN(labelAspect)) labelAspect = 16.0 / 9.0;
        var width = pictureWidth * size;
        double height;
        if (labelAspect >= 1)
        {
            height = width / labelAspect;
        }
        else
        {
            height = width;
            width = height * labelAspect;
        }

        if (height > pictureHeight * 0.9)
        {
            width = pictureHeight * 0.9 * labelAspect;
            height = pictureHeight * 0.9;
        }
        if (width > pictureWidth * 0.9)
        {
            height = pictureWidth * 0.9 / labelAspect;
            width = pictureWidth * 0.9;
        }
        return (width, height);
    }

    /// <summary>按画面边长求窗口左上角，结果夹在画面范围内。</summary>
    public static double Start(double extent, double length, int anchor, double center) => Math.Clamp(
        anchor < 0 ? extent * EdgeMargin
            : anchor > 0 ? extent - length - extent * EdgeMargin
            : center * extent - length / 2,
        0, Math.Max(0, extent - length));

    /// <summary><see cref="Start"/> 的反向判断，供拖拽结束后重新确认角锚。</summary>
    public static int AnchorOf(double extent, double start, double length)
    {
        if (extent <= 0) return 0;
        var tolerance = extent * EdgeTolerance;
        // The far edge is checked first, so a window that fills almost the whole extent reports 1.
        if (extent - start - length <= tolerance) return 1;
        return start <= tolerance ? -1 : 0;
    }

    /// <summary>90/270 度必须交换参考长宽。</summary>
    public static double TurnedAspect(int width, int height, int rotation)
    {
        if (width <= 0 || height <= 0) return 16.0 / 9.0;
        return rotation == 90 || rotation == 270 ? (double)height / width : (double)width / height;
    }
}
