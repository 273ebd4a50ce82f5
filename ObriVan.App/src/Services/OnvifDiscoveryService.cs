/*
 * Queries an ONVIF camera for its RTSP streams and groups them into numbered channels.
 * FindChannelsAsync asks the device service for the media service address, lists the media
 * profiles, and requests one stream address per profile that has a video encoder. It then groups
 * the streams by video source token and sorts each group by pixel area. CallAsync wraps every
 * request in a SOAP envelope with a fresh header from UsernameToken, and it turns refused
 * sign-ins, faults and unreadable replies into exceptions. FindStreamsAsync narrows the result to
 * the first channel.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Linq;

namespace ObriVan.App.Services;

/// <summary>
/// Source defaults to empty, so streams can be built without naming one.
/// </summary>
public sealed record OnvifStream(string Uri, int Width, int Height, string Encoding, string Profile, string Source = "");

/// <summary>
/// Each numbered channel carries exactly two streams, a main and a sub.
/// </summary>
public sealed record OnvifChannel(int Number, OnvifStream Main, OnvifStream Sub);

/// <summary>
/// Asks a camera over its ONVIF web service (SOAP over HTTP, WS-Security digest sign-in) which
/// streams it offers: the media service's address, its profiles, and each profile's RTSP address.
/// </summary>
public static class OnvifCamera
{
    private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    private const string Device = "http://www.onvif.org/ver10/device/wsdl";
    private const string Media = "http://www.onvif.org/ver10/media/wsdl";
    private const string Schema = "http://www.onvif.org/ver10/schema";
    private const string Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Utility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";

    /// <summary>
    /// The first channel's main stream (the largest picture) and its sub-stream (the smallest
    /// other one; null when the channel has one stream only).
    /// </summary>
    public static async Task<(OnvifStream Main, OnvifStream? Sub)> FindStreamsAsync(string host, string user, string password)
    {
        // Indexing [0] cannot fail on an empty list, because FindChannelsAsync throws when it
        // finds no stream.
        var channel = (await FindChannelsAsync(host, user, password))[0];
        // A single-stream channel holds the same instance as main and sub, so reference equality
        // detects it and reports no sub-stream.
        return (channel.Main, ReferenceEquals(channel.Sub, channel.Main) ? null : channel.Sub);
    }

    /// <summary>
    /// The camera's channels, one per video source in the order the camera lists them, numbered
    /// from 1. A channel with a single stream has it as both main and sub.
    /// </summary>
    public static async Task<IReadOnlyList<OnvifChannel>> FindChannelsAsync(string host, string user, string password)
    {
        // The handler credentials cover HTTP-level authentication challenges, while each SOAP body
        // also carries its own WS-Security token.
        using var http = new HttpClient(new HttpClientHandler { Credentials = new System.Net.NetworkCredential(user, password) })
        {
            // The timeout applies to each request separately, and each profile makes its own
            // request.
            Timeout = TimeSpan.FromSeconds(8),
        };
        var device = $"http://{host}/onvif/device_service";
        var capabilities = await CallAsync(http, device, user, password,
            $"<GetCapabilities xmlns=\"{Device}\"><Category>Media</Category></GetCapabilities>");
        // Every later call goes to this advertised address, not the device address. If several
        // Media entries exist, the first one wins.
        var media = capabilities.Descendants(XName.Get("Media", Schema)).Elements(XName.Get("XAddr", Schema)).FirstOrDefault()?.Value.Trim()
            ?? throw new InvalidOperationException("The camera has no media service.");

        var profiles = await CallAsync(http, media, user, password, $"<GetProfiles xmlns=\"{Media}\"/>");
        var streams = new List<OnvifStream>();
        foreach (var profile in profiles.Descendants(XName.Get("Profiles", Media)))
        {
            // A profile without a token still gets queried, with an empty ProfileToken.
            var token = (string?)profile.Attribute("token") ?? "";
            var encoder = profile.Element(XName.Get("VideoEncoderConfiguration", Schema));
            // Profiles without a video encoder configuration are skipped, because they give no
            // size or encoding.
            if (encoder is null) continue;
            var resolution = encoder.Element(XName.Get("Resolution", Schema));
            var answer = await CallAsync(http, media, user, password,
                $"<GetStreamUri xmlns=\"{Media}\"><StreamSetup><Stream xmlns=\"{Schema}\">RTP-Unicast</Stream>" +
                $"<Transport xmlns=\"{Schema}\"><Protocol>RTSP</Protocol></Transport></StreamSetup>" +
                $"<ProfileToken>{System.Security.SecurityElement.Escape(token)}</ProfileToken></GetStreamUri>");
            var uri = answer.Descendants(XName.Get("Uri", Schema)).FirstOrDefault()?.Value.Trim();
            // A profile whose reply has no Uri is dropped instead of failing the whole discovery.
            if (string.IsNullOrEmpty(uri)) continue;
            // A missing width or height becomes 0, which gives an area of 0 and sorts that stream
            // last in its group.
            streams.Add(new OnvifStream(uri,
                (int?)resolution?.Element(XName.Get("Width", Schema)) ?? 0,
                (int?)resolution?.Element(XName.Get("Height", Schema)) ?? 0,
                encoder.Element(XName.Get("Encoding", Schema))?.Value ?? "",
                token,
                profile.Element(XName.Get("VideoSourceConfiguration", Schema))?.Element(XName.Get("SourceToken", Schema))?.Value ?? ""));
        }

        if (streams.Count == 0) throw new InvalidOperationException("The camera offers no video stream.");
        // GroupBy keeps the order of first appearance, so channel numbers follow the profile
        // order. All streams with an empty source token share one channel. Example: source A with
        // 1920x1080 and 640x360 becomes channel 1, with main 1920x1080 and sub 640x360. When two
        // streams have equal areas, the first one listed stays first.
        return streams.GroupBy(stream => stream.Source)
            .Select((source, index) =>
            {
                var bySize = source.OrderByDescending(stream => stream.Width * stream.Height).ToList();
                return new OnvifChannel(index + 1, bySize[0], bySize[^1]);
            })
            .ToList();
    }

    /// <summary>One SOAP call; the body of the answer. A refused sign-in is UnauthorizedAccessException.</summary>
    private static async Task<XElement> CallAsync(HttpClient http, string address, string user, string password, string body)
    {
        // The header is rebuilt for every call, so each request gets a fresh nonce and timestamp.
        var envelope = $"<s:Envelope xmlns:s=\"{Soap}\"><s:Header>{UsernameToken(user, password)}</s:Header><s:Body>{body}</s:Body></s:Envelope>";
        using var content = new StringContent(envelope, System.Text.Encoding.UTF8, "application/soap+xml");
        using var response = await http.PostAsync(address, content);
        // The body is read whatever the status, so a SOAP fault sent with an error status can
        // still be inspected.
        var text = await response.Content.ReadAsStringAsync();
        XElement? answer = null;
        // A reply that is not XML leaves answer null and ends in the generic error below.
        try { answer = XDocument.Parse(text).Root?.Element(XName.Get("Body", Soap)); }
        catch (System.Xml.XmlException) { }

        var fault = answer?.Element(XName.Get("Fault", Soap));
        // Authorization is checked before the generic fault check, so a NotAuthorized fault
        // surfaces as UnauthorizedAccessException.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            || fault?.ToString().Contains("NotAuthorized", StringComparison.OrdinalIgnoreCase) == true)
        {
            throw new UnauthorizedAccessException("The camera refused the user name or password.");
        }
        if (fault is not null || answer is null)
        {
            // The message prefers the fault's Text element and otherwise shows at most the first
            // 200 characters of the raw reply.
            throw new InvalidOperationException($"The camera did not answer ({(int)response.StatusCode}): "
                + (fault?.Descendants(XName.Get("Text", Soap)).FirstOrDefault()?.Value ?? text[..Math.Min(text.Length, 200)]));
        }
        return answer;
    }

    /// <summary>The WS-Security header: Base64(SHA-1(nonce + created + password)).</summary>
    private static string UsernameToken(string user, string password)
    {
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // The digest hashes the raw nonce bytes followed by the UTF-8 bytes of the timestamp and
        // password joined together.
        var digest = System.Security.Cryptography.SHA1.HashData([.. nonce, .. System.Text.Encoding.UTF8.GetBytes(created + password)]);
        // The s prefix is declared only by the envelope in CallAsync, so this fragment is valid
        // XML only inside that envelope.
        return $"<Security s:mustUnderstand=\"1\" xmlns=\"{Security}\"><UsernameToken>"
            + $"<Username>{System.Security.SecurityElement.Escape(user)}</Username>"
            + $"<Password Type=\"{TokenProfile}#PasswordDigest\">{Convert.ToBase64String(digest)}</Password>"
            + $"<Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">{Convert.ToBase64String(nonce)}</Nonce>"
            + $"<Created xmlns=\"{Utility}\">{created}</Created></UsernameToken></Security>";
    }
}
