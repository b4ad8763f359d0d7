/*
 * Talks to one ONVIF camera by posting SOAP 1.2 envelopes over HTTP and turning the XML replies
 * into model records. Each public operation builds its request element, resolves the media service
 * endpoint when it needs one, and goes through CallAsync, then SendAsync, then PostAsync. When a
 * username is set, SendAsync first measures how far the camera's clock is from local time, then
 * adds a WS-Security UsernameToken digest header stamped with the corrected time. The clock offset
 * and the media endpoint are cached in instance fields and shared by every later call. The static
 * helpers parse profiles and camera time, and they build edited copies of encoder configurations
 * for SetVideoEncoderAsync.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.Onvif;

/// <summary>
/// Minimal ONVIF client speaking raw SOAP over HTTP — no external ONVIF library, everything
/// is built from plain XML so there is nothing opaque in the stack.
/// </summary>
/// <remarks>
/// The WS-UsernameToken "Created" timestamp must match the camera's clock. Before the first
/// authenticated call the camera's UTC clock is read without any security header, and the
/// offset is applied to every request afterwards.
/// </remarks>
internal sealed class OnvifClient : IOnvifClient, IDisposable
{
    /// <summary>
    /// Reply lookups compare only local names, so these namespaces matter when requests are built;
    /// a reply that uses other prefixes or namespace URIs still matches.
    /// </summary>
    internal static readonly XNamespace Soap =
        "http://www.w3.org/2003/05/soap-envelope";

    internal static readonly XNamespace Device =
        "http://www.onvif.org/ver10/device/wsdl";

    internal static readonly XNamespace Media =
        "http://www.onvif.org/ver10/media/wsdl";

    internal static readonly XNamespace Schema =
        "http://www.onvif.org/ver10/schema";

    private static readonly XNamespace Wsse =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

    private static readonly XNamespace Wsu =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    /// <summary>
    /// Type attribute value that marks the Password element as a digest rather than plain text.
    /// </summary>
    private const string PasswordDigestType =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";

    private const string Base64EncodingType =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    /// <summary>
    /// Created and owned here even when a handler is injected, and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly Uri _deviceUri;
    private readonly string? _username;
    private readonly string? _password;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Null means the camera clock has not been measured yet. SendAsync sets it lazily and
    /// CallAsync clears it to force a new measurement.
    /// </summary>
    private TimeSpan? _clockOffset;
    /// <summary>
    /// Filled by the first GetMediaUriAsync call and never cleared afterwards.
    /// </summary>
    private Uri? _mediaUri;

    public OnvifClient(string host, string? username, string? password, TimeProvider timeProvider, HttpMessageHandler? handler = null)
    {
        // The host is placed straight into the authority, so it may carry a port such as
        // "host:8080". Text that cannot form a URI makes this constructor throw.
        _deviceUri = new Uri($"http://{host}/onvif/device_service");
        _username = username;
        _password = password;
        _timeProvider = timeProvider;

        // This default is built only when no handler is passed; an injected handler is used
        // exactly as given. These HTTP credentials are separate from the WS-Security header added
        // to each SOAP body.
        handler ??= new SocketsHttpHandler
        {
            // Many cameras negotiate Digest rather than Basic over HTTP.
            Credentials = username is null ? null : new NetworkCredential(username, password),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        // The 10 second limit covers each request, including the unauthenticated clock read.
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<OnvifDeviceInformation> GetDeviceInformationAsync(CancellationToken cancellationToken)
    {
        var body = await CallAsync(
            _deviceUri,
            "GetDeviceInformation",
            new XElement(Device + "GetDeviceInformation"),
            cancellationToken);

        // Each field is the trimmed text of the first matching element anywhere in the reply, or
        // null when the camera omits it.
        return new OnvifDeviceInformation(
            Text(body, "Manufacturer"),
            Text(body, "Model"),
            Text(body, "FirmwareVersion"),
            Text(body, "SerialNumber"));
    }

    public async Task<IReadOnlyList<OnvifProfile>> GetProfilesAsync(CancellationToken cancellationToken)
    {
        var mediaUri = await GetMediaUriAsync(cancellationToken);
        var body = await CallAsync(mediaUri, "GetProfiles", new XElement(Media + "GetProfiles"), cancellationToken);
        return ParseProfiles(body);
    }

    public async Task<string> GetStreamUriAsync(string profileToken, CancellationToken cancellationToken)
    {
        // Request an RTP-Unicast stream over RTSP.
        var request = new XElement(Media + "GetStreamUri",
            new XElement(Media + "StreamSetup",
                new XElement(Schema + "Stream", "RTP-Unicast"),
                new XElement(Schema + "Transport", new XElement(Schema + "Protocol", "RTSP"))),
            new XElement(Media + "ProfileToken", profileToken));

        var mediaUri = await GetMediaUriAsync(cancellationToken);
        var body = await CallAsync(mediaUri, "GetStreamUri", request, cancellationToken);

        // A missing Uri element throws, but an empty one passes through as an empty string.
        var uri = Text(body, "Uri") ??
                  throw new RecordingsException($"Camera {_deviceUri.Authority} returned no stream URI for {profileToken}");

        // Cameras often hand back a URI pointing at a private address behind their own NAT;
        // the address we successfully reached them on wins.
        return ReplaceHost(uri, _deviceUri.Host);
    }

    public async Task<IReadOnlyList<OnvifResolution>> GetResolutionsAsync(string encoderToken, string profileToken, CancellationToken cancellationToken)
    {
        var request = new XElement(Media + "GetVideoEncoderConfigurationOptions",
            new XElement(Media + "ConfigurationToken", encoderToken),
            new XElement(Media + "ProfileToken", profileToken));

        var mediaUri = await GetMediaUriAsync(cancellationToken);
        var body = await CallAsync(mediaUri, "GetVideoEncoderConfigurationOptions", request, cancellationToken);

        // Entries whose width or height is missing, unparsable or zero are dropped, so a bare
        // ResolutionsAvailable element adds nothing.
        return body.Descendants()
            .Where(x => x.Name.LocalName == "ResolutionsAvailable")
            .Select(x => new OnvifResolution(Int(x, "Width") ?? 0, Int(x, "Height") ?? 0))
            .Where(x => x.Width > 0 && x.Height > 0)
            .Distinct()
            .ToList();
    }

    public async Task SetVideoEncoderAsync(XElement configuration, CancellationToken cancellationToken)
    {
        // Only the attributes and child nodes of the supplied element are copied under a
        // media-namespace Configuration element, so its own name does not matter. The element
        // returned by WithEncoderValues can be passed directly. ForcePersistence asks the camera
        // to keep the change.
        var request = new XElement(Media + "SetVideoEncoderConfiguration",
            new XElement(Media + "Configuration", configuration.Attributes(), configuration.Nodes()),
            new XElement(Media + "ForcePersistence", "true"));

        var mediaUri = await GetMediaUriAsync(cancellationToken);
        await CallAsync(mediaUri, "SetVideoEncoderConfiguration", request, cancellationToken);
    }

    private async Task<Uri> GetMediaUriAsync(CancellationToken cancellationToken)
    {
        // After the first lookup no further GetCapabilities request is made.
        if (_mediaUri is not null)
        {
            return _mediaUri;
        }

        var capabilities = new XElement(Device + "GetCapabilities", new XElement(Device + "Category", "Media"));
        var body = await CallAsync(_deviceUri, "GetCapabilities", capabilities, cancellationToken);

        // Takes the first element named Media anywhere in the reply, then its direct XAddr child.
        var xAddr = body.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "Media")?
            .Elements()
            .FirstOrDefault(x => x.Name.LocalName == "XAddr")?
            .Value.Trim();

        // The scheme and path come from the reported XAddr, but the host and port are replaced by
        // those of the device URI. An XAddr on a private address and port 80 therefore becomes the
        // same path at the host and port given to the constructor. With no usable XAddr,
        // /onvif/media_service on the device host is used instead.
        _mediaUri = xAddr is not null && Uri.TryCreate(xAddr, UriKind.Absolute, out var parsed)
            ? new UriBuilder(parsed) { Host = _deviceUri.Host, Port = _deviceUri.Port }.Uri
            : new Uri(_deviceUri, "/onvif/media_service");

        return _mediaUri;
    }

    private async Task<XElement> CallAsync(Uri uri, string operation, XElement request, CancellationToken cancellationToken)
    {
        try
        {
            // If the offset was still null here, SendAsync measures it before posting. The retry
            // filter below then also matches that first failure.
            return await SendAsync(uri, operation, request, cancellationToken);
        }
        catch (OnvifException e) when (e.IsNotAuthorized && _clockOffset.HasValue)
        {
            // A stale clock offset can be rejected; measure it again and retry once.
            _clockOffset = null;
            // SendAsync measures the clock again because the offset is now null. A second failure
            // propagates, so there is at most one retry. Without a username the offset is never
            // set, so no retry happens.
            return await SendAsync(uri, operation, request, cancellationToken);
        }
    }

    private async Task<XElement> SendAsync(Uri uri, string operation, XElement request, CancellationToken cancellationToken)
    {
        XElement? header = null;
        // Without a username no header is sent and the camera clock is never read.
        if (_username is not null)
        {
            _clockOffset ??= await GetClockOffsetAsync(cancellationToken);
            // A fresh 16-byte nonce goes into each request. If the camera runs 90 s ahead, Created
            // is local UTC plus 90 s.
            header = BuildSecurityHeader(_username, _password ?? string.Empty, _timeProvider.GetUtcNow() + _clockOffset.Value, RandomNumberGenerator.GetBytes(16));
        }

        return await PostAsync(uri, operation, request, header, cancellationToken);
    }

    /// <summary>
    /// Reads the camera's clock without any security header, which every camera accepts even
    /// when it insists on authentication for everything else.
    /// </summary>
    private async Task<TimeSpan> GetClockOffsetAsync(CancellationToken cancellationToken)
    {
        // Sent with no header, so measuring the clock cannot depend on a clock offset.
        var body = await PostAsync(
            _deviceUri,
            "GetSystemDateAndTime",
            new XElement(Device + "GetSystemDateAndTime"),
            header: null,
            cancellationToken);

        var cameraTime = ParseCameraUtc(body);
        // Camera time minus local time: a camera at 12:00:30 against a local 12:00:00 gives +30 s.
        // An unreadable camera time gives zero, which falls back to the local clock.
        return cameraTime is null ? TimeSpan.Zero : cameraTime.Value - _timeProvider.GetUtcNow();
    }

    private async Task<XElement> PostAsync(Uri uri, string operation, XElement request, XElement? header, CancellationToken cancellationToken)
    {
        // XElement skips null content, so the Header element is left out entirely when there is no
        // security header.
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap),
            header is null ? null : new XElement(Soap + "Header", header),
            new XElement(Soap + "Body", request));

        var xml = new XDocument(new XDeclaration("1.0", "utf-8", null), envelope)
            .ToString(SaveOptions.DisableFormatting);

        using var content = new StringContent(xml, Encoding.UTF8, "application/soap+xml");
        using var response = await _httpClient.PostAsync(uri, content, cancellationToken);

        // The body is read before the status is checked, because SOAP faults arrive with error
        // status codes and still carry the reason.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

        XElement? responseBody = null;
        try
        {
            // Body is looked for only among the root's direct children; the root's own name is not
            // checked.
            responseBody = XDocument.Parse(responseText).Root?.Elements().FirstOrDefault(x => x.Name.LocalName == "Body");
        }
        catch (XmlException)
        {
            // Not XML at all — most often an HTML error page from an embedded web server.
        }

        var fault = responseBody?.Elements().FirstOrDefault(x => x.Name.LocalName == "Fault");
        // Fails on a Fault element, on any non-success status, or on a reply with no readable SOAP
        // body.
        if (fault is not null || !response.IsSuccessStatusCode || responseBody is null)
        {
            // In SOAP 1.2 faults a Subcode Value nests after the Code Value, so taking the last
            // Value gives the most specific code.
            var reason = fault?.Descendants()
                .Where(x => x.Name.LocalName == "Value")
                .Select(x => x.Value.Trim())
                .LastOrDefault();

            // Uses the first Reason Text. When the reply is not SOAP at all, the first 200
            // characters of the raw reply are used instead.
            var detail = fault?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Text")?.Value.Trim()
                         ?? (responseBody is null ? Truncate(responseText, 200) : null);

            throw new OnvifException(operation, (int)response.StatusCode, reason, detail);
        }

        return responseBody;
    }

    /// <summary>
    /// The time and nonce are parameters, so the same inputs always give the same header. The
    /// timestamp is cut to whole seconds in UTC with a Z suffix.
    /// </summary>
    internal static XElement BuildSecurityHeader(string username, string password, DateTimeOffset created, byte[] nonce)
    {
        var timestamp = created.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        return new XElement(Wsse + "Security",
            new XAttribute(Soap + "mustUnderstand", "1"),
            new XElement(Wsse + "UsernameToken",
                new XElement(Wsse + "Username", username),
                new XElement(Wsse + "Password",
                    new XAttribute("Type", PasswordDigestType),
                    PasswordDigest(nonce, timestamp, password)),
                new XElement(Wsse + "Nonce", new XAttribute("EncodingType", Base64EncodingType), Convert.ToBase64String(nonce)),
                new XElement(Wsu + "Created", timestamp)));
    }

    /// <summary>
    /// base64( SHA1( nonce + created + password ) ) — nonce is the raw bytes, not its base64 form.
    /// </summary>
    internal static string PasswordDigest(byte[] nonce, string created, string password)
    {
        // A 16-byte nonce, the 20-character timestamp and a 6-character password give a 42-byte
        // buffer. SHA1 turns it into 20 bytes, which encode as 28 base64 characters.
        var createdBytes = Encoding.UTF8.GetBytes(created + password);
        var buffer = new byte[nonce.Length + createdBytes.Length];
        nonce.CopyTo(buffer, 0);
        createdBytes.CopyTo(buffer, nonce.Length);

        return Convert.ToBase64String(SHA1.HashData(buffer));
    }

    internal static DateTimeOffset? ParseCameraUtc(XElement body)
    {
        // Only the first UTCDateTime element is read; any local time the camera reports is
        // ignored.
        var utc = body.Descendants().FirstOrDefault(x => x.Name.LocalName == "UTCDateTime");

        // The null-forgiving access is sound because Part is only called after the null check
        // below.
        int? Part(string name)
        {
            var value = utc!.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim();
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }

        if (utc is null)
        {
            return null;
        }

        var year = Part("Year");
        var month = Part("Month");
        var day = Part("Day");
        // Year, month and day are required, while missing time parts count as zero. Out-of-range
        // values such as month 13 make the DateTimeOffset constructor throw.
        if (year is null || month is null || day is null)
        {
            return null;
        }

        return new DateTimeOffset(year.Value, month.Value, day.Value,
            Part("Hour") ?? 0, Part("Minute") ?? 0, Part("Second") ?? 0, TimeSpan.Zero);
    }

    internal static IReadOnlyList<OnvifProfile> ParseProfiles(XElement body)
    {
        var profiles = new List<OnvifProfile>();
        // Profiles elements are found at any depth. Those without a token attribute are skipped,
        // because later calls need the token.
        foreach (var element in body.Descendants().Where(x => x.Name.LocalName == "Profiles"))
        {
            var token = element.Attribute("token")?.Value;
            if (string.IsNullOrEmpty(token))
            {
                continue;
            }

            var encoderElement = element.Elements().FirstOrDefault(x => x.Name.LocalName == "VideoEncoderConfiguration");
            OnvifVideoEncoder? encoder = null;

            if (encoderElement is not null)
            {
                var rateControl = Child(encoderElement, "RateControl");
                // GovLength is read from the H264 block when present, otherwise from MPEG4. With
                // neither, GovLength is null.
                var videoConfig = Child(encoderElement, "H264") ?? Child(encoderElement, "MPEG4");

                // A missing encoder token becomes an empty string and missing numbers become null.
                // Element is a deep copy, so later edits cannot change the parsed reply.
                encoder = new OnvifVideoEncoder(
                    Token: encoderElement.Attribute("token")?.Value ?? string.Empty,
                    Encoding: Child(encoderElement, "Encoding")?.Value.Trim(),
                    Width: Int(Child(encoderElement, "Resolution"), "Width"),
                    Height: Int(Child(encoderElement, "Resolution"), "Height"),
                    FrameRate: Int(rateControl, "FrameRateLimit"),
                    BitrateKbps: Int(rateControl, "BitrateLimit"),
                    GovLength: Int(videoConfig, "GovLength"),
                    Element: new XElement(encoderElement));
            }

            profiles.Add(new OnvifProfile(token, Child(element, "Name")?.Value.Trim(), encoder));
        }

        return profiles;
    }

    /// <summary>
    /// Returns the encoder element with the requested values applied, or null when the camera
    /// already reports exactly what was asked for. The result is a copy of the full configuration
    /// the camera handed us with only those values changed, so vendor-specific extensions survive
    /// untouched.
    /// </summary>
    internal static XElement? WithEncoderValues(OnvifVideoEncoder encoder, RecordingQuality quality)
    {
        // Edits a copy, so encoder.Element keeps the camera's original values.
        var element = new XElement(encoder.Element);
        var changed = false;

        // Skips a value that was not requested, a field the camera did not report (it is never
        // added), and a value already equal. If the current text is "1920", asking for 1920
        // changes nothing, while 1280 writes "1280" and marks the copy changed.
        void Set(XElement? parent, string name, int? value)
        {
            var target = Child(parent, name);
            if (value is null || target is null || target.Value.Trim() == value.Value.ToString(CultureInfo.InvariantCulture))
            {
                return;
            }

            target.Value = value.Value.ToString(CultureInfo.InvariantCulture);
            changed = true;
        }

        Set(Child(element, "Resolution"), "Width", quality.Width);
        Set(Child(element, "Resolution"), "Height", quality.Height);
        Set(Child(element, "RateControl"), "FrameRateLimit", quality.FrameRate);
        Set(Child(element, "RateControl"), "BitrateLimit", quality.BitrateKbps);

        var videoConfig = Child(element, "H264") ?? Child(element, "MPEG4");
        // KeyframeInterval maps to GovLength in the H264 block, or in MPEG4 when there is no H264
        // block.
        Set(videoConfig, "GovLength", quality.KeyframeInterval);

        return changed ? element : null;
    }

    internal static string ReplaceHost(string uri, string host)
    {
        // An unparsable URI, or one that already has the wanted host, comes back unchanged.
        // Otherwise only the host is swapped, and the scheme, port and path are kept, unlike the
        // media endpoint, which also takes the device port.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Host == host)
        {
            return uri;
        }

        return new UriBuilder(parsed) { Host = host }.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Matches direct children by local name only, and a null parent yields null.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(x => x.Name.LocalName == localName);

    /// <summary>
    /// Searches the whole subtree and returns the first match in document order.
    /// </summary>
    private static string? Text(XElement body, string localName) =>
        body.Descendants().FirstOrDefault(x => x.Name.LocalName == localName)?.Value.Trim();

    /// <summary>
    /// Null when the element is missing or its text is not a plain integer; "25.0", for example,
    /// gives null.
    /// </summary>
    private static int? Int(XElement? parent, string localName)
    {
        var value = Child(parent, localName)?.Value.Trim();
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Text up to the limit is only trimmed. Longer text is cut at the limit, trimmed, and given an
    /// ellipsis.
    /// </summary>
    private static string Truncate(string text, int length) =>
        text.Length <= length ? text.Trim() : text[..length].Trim() + "…";

    public void Dispose() => _httpClient.Dispose();
}
