/*
 * Immutable rectangle, given as position and size in doubles, for placing an inset picture.
 */
namespace ObriVan.App.Services;

internal sealed record PictureInPictureLayout(double X, double Y, double Width, double Height);
