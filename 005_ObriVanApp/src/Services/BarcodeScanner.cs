using System.Threading.Channels;
using OpenCvSharp;
namespace ObriVan.App.Services;

/// <summary>
/// One decoded barcode with its text, symbology name and the engine that produced it.
/// </summary>
internal sealed record BarcodeScanResult(string Value, string Format, string Engine);

internal sealed record BarcodeScanObservation(IReadOnlyList<string> Values);
