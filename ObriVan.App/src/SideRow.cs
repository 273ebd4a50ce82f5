namespace ObriVan.App;

/// <summary>
/// A two-column row of a side panel. Column A goes left, column B goes right.
/// </summary>
public sealed record SideRow(string Left, string Right);
