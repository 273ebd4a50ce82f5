using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// The support chat (Zalo) and its opening hours, as the membership server publishes them at
/// /api/member/support. No link published means no support button.
/// </summary>
public static class SupportLink
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string? ZaloUrl { get; private set; }

    public static string? Hours { get; private set; }

    /// <summary>Raised off the UI thread when the link was read again.</summary>
    public static event Action? Changed;

    public static async Task RefreshAsync(string? baseUrl)
    {
        try
        {
            var url = MembershipClient.NormalizeBaseUrl(baseUrl ?? MembershipClient.DefaultBaseUrl) + "/api/member/support";
            var info = await Http.GetFromJsonAsync<SupportInfo>(url, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Only a web link is opened; anything else counts as none.
            ZaloUrl = Uri.TryCreate(info?.ZaloUrl, UriKind.Absolute, out var link)
                && (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp) ? link.AbsoluteUri : null;
            Hours = string.IsNullOrWhiteSpace(info?.Hours) ? null : info.Hours.Trim();
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or ArgumentException)
        {
            DiagnosticLog.Warn("support", "Could not read the support link", exception);
        }
    }

    /// <summary>
    /// Puts the context on the clipboard for the user to paste into the chat, then opens the chat.
    /// True when the chat was opened.
    /// </summary>
    public static bool Open(string context)
    {
        if (ZaloUrl is not { } url) return false;
        try
        {
            System.Windows.Clipboard.SetText(context);
        }
        catch (System.Runtime.InteropServices.ExternalException exception)
        {
            DiagnosticLog.Warn("support", "Could not copy the support context", exception);
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            DiagnosticLog.Warn("support", "Could not open the support chat", exception);
            return false;
        }
    }

    private sealed record SupportInfo(string? ZaloUrl, string? Hours);
}

/// <summary>The help pages (guide, terms, privacy) on the member site.</summary>
public static class HelpPages
{
    public static void Open(string? baseUrl, string page)
    {
        var url = (baseUrl ?? MembershipClient.DefaultBaseUrl).TrimEnd('/') + "/" + page;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            DiagnosticLog.Warn("help", $"Could not open {url}", exception);
        }
    }
}
