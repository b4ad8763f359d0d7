// Stand-in for MediaMTX, the recorder that RalteVex.Recordings runs as a systemd service. No registry
// serves MediaMTX here, so this small program does the part the library relies on, written from what
// the library writes and reads: it reads the configuration file (and again when it changes), pulls
// each path's source over plain TCP and writes what arrives into segment files at recordPath,
// answers the control API's path list and the playback server's list and get. It does not speak
// RTSP and does not decode or cut media: a "segment" is the raw bytes received.
//
// Usage: mediamtx <config file>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

// The main loop and both HTTP servers share the paths table under its lock, and the loop checks
// the file's write time once a second. This program needs exactly one argument, whereas MediaMTX
// started without one looks for mediamtx.yml in its default locations.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: mediamtx <config file>");
    return 2;
}

var configPath = Path.GetFullPath(args[0]);
var config = Config.Read(configPath);
var paths = new Dictionary<string, PathPuller>();
var lastWrite = DateTime.MinValue;

StartHttp(config.ApiAddress, HandleApi);
StartHttp(config.PlaybackAddress, HandlePlayback);
Console.WriteLine($"MediaMTX stand-in: API on {config.ApiAddress}, playback on {config.PlaybackAddress}");

while (true)
{
    // Read again whenever the file changes, as MediaMTX reloads its configuration.
    if (File.GetLastWriteTimeUtc(configPath) != lastWrite)
    {
        lastWrite = File.GetLastWriteTimeUtc(configPath);
        Apply(Config.Read(configPath));
    }

    lock (paths)
    {
        foreach (var path in paths.Values)
        {
            path.DeleteExpired();
        }
    }

    await Task.Delay(1000);
}

void Apply(Config next)
{
    lock (paths)
    {
        foreach (var (name, puller) in paths.ToList())
        {
            if (!next.Sources.TryGetValue(name, out var source) || source != puller.Source ||
                next.RecordPath != puller.Config.RecordPath)
            {
                puller.Stop();
                paths.Remove(name);
            }
            else
            {
                puller.Config = next;
            }
        }

        // Every path with a source is pulled and recorded, and keys other than source under a path
        // are ignored. MediaMTX records a path only when record is on, and it lets each path
        // override pathDefaults.
        foreach (var (name, source) in next.Sources.Where(x => !paths.ContainsKey(x.Key)))
        {
            paths[name] = new PathPuller(name, source, next);
            Console.WriteLine($"path {name}: pulling {source}");
        }
    }
}

PathPuller? Find(string? name)
{
    lock (paths)
    {
        return name is not null && paths.TryGetValue(name, out var path) ? path : null;
    }
}

void StartHttp(string address, Func<HttpListenerRequest, (int Status, byte[] Body)> handle)
{
    var colon = address.LastIndexOf(':');
    var host = address[..colon] is "" or "0.0.0.0" or "[::]" ? "*" : address[..colon];
    var listener = new HttpListener();
    listener.Prefixes.Add($"http://{host}:{address[(colon + 1)..]}/");
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(async () =>
            {
                (int Status, byte[] Body) answer;
                try
                {
                    answer = handle(context.Request);
                }
                catch (Exception e) when (e is FormatException or IOException or ArgumentException)
                {
                    answer = (400, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = e.Message })));
                }

                context.Response.StatusCode = answer.Status;
                try
                {
                    await context.Response.OutputStream.WriteAsync(answer.Body);
                    context.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException or IOException)
                {
                    // The client went away.
                }
            });
        }
    });
}

(int, byte[]) HandleApi(HttpListenerRequest request)
{
    if (request.Url!.AbsolutePath != "/v3/paths/list")
    {
        return NotFound();
    }

    List<object> items;
    lock (paths)
    {
        items = paths.Values.Select(p => (object)new
        {
            name = p.Name,
            confName = p.Name,
            online = p.OnlineTime is not null,
            onlineTime = p.OnlineTime?.ToString("o", CultureInfo.InvariantCulture),
            inboundBytes = p.InboundBytes,
        }).ToList();
    }

    return (200, JsonSerializer.SerializeToUtf8Bytes(new { itemCount = items.Count, pageCount = 1, items }));
}

(int, byte[]) HandlePlayback(HttpListenerRequest request)
{
    var query = request.QueryString;
    var path = Find(query["path"]);
    if (path is null)
    {
        return NotFound();
    }

    var start = DateTimeOffset.Parse(query["start"]!, CultureInfo.InvariantCulture);
    switch (request.Url!.AbsolutePath)
    {
        case "/list":
            var listed = path.Segments(start, DateTimeOffset.Parse(query["end"]!, CultureInfo.InvariantCulture));
            return listed.Count == 0
                ? NotFound()
                : (200, JsonSerializer.SerializeToUtf8Bytes(listed.Select(s => new
                {
                    start = s.Start.ToString("o", CultureInfo.InvariantCulture),
                    duration = (s.End - s.Start).TotalSeconds,
                })));
        case "/get":
            var duration = TimeSpan.FromSeconds(double.Parse(query["duration"]!, CultureInfo.InvariantCulture));
            var segments = path.Segments(start, start + duration);
            if (segments.Count == 0)
            {
                return NotFound();
            }

            using (var body = new MemoryStream())
            {
                foreach (var segment in segments)
                {
                    using var file = new FileStream(segment.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    file.CopyTo(body);
                }

                return (200, body.ToArray());
            }
        default:
            return NotFound();
    }
}

static (int, byte[]) NotFound() => (404, Encoding.UTF8.GetBytes("{\"error\":\"not found\"}"));

/// <summary>The parts of the configuration file that this stand-in uses.</summary>
sealed record Config(string ApiAddress, string PlaybackAddress, string RecordPath, TimeSpan SegmentDuration,
    TimeSpan DeleteAfter, IReadOnlyDictionary<string, string> Sources)
{
    /// <summary>
    /// Reads the YAML as the library writes it: "key: value" lines, values single-quoted or plain,
    /// and a "paths:" map of path names to their "source".
    /// </summary>
    public static Config Read(string file)
    {
        var values = new Dictionary<string, string>();
        var sources = new Dictionary<string, string>();
        string? section = null;
        string? pathName = null;
        foreach (var line in File.ReadAllLines(file))
        {
            if (line.TrimStart().StartsWith('#') || !line.Contains(':'))
            {
                continue;
            }

            var indent = line.Length - line.TrimStart().Length;
            var key = line[..line.IndexOf(':')].Trim().TrimStart('-', ' ');
            var value = Unquote(line[(line.IndexOf(':') + 1)..].Trim());
            if (indent == 0)
            {
                section = key;
                values[key] = value;
            }
            else if (section == "pathDefaults" && indent == 2)
            {
                values[key] = value;
            }
            else if (section == "paths" && indent == 2)
            {
                pathName = key;
            }
            else if (section == "paths" && indent == 4 && key == "source" && pathName is not null)
            {
                sources[pathName] = value;
            }
        }

        return new Config(
            values.GetValueOrDefault("apiAddress", ":9997"),
            values.GetValueOrDefault("playbackAddress", ":9996"),
            values.GetValueOrDefault("recordPath", "./recordings/%path/%Y-%m-%d_%H-%M-%S-%f"),
            Duration(values.GetValueOrDefault("recordSegmentDuration", "1h")),
            Duration(values.GetValueOrDefault("recordDeleteAfter", "1d")),
            sources);
    }

    static string Unquote(string value) =>
        value.Length >= 2 && value[0] == '\'' && value[^1] == '\'' ? value[1..^1].Replace("''", "'") : value;

    /// <summary>Durations such as 90s, 15m, 1h or 1d; 0s turns deletion off.</summary>
    static TimeSpan Duration(string text)
    {
        var number = double.Parse(text[..^1], CultureInfo.InvariantCulture);
        return text[^1] switch
        {
            's' => TimeSpan.FromSeconds(number),
            'm' => TimeSpan.FromMinutes(number),
            'h' => TimeSpan.FromHours(number),
            'd' => TimeSpan.FromDays(number),
            _ => throw new FormatException($"Unknown duration {text}"),
        };
    }
}

sealed record Segment(string File, DateTimeOffset Start, DateTimeOffset End);

/// <summary>
/// One path: keeps a TCP connection to its source, tries again every few seconds while it cannot
/// have one, and writes what arrives into segment files.
/// </summary>
sealed class PathPuller
{
    static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    readonly CancellationTokenSource _stop = new();
    readonly string _directory;
    readonly string _nameFormat;

    public PathPuller(string name, string source, Config config)
    {
        Name = name;
        Source = source;
        Config = config;
        // The folder part of recordPath is fixed once %path is filled in; the file name carries
        // the time, with strftime-like tokens turned into a .NET date format.
        var pattern = config.RecordPath.Replace("%path", name);
        _directory = Path.GetDirectoryName(pattern)!;
        var format = new StringBuilder();
        var file = Path.GetFileName(pattern);
        for (var i = 0; i < file.Length; i++)
        {
            format.Append(file[i] == '%' && i + 1 < file.Length
                ? file[++i] switch
                {
                    'Y' => "yyyy", 'm' => "MM", 'd' => "dd", 'H' => "HH", 'M' => "mm", 'S' => "ss", 'f' => "ffffff",
                    var other => "'%" + other + "'",
                }
                : file[i] == '\'' ? "\\'" : "'" + file[i] + "'");
        }

        _nameFormat = format.ToString();
        _ = Task.Run(PullAsync);
    }

    public string Name { get; }

    public string Source { get; }

    public Config Config { get; set; }

    public DateTimeOffset? OnlineTime { get; private set; }

    public long InboundBytes { get; private set; }

    public void Stop() => _stop.Cancel();

    /// <summary>Segments overlapping the window, oldest first; each runs from the time in its name to its last write.</summary>
    public List<Segment> Segments(DateTimeOffset from, DateTimeOffset to)
    {
        if (!Directory.Exists(_directory))
        {
            return [];
        }

        return Directory.EnumerateFiles(_directory, "*.mp4")
            .Select(file => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), _nameFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var start)
                ? new Segment(file, new DateTimeOffset(start), new DateTimeOffset(File.GetLastWriteTime(file)))
                : null)
            .OfType<Segment>()
            .Where(s => s.Start < to && s.End > from)
            .OrderBy(s => s.Start)
            .ToList();
    }

    public void DeleteExpired()
    {
        if (Config.DeleteAfter <= TimeSpan.Zero)
        {
            return;
        }

        foreach (var segment in Segments(DateTimeOffset.MinValue, DateTimeOffset.MaxValue)
                     .Where(s => s.End < DateTimeOffset.Now - Config.DeleteAfter))
        {
            File.Delete(segment.File);
        }
    }

    async Task PullAsync()
    {
        var uri = new Uri(Source);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(uri.Host, uri.Port > 0 ? uri.Port : 554, _stop.Token);
                OnlineTime = DateTimeOffset.Now;
                Console.WriteLine($"path {Name}: online");
                await RecordAsync(client.GetStream());
            }
            catch (Exception e) when (e is SocketException or IOException or OperationCanceledException)
            {
            }

            if (OnlineTime is not null)
            {
                Console.WriteLine($"path {Name}: offline");
            }

            OnlineTime = null;
            try
            {
                await Task.Delay(RetryDelay, _stop.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    async Task RecordAsync(Stream source)
    {
        var buffer = new byte[65536];
        FileStream? segment = null;
        var segmentEnd = DateTimeOffset.MinValue;
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer, _stop.Token)) > 0)
            {
                var now = DateTimeOffset.Now;
                if (segment is null || now >= segmentEnd)
                {
                    if (segment is not null)
                    {
                        await segment.DisposeAsync();
                    }

                    Directory.CreateDirectory(_directory);
                    var file = Path.Combine(_directory, now.LocalDateTime.ToString(_nameFormat, CultureInfo.InvariantCulture) + ".mp4");
                    segment = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    segmentEnd = now + Config.SegmentDuration;
                }

                await segment.WriteAsync(buffer.AsMemory(0, read));
                await segment.FlushAsync();
                InboundBytes += read;
            }
        }
        finally
        {
            if (segment is not null)
            {
                await segment.DisposeAsync();
            }
        }
    }
}
