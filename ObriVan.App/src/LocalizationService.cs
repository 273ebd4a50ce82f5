/*
 * Loads one of three string dictionaries into the application's merged resources and looks strings
 * up by key; EndCodeSheet reads all its labels through Text.
 */
using System.Windows;

namespace ObriVan.App;

public static class LocalizationService
{
    private const string ResourcePrefix = "Resources/Strings.";
    private const string ResourceAssemblyPrefix = "/" + nameof(ObriVan) + ";component/";

    public static string CurrentLanguage { get; private set; } = "vi-VN";

    public static void SetLanguage(string language)
    {
        // Any unrecognised language code falls back to vi-VN.
        CurrentLanguage = language switch
        {
            "zh-CN" => "zh-CN",
            "en-US" => "en-US",
            _ => "vi-VN"
        };

        var dictionaries = Application.Current.Resources.MergedDictionaries;
        // Only the first dictionary whose source contains the prefix is replaced, so the new
        // language takes over lookups.
        var previous = dictionaries.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains(ResourcePrefix, StringComparison.OrdinalIgnoreCase) == true);
        if (previous is not null) dictionaries.Remove(previous);

        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"{ResourceAssemblyPrefix}{ResourcePrefix}{CurrentLanguage}.xaml", UriKind.Relative)
        });
    }

    /// <summary>
    /// A missing key, or no running application, yields the key itself.
    /// </summary>
    public static string Text(string key) =>
        Application.Current?.TryFindResource(key)?.ToString() ?? key;
}
