/*
 * Builds the ordered upload list for a release feed directory. Packages come first with a one-year
 * immutable cache, then installers and portable archives with a five-minute cache, then index
 * files with no caching, and the update policy file last. Each group is sorted ordinally, and each
 * key is the file name under the trimmed prefix. With policyOnly, the list holds only the policy
 * file.
 */
namespace ObriVan.Core.Services;

// A release updates executable paths before the channel index, so clients
// cannot read an index that references assets not yet uploaded.
public sealed record ReleaseUploadItem(
    string LocalPath,
    string Key,
    string ContentType,
    string CacheControl,
    bool Immutable
);

public static class ReleaseUploadPlan
{
    /// <summary>
    /// 31536000 seconds is 365 days, and 300 seconds is five minutes.
    /// </summary>
    public const string ImmutableCache = "public, max-age=31536000, immutable";
    public const string ShortCache = "public, max-age=300";
    public const string NoCache = "no-cache, max-age=0";

    public static IReadOnlyList<ReleaseUploadItem> Create(
        string feedDirectory,
        string prefix,
        bool policyOnly = false
    )
    {
        var normalizedPrefix = prefix.Trim('/');
        // Slashes are trimmed from both ends, so "/stable/" maps a.nupkg to stable/a.nupkg, and an
        // empty prefix leaves bare file names.
        string Key(string file) => normalizedPrefix.Length == 0 ? file : $"{normalizedPrefix}/{file}";

        // GetFiles lists only the top level of the feed directory, not its subfolders.
        var allNames = Directory
            .GetFiles(feedDirectory)
            .Select(Path.GetFileName)
            .OfType<string>()
            .ToArray();
        // The policy file is required even with policyOnly set, and this check runs before any
        // item is built.
        var policyName = allNames.FirstOrDefault(name => name == UpdatePolicies.FileName)
            ?? throw new InvalidOperationException(
                "update-policy.txt is missing; sign the policy before uploading."
            );

        var items = new List<ReleaseUploadItem>();
        if (!policyOnly)
        {
            foreach (var name in allNames
                .Where(name => name.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal))
            {
                items.Add(new ReleaseUploadItem(
                    Path.Combine(feedDirectory, name), Key(name),
                    "application/octet-stream", ImmutableCache, true));
            }
            foreach (var name in allNames
                .Where(name => name.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("-Portable.zip", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal))
            {
                items.Add(new ReleaseUploadItem(
                    Path.Combine(feedDirectory, name), Key(name),
                    name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? "application/vnd.microsoft.portable-executable"
                        : "application/zip",
                    ShortCache, false));
            }
            foreach (var name in allNames
                .Where(IsIndex)
                .Order(StringComparer.Ordinal))
            {
                items.Add(new ReleaseUploadItem(
                    Path.Combine(feedDirectory, name), Key(name),
                    name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        ? "application/json"
                        : "text/plain; charset=utf-8",
                    NoCache, false));
            }
            // This check runs after the items are built and is skipped for policyOnly. It matches
            // case-sensitively, unlike the case-insensitive .json test in IsIndex.
            if (!allNames.Any(name => name.StartsWith("releases.", StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "releases.*.json is missing; run vpk pack before uploading."
                );
            }
        }
        // Appended after the index files so the policy is the last item in the list.
        items.Add(new ReleaseUploadItem(
            Path.Combine(feedDirectory, policyName), Key(policyName),
            "text/plain; charset=utf-8", NoCache, false));
        return items;
    }

    /// <summary>
    /// RELEASES must match exactly. The releases. and assets. prefixes are case-sensitive, but the
    /// .json suffix is not.
    /// </summary>
    private static bool IsIndex(string name) =>
        name == "RELEASES" ||
        ((name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
            (name.StartsWith("releases.", StringComparison.Ordinal)
                || name.StartsWith("assets.", StringComparison.Ordinal))));
}
