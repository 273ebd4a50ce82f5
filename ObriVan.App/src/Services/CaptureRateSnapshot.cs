/*
 * Immutable frame-rate reading for the main feed, with an optional label-feed rate that may be
 * null.
 */
namespace ObriVan.App.Services;

public sealed record CaptureRateSnapshot(double MainFramesPerSecond, double? LabelFramesPerSecond);
