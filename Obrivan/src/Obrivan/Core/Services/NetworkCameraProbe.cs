using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ObriVan.Core.Services;

/// <summary>
/// Finds the network cameras a PC knows about from Windows' own device list, and tells a network
/// scanner apart from a USB camera.
///
/// A scanner pushes its images to ObriVan over the local network, so an unplugged one shows up as a
/// fault that the PC's Ethernet cable could do nothing about. Before concluding anything, though, ObriVan
/// has to know whether Windows thinks such a camera exists at all — otherwise it would warn on a PC that
/// has never had one.
/// </summary>
public static class NetworkCameraProbe
{
    // What Windows' plug-and-play enumerator registers a network camera under — never a camera on USB.
    private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\SWD\NETWORKCAMERA";

    private const int DisabledFlag = 0x1; // CONFIGFLAG_DISABLED, in the device's ConfigFlags.

    /// <summary>
    /// Where a camera's own web address — its LocationInformation — points. Only that host and port are
    /// needed to ask whether anything still answers.
    /// </summary>
    public static (string Host, int Port)? HostAndPort(string? location)
    {
        // Blank, whitespace or relative addresses yield null, so the camera is skipped rather than
        // probed.
        if (string.IsNullOrWhiteSpace(location) ||
            !System.Uri.TryCreate(location.Trim(), System.UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Only web addresses count; any other scheme gives no host and port worth connecting to.
        if (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps)
        {
            return null;
        }

        // An address without a host cannot reach anything.
        if (string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        return (uri.Host, uri.Port > 0 ? uri.Port : (uri.Scheme == System.Uri.UriSchemeHttps ? 443 : 80));
    }

    /// <summary>
    /// Cameras Windows lists as present and enabled with a usable web address. Empty off Windows,
    /// when the key is absent, or when the registry cannot be read.
    /// </summary>
    public static IReadOnlyList<NetworkCamera> Registered()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        var cameras = new List<NetworkCamera>();
        try
        {
            // The key is missing on a PC that has never registered a network camera; that is an
            // empty list, not a fault.
            using var key = Registry.LocalMachine.OpenSubKey(EnumKey);
            if (key is null)
            {
                return cameras;
            }

            foreach (var entryName in key.GetSubKeyNames())
            {
                // A subkey can vanish or be unreadable between listing and opening; it is skipped
                // rather than failing the whole list.
                using var entry = key.OpenSubKey(entryName);
                if (entry is null)
                {
                    continue;
                }

                // ConfigFlags is a DWORD, so it comes back as int; a missing or differently typed
                // value is treated as enabled.
                if (entry.GetValue("ConfigFlags") is int flags && (flags & DisabledFlag) != 0)
                {
                    continue; // Present but switched off: nothing will push to ObriVan.
                }

                // The "is not var" pattern matches only a null result, so an address that does
                // parse falls through with host and port bound.
                if (HostAndPort(entry.GetValue("LocationInformation") as string) is not var (host, port))
                {
                    continue; // A camera with no address of its own to watch.
                }

                var friendly = entry.GetValue("FriendlyName") as string;
                // Falls back to the registry subkey name so every camera still has a label when
                // FriendlyName is blank.
                cameras.Add(new NetworkCamera(
                    string.IsNullOrWhiteSpace(friendly) ? entryName : friendly.Trim(),
                    host,
                    port));
            }
        }
        catch (Exception ex) when (
            ex is System.UnauthorizedAccessException or System.Security.SecurityException
                or System.IO.IOException)
        {
            // Whatever was gathered before the failure is still returned, so a partial list is
            // possible.
            DiagnosticLog.Warn("camera", "Could not read the network cameras", ex);
        }

        return cameras;
    }

    /// <summary>
    /// Whether something out there still answers at this address.
    ///
    /// A camera while its power supply is pulled still holds Windows' registration, so the registry says
    /// it is there when its host can no longer be reached at all. A successful TCP connection is taken as
    /// the answer; a failed or timed-out one counts as no answer.
    /// </summary>
    public static async Task<bool> AnswersAsync(
        NetworkCamera camera, System.TimeSpan timeout, System.Threading.CancellationToken cancellationToken = default)
    {
        // A fresh client per probe; it is disposed whether the connect succeeds, fails or is
        // cancelled.
        using var client = new TcpClient();
        using var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout and the caller's token share one linked source, so either one ends the
        // attempt as a cancellation.
        limit.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(camera.Host, camera.Port, limit.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or System.OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Of the network cameras Windows knows about, those that answer at their own address no more.</summary>
    public static async Task<IReadOnlyList<NetworkCamera>> FindUnreachableAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        var cameras = Registered();
        if (cameras.Count == 0)
        {
            return [];
        }

        // All probes run at once, so the whole scan takes about the two-second timeout rather than
        // two seconds per camera.
        var answers = await System.Threading.Tasks.Task.WhenAll(cameras.Select(
            camera => AnswersAsync(camera, System.TimeSpan.FromSeconds(2), cancellationToken)));
        // WhenAll keeps input order, so answers[index] belongs to cameras[index].
        return cameras.Where((_, index) => !answers[index]).ToArray();
    }
}
