/*
 * Sizes a preview card that keeps its aspect ratio and stacks a controls strip of fixed height
 * below the video. The controls take their height first, and the video width then shrinks until
 * the card fits the given width and height.
 */
namespace ObriVan.Core.Services;

public readonly record struct PreviewCardSize(double Width, double Height);

// Fits an aspect-locked preview card inside remaining page space without
// cropping its controls. The caller owns layout bookkeeping.
public static class PreviewCardLayout
{
    public static PreviewCardSize Fit(
        double availableWidth,
        double availableHeight,
        double aspectRatio,
        double controlsHeight)
    {
        // Non-finite or non-positive inputs, or room no taller than the controls, give a zero
        // size.
        if (!double.IsFinite(availableWidth) ||
            !double.IsFinite(availableHeight) ||
            !double.IsFinite(aspectRatio) ||
            !double.IsFinite(controlsHeight) ||
            availableWidth <= 0 ||
            availableHeight <= controlsHeight ||
            aspectRatio <= 0 ||
            controlsHeight < 0)
        {
            return new PreviewCardSize(0, 0);
        }

        var previewHeight = availableHeight - controlsHeight;
        // Example: 400 by 300 available, aspect 16/9, controls 40 leaves 260 for video; 260 × 16/9
        // ≈ 462 exceeds 400, so width is 400 and height is 225 + 40 = 265.
        var width = Math.Min(availableWidth, previewHeight * aspectRatio);
        var height = width / aspectRatio + controlsHeight;

        return new PreviewCardSize(width, height);
    }
}
