// Stand-in for an IP camera, so that ONVIF cameras can be recorded where none can be plugged in.
// It answers the few ONVIF SOAP calls that RalteVex.Recordings' OnvifClient makes, holds one camera's
// profiles in memory, and stands in for the RTSP stream with a TCP port that sends counting bytes.
// It does not speak RTSP and encodes no video. Written from what OnvifClient sends and reads.
//
// Usage: OnvifCamera <onvif port> <stream port> <user> <password>   (listens on 127.0.0.1 only)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: OnvifCamera <onvif port> <stream port> <user> <password>");
    return 2;
}

var onvifPort = int.Parse(args[0]);
var streamPort = int.Parse(args[1]);
var camera = new Camera(args[2], args[3], streamPort);

var streamListener = new TcpListener(IPAddress.Loopback, streamPort);
streamListener.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await streamListener.AcceptTcpClientAsync();
        _ = Camera.StreamAsync(client);
    }
});

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{onvifPort}/");
listener.Start();
Console.WriteLine($"Camera stand-in: ONVIF on 127.0.0.1:{onvifPort}, stream on 127.0.0.1:{streamPort}");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => camera.Handle(context));
}

/// <summary>One video encoder: its current values and the resolutions it can do.</summary>
sealed class Encoder(string token, int width, int height, int frameRate, int bitrate, int govLength, params (int Width, int Height)[] resolutions)
{
    public string Token { get; } = token;
    public int Width { get; set; } = width;
    public int Height { get; set; } = height;
    public int FrameRate { get; set; } = frameRate;
    public int Bitrate { get; set; } = bitrate;
    public int GovLength { get; set; } = govLength;
    public (int Width, int Height)[] Resolutions { get; } = resolutions;
}

sealed class Camera(string user, string password, int streamPort)
{
    static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
    static readonly XNamespace Ter = "http://www.onvif.org/ver10/error";

    /// <summary>The first profile has no video encoder: audio only, as some cameras list first.</summary>
    readonly (string Token, string Name, Encoder? Encoder)[] _profiles =
    [
        ("audio", "Audio only", null),
        ("main", "Main stream", new Encoder("encoder_main", 1920, 1080, 25, 4096, 50, (1920, 1080), (1280, 720), (640, 360))),
        ("sub", "Sub stream", new Encoder("encoder_sub", 640, 360, 15, 512, 30, (640, 360), (320, 180))),
    ];

    readonly object _lock = new();

    public async Task Handle(HttpListenerContext context)
    {
        XElement? request = null;
        XElement? security = null;
        try
        {
            var envelope = XDocument.Load(context.Request.InputStream).Root!;
            request = Local(envelope, "Body")?.Elements().FirstOrDefault();
            security = Local(envelope, "Header")?.Elements().FirstOrDefault(x => x.Name.LocalName == "Security");
        }
        catch (System.Xml.XmlException)
        {
        }

        XElement answer;
        var status = 200;
        if (request is null)
        {
            (status, answer) = (400, Fault("ter:InvalidArgVal", "Not a SOAP request"));
        }
        else if (request.Name.LocalName != "GetSystemDateAndTime" && !Authorized(security))
        {
            (status, answer) = (400, Fault("ter:NotAuthorized", "Sender not authorized"));
        }
        else
        {
            try
            {
                lock (_lock)
                {
                    answer = Answer(context.Request, request);
                }
            }
            catch (InvalidOperationException e)
            {
                (status, answer) = (400, Fault("ter:InvalidArgVal", e.Message));
            }
        }

        var xml = new XDocument(new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "tds", Tds),
            new XAttribute(XNamespace.Xmlns + "trt", Trt), new XAttribute(XNamespace.Xmlns + "tt", Tt),
            new XAttribute(XNamespace.Xmlns + "ter", Ter), new XElement(Soap + "Body", answer))).ToString();
        var bytes = Encoding.UTF8.GetBytes(xml);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/soap+xml; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// A WS-Security UsernameToken with the right user, a PasswordDigest of nonce, Created and
    /// password, and a Created time within five minutes of this camera's clock.
    /// </summary>
    bool Authorized(XElement? security)
    {
        var token = security?.Elements().FirstOrDefault(x => x.Name.LocalName == "UsernameToken");
        var created = Text(token, "Created");
        var nonce = Text(token, "Nonce");
        if (token is null || Text(token, "Username") != user || created is null || nonce is null ||
            !DateTimeOffset.TryParse(created, out var createdTime) ||
            (DateTimeOffset.UtcNow - createdTime).Duration() > TimeSpan.FromMinutes(5))
        {
            return false;
        }

        var input = Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + password)).ToArray();
        return Text(token, "Password") == Convert.ToBase64String(SHA1.HashData(input));
    }

    XElement Answer(HttpListenerRequest http, XElement request)
    {
        switch (request.Name.LocalName)
        {
            case "GetSystemDateAndTime":
                var now = DateTime.UtcNow;
                return new XElement(Tds + "GetSystemDateAndTimeResponse", new XElement(Tds + "SystemDateAndTime",
                    new XElement(Tt + "DateTimeType", "NTP"),
                    new XElement(Tt + "UTCDateTime",
                        new XElement(Tt + "Date", new XElement(Tt + "Year", now.Year), new XElement(Tt + "Month", now.Month), new XElement(Tt + "Day", now.Day)),
                        new XElement(Tt + "Time", new XElement(Tt + "Hour", now.Hour), new XElement(Tt + "Minute", now.Minute), new XElement(Tt + "Second", now.Second)))));
            case "GetCapabilities":
                return new XElement(Tds + "GetCapabilitiesResponse", new XElement(Tds + "Capabilities",
                    new XElement(Tt + "Media", new XElement(Tt + "XAddr", $"http://{http.Url!.Authority}/onvif/media_service"))));
            case "GetDeviceInformation":
                return new XElement(Tds + "GetDeviceInformationResponse",
                    new XElement(Tds + "Manufacturer", "Stand-in"), new XElement(Tds + "Model", "OnvifCamera"),
                    new XElement(Tds + "FirmwareVersion", "1.0"), new XElement(Tds + "SerialNumber", "0001"),
                    new XElement(Tds + "HardwareId", "1"));
            case "GetProfiles":
                return new XElement(Trt + "GetProfilesResponse", _profiles.Select(p => new XElement(Trt + "Profiles",
                    new XAttribute("token", p.Token), new XAttribute("fixed", "true"),
                    new XElement(Tt + "Name", p.Name),
                    p.Encoder is null ? new XElement(Tt + "AudioEncoderConfiguration", new XAttribute("token", "audio_encoder"),
                        new XElement(Tt + "Encoding", "G711")) : EncoderElement(p.Encoder))));
            case "GetStreamUri":
                var profile = Profile(Text(request, "ProfileToken"));
                return new XElement(Trt + "GetStreamUriResponse", new XElement(Trt + "MediaUri",
                    new XElement(Tt + "Uri", $"rtsp://{http.Url!.Host}:{streamPort}/{profile.Token}"),
                    new XElement(Tt + "InvalidAfterConnect", "false"), new XElement(Tt + "InvalidAfterReboot", "false"),
                    new XElement(Tt + "Timeout", "PT0S")));
            case "GetVideoEncoderConfigurationOptions":
                var options = Encoder(Text(request, "ConfigurationToken"));
                return new XElement(Trt + "GetVideoEncoderConfigurationOptionsResponse", new XElement(Trt + "Options",
                    new XElement(Tt + "H264", options.Resolutions.Select(r => new XElement(Tt + "ResolutionsAvailable",
                        new XElement(Tt + "Width", r.Width), new XElement(Tt + "Height", r.Height))))));
            case "SetVideoEncoderConfiguration":
                var configuration = request.Elements().First(x => x.Name.LocalName == "Configuration");
                var encoder = Encoder(configuration.Attribute("token")?.Value);
                var resolution = Local(configuration, "Resolution");
                var width = Int(resolution, "Width") ?? encoder.Width;
                var height = Int(resolution, "Height") ?? encoder.Height;
                if (!encoder.Resolutions.Contains((width, height)))
                {
                    throw new InvalidOperationException($"Resolution {width}x{height} is not supported");
                }

                var rateControl = Local(configuration, "RateControl");
                (encoder.Width, encoder.Height) = (width, height);
                encoder.FrameRate = Int(rateControl, "FrameRateLimit") ?? encoder.FrameRate;
                encoder.Bitrate = Int(rateControl, "BitrateLimit") ?? encoder.Bitrate;
                encoder.GovLength = Int(Local(configuration, "H264"), "GovLength") ?? encoder.GovLength;
                Console.WriteLine($"Encoder {encoder.Token} set to {width}x{height} {encoder.FrameRate} fps {encoder.Bitrate} kb/s GOP {encoder.GovLength}");
                return new XElement(Trt + "SetVideoEncoderConfigurationResponse");
            default:
                throw new InvalidOperationException($"Operation {request.Name.LocalName} is not supported");
        }
    }

    XElement EncoderElement(Encoder encoder) =>
        new(Tt + "VideoEncoderConfiguration", new XAttribute("token", encoder.Token),
            new XElement(Tt + "Name", encoder.Token), new XElement(Tt + "UseCount", 1),
            new XElement(Tt + "Encoding", "H264"),
            new XElement(Tt + "Resolution", new XElement(Tt + "Width", encoder.Width), new XElement(Tt + "Height", encoder.Height)),
            new XElement(Tt + "Quality", 5),
            new XElement(Tt + "RateControl", new XElement(Tt + "FrameRateLimit", encoder.FrameRate),
                new XElement(Tt + "EncodingInterval", 1), new XElement(Tt + "BitrateLimit", encoder.Bitrate)),
            new XElement(Tt + "H264", new XElement(Tt + "GovLength", encoder.GovLength), new XElement(Tt + "H264Profile", "Main")));

    (string Token, string Name, Encoder? Encoder) Profile(string? token) =>
        _profiles.FirstOrDefault(p => p.Token == token) is { Token: not null } profile
            ? profile
            : throw new InvalidOperationException($"No profile {token}");

    Encoder Encoder(string? token) =>
        _profiles.Select(p => p.Encoder).FirstOrDefault(e => e?.Token == token)
        ?? throw new InvalidOperationException($"No video encoder configuration {token}");

    static XElement Fault(string subcode, string reason) =>
        new(Soap + "Fault",
            new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender"),
                new XElement(Soap + "Subcode", new XElement(Soap + "Value", subcode))),
            new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)));

    static XElement? Local(XElement? parent, string name) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

    static string? Text(XElement? parent, string name) =>
        parent?.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim();

    static int? Int(XElement? parent, string name) => int.TryParse(Local(parent, name)?.Value, out var value) ? value : null;

    /// <summary>
    /// Stands in for the stream: a 4 KiB block every 100 ms, each block filled with its own
    /// count, until the client goes away.
    /// </summary>
    public static async Task StreamAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var block = new byte[4096];
            try
            {
                for (long count = 0; ; count++)
                {
                    Array.Fill(block, (byte)count);
                    BitConverter.TryWriteBytes(block, count);
                    await stream.WriteAsync(block);
                    await Task.Delay(100);
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
            }
        }
    }
}
