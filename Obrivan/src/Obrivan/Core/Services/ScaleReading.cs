/*
 * A weight reading in kilograms with an optional stability flag that defaults to null.
 */
namespace ObriVan.Core.Services;

public readonly record struct ScaleReading(double Kilograms, bool? Stable = null);
