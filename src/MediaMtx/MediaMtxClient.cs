/*
 * Wraps MediaMTX's local control API and playback server: GetPathsAsync reads path status,
 * ListSpansAsync reads recorded spans for a time range, and DownloadAsync streams an MP4 excerpt
 * into a caller's stream. The constructor resolves both base URIs once from the configured listen
 * addresses. Ordinary requests go through the Local client and downloads through the Download
 * client. The static parsers accept missing or mistyped fields by falling back between alternative
 * property names, and return empty lists when the expected JSON shape is absent.
 */
using System.Globalization;
using System.Text.Json;
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.Models;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.MediaMtx;

/// <summary>
/// Talks to the MediaMTX control API and playback server over their local HTTP
/// listeners. Shared for stats, timeline spans and playback downloads.
/// </summary>
internal sealed class MediaMtxClient : IMediaMtxClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only for playback downloads, which are read with ResponseHeadersRead and can run long.
    /// </summary>
    private readonly HttpClient _downloadClient;
    private readonly Uri _apiBase;
    private readonly Uri _playbackBase;

    public MediaMtxClient(RecordingsHttpClients httpClients, IOptions<RecordingsOptions> options)
    {
        _httpClient = httpClients.Local;
        _downloadClient = httpClients.Download;
        // LocalBaseUri always ends in "/", so relative paths such as "v3/paths/list" are appended
        // to the base instead of replacing its last segment.
        _apiBase = LocalBaseUri(options.Value.ApiAddress);
        _playbackBase = LocalBaseUri(options.Value.PlaybackAddress);
    }

    public async Task<IReadOnlyList<MediaMtxPathInfo>> GetPathsAsync(CancellationToken cancellationToken)
    {
        // Requests a single page of up to 1000 items; no further pages are fetched.
        using var response = await _httpClient
            .GetAsync(new Uri(_apiBase, "v3/paths/list?itemsPerPage=1000"), cancellationToken)
            .ConfigureAwait(false);
        // Failures here surface as HttpRequestException, while the playback calls throw
        // RecordingsException with the server's body.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return ParsePaths(document.RootElement);
    }

    public async Task<IReadOnlyList<RecordedSpan>> ListSpansAsync(
        string pathName, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // Both bounds are sent as UTC with milliseconds via FormatTime, then escaped, as is the
        // path name.
        var url = new Uri(_playbackBase,
            $"list?path={Uri.EscapeDataString(pathName)}&start={Uri.EscapeDataString(FormatTime(from))}&end={Uri.EscapeDataString(FormatTime(to))}");

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // No recordings exist for the range (or not yet) - an empty timeline, not a failure.
            return Array.Empty<RecordedSpan>();
        }
        await EnsureSuccessAsync(response, "list", cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return ParseSpans(document.RootElement);
    }

    public async Task DownloadAsync(
        string pathName, DateTimeOffset start, TimeSpan duration, Stream destination, CancellationToken cancellationToken)
    {
        // Invariant culture keeps a dot separator: 90.5 s gives "90.5", 60 s gives "60", and
        // 1.23456 s gives "1.235".
        var durationText = duration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        var url = new Uri(_playbackBase,
            $"get?path={Uri.EscapeDataString(pathName)}&start={Uri.EscapeDataString(FormatTime(start))}&duration={durationText}&format=mp4");

        // ResponseHeadersRead returns once headers arrive, so the body is copied straight into
        // destination rather than buffered first; destination is left open for the caller.
        using var response = await _downloadClient
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, "get", cancellationToken).ConfigureAwait(false);

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    internal static IReadOnlyList<MediaMtxPathInfo> ParsePaths(JsonElement root)
    {
        var result = new List<MediaMtxPathInfo>();
        // A missing or non-array "items" yields an empty list rather than an error.
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in items.EnumerateArray())
        {
            // Each field tries the newer property name and then the older one; Online ends as
            // false when neither is a JSON boolean.
            var online = GetBool(item, "online") ?? GetBool(item, "ready") ?? false;
            var onlineTime = GetTime(item, "onlineTime") ?? GetTime(item, "readyTime");
            result.Add(new MediaMtxPathInfo(
                Name: GetString(item, "confName") ?? GetString(item, "name") ?? string.Empty,
                Online: online,
                OnlineTime: onlineTime,
                InboundBytes: GetLong(item, "inboundBytes") ?? GetLong(item, "bytesReceived") ?? 0,
                FramesInError: GetLong(item, "inboundFramesInError") ?? 0));
        }

        return result;
    }

    internal static IReadOnlyList<RecordedSpan> ParseSpans(JsonElement root)
    {
        var result = new List<RecordedSpan>();
        if (root.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in root.EnumerateArray())
        {
            var start = GetTime(item, "start");
            // A span still being written has no closing duration yet - it is omitted,
            // the next refresh picks it up.
            if (start is not null && item.TryGetProperty("duration", out var duration) &&
                duration.ValueKind == JsonValueKind.Number)
            {
                result.Add(new RecordedSpan(start.Value, TimeSpan.FromSeconds(duration.GetDouble())));
            }
        }

        // Spans are sorted by Start, so callers get chronological order whatever order the server
        // used.
        return result.OrderBy(span => span.Start).ToList();
    }

    /// <summary>
    /// Converts to UTC first, so 14:00 at offset +02:00 is sent as 12:00:00.000Z.
    /// </summary>
    internal static string FormatTime(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// '0.0.0.0:8886' describes where the process listens (all interfaces); the
    /// local control API must be reached on loopback.
    /// </summary>
    internal static Uri LocalBaseUri(string listenAddress)
    {
        // LastIndexOf picks the port colon even in "[::1]:9996". A value without a colon becomes
        // the port with an empty host. ":9996" has its colon at index 0, which also leaves the
        // host empty.
        var colon = listenAddress.LastIndexOf(':');
        var host = colon > 0 ? listenAddress[..colon] : string.Empty;
        var port = colon >= 0 ? listenAddress[(colon + 1)..] : listenAddress;

        if (host is "" or "0.0.0.0" or "[::]")
        {
            host = "127.0.0.1";
        }

        return new Uri($"http://{host}:{port}/");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The trimmed response body goes into the exception message, along with the operation name
        // and status code.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new RecordingsException(
            $"MediaMTX playback {operation} answered HTTP {(int)response.StatusCode}: {body.Trim()}");
    }

    private static string? GetString(JsonElement item, string name) =>
        item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private static bool? GetBool(JsonElement item, string name)
    {
        // Only true JSON booleans count; a string such as "true" gives null, so the caller's
        // fallback applies.
        if (!item.TryGetProperty(name, out var element) ||
            element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return element.GetBoolean();
    }

    private static long? GetLong(JsonElement item, string name) =>
        item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value)
            ? value
            : null;

    private static DateTimeOffset? GetTime(JsonElement item, string name)
    {
        // DateTimeStyles.None keeps any offset given in the text; unparseable or non-string values
        // give null.
        var text = GetString(item, name);
        return text is not null && DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;
    }
}
