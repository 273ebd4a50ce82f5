/*
 * Result of SendLogsAsync: an upload reference code, or the path of the saved file.
 */
namespace ObriVan.App.Services;

public sealed record SendLogsResult(bool Uploaded, string? ReferenceCode, string? SavedPath);
