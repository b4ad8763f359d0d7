using System.Globalization;
using System.Text;
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.MediaMtx;

/// <summary>
/// Builds the MediaMTX configuration and the systemd unit that runs it.
/// </summary>
internal static class MediaMtxConfiguration
{
    public const string RecordingsFolder = "recordings";
    public const string ClipsFolder = "clips";

    /// <summary>Segment file name pattern - MediaMTX 1.18 has no timeDateFormat to choose it.</summary>
    public const string SegmentNamePattern = "%Y-%m-%d_%H-%M-%S-%f";

    public static string BuildConfig(
        RecordingsOptions options,
        string storageRoot,
        IEnumerable<MediaMtxSource> sources)
    {
        // TrimEnd avoids a double slash: root "/mnt/store/" gives
        // "/mnt/store/recordings/%path/..." with %path left for MediaMTX to fill per path.
        var recordPath = $"{storageRoot.TrimEnd('/')}/{RecordingsFolder}/%path/{SegmentNamePattern}";

        var builder = new StringBuilder();
        builder.AppendLine("# Written by RalteVex.Recordings - manual changes are overwritten.");
        builder.AppendLine("logLevel: info");
        builder.AppendLine("logDestinations: [stdout]");

        builder.AppendLine($"api: true");
        builder.AppendLine($"apiAddress: {Quote(options.ApiAddress)}");
        builder.AppendLine("metrics: false");
        builder.AppendLine("pprof: false");

        builder.AppendLine($"playback: true");
        builder.AppendLine($"playbackAddress: {Quote(options.PlaybackAddress)}");

        builder.AppendLine("rtsp: true");
        builder.AppendLine("rtspTransports: [tcp]");
        builder.AppendLine($"rtspAddress: {Quote(options.RtspAddress)}");
        builder.AppendLine("rtmp: false");
        builder.AppendLine("hls: false");
        builder.AppendLine("webrtc: false");
        builder.AppendLine("srt: false");

        // Everyone may read and play back (the viewer proxy and the playback
        // listener need no credentials), but configuration stays local. This
        // rule set reproduces MediaMTX internal defaults; a final admin-only
        // rule would override them, because the first matching rule wins.
        builder.AppendLine("authMethod: internal");
        builder.AppendLine("authInternalUsers:");
        builder.AppendLine("  - user: any");
        builder.AppendLine("    pass:");
        builder.AppendLine("    ips: []");
        builder.AppendLine("    permissions:");
        builder.AppendLine("      - action: read");
        builder.AppendLine("      - action: playback");
        builder.AppendLine("  - user: any");
        builder.AppendLine("    pass:");
        builder.AppendLine("    ips: ['127.0.0.1', '::1']");
        builder.AppendLine("    permissions:");
        builder.AppendLine("      - action: api");

        builder.AppendLine("pathDefaults:");
        builder.AppendLine("  sourceOnDemand: false");
        builder.AppendLine("  rtspTransport: tcp");
        builder.AppendLine("  record: true");
        builder.AppendLine($"  recordPath: {Quote(recordPath)}");
        builder.AppendLine("  recordFormat: fmp4");
        // Every duration goes through Duration, which keeps sub-second values to the millisecond.
        builder.AppendLine($"  recordPartDuration: {Duration(options.PartDuration)}");
        builder.AppendLine($"  recordSegmentDuration: {Duration(options.SegmentDuration)}");
        builder.AppendLine($"  recordDeleteAfter: {Duration(options.RecordingRetention)}");

        // Ordinal sort makes the output identical for the same set of sources in any input order.
        var sourceList = sources.OrderBy(source => source.PathName, StringComparer.Ordinal).ToList();
        if (sourceList.Count == 0)
        {
            // A bare "paths:" would read as null in YAML; "{}" is an explicit empty map.
            builder.AppendLine("paths: {}");
        }
        else
        {
            builder.AppendLine("paths:");
            foreach (var source in sourceList)
            {
                builder.AppendLine($"  {source.PathName}:");
                builder.AppendLine($"    source: {Quote(source.SourceUrl)}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The unit runs the bundled binary directly, so no runtime lands on the host.
    /// Unbounded retry: manual stop/restart loops starve the MediaMTX playback
    /// server of CPU while it handles downloads.
    /// </summary>
    public static string BuildSystemdUnit(
        RecordingsOptions options,
        string binaryPath,
        string configPath,
        LinuxIdentity identity,
        string? mountPoint)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Written by RalteVex.Recordings - manual changes are overwritten.");
        builder.AppendLine("[Unit]");
        builder.AppendLine("Description=RalteVex.Recordings camera recorder (MediaMTX)");
        builder.AppendLine("After=network-online.target");
        builder.AppendLine("Wants=network-online.target");
        // StartLimitIntervalSec=0 turns off systemd's start rate limit, so Restart=always keeps
        // retrying every 10 seconds without ever giving up.
        builder.AppendLine("StartLimitIntervalSec=0");
        builder.AppendLine();
        builder.AppendLine("[Service]");
        builder.AppendLine($"User={identity.User}");
        builder.AppendLine($"Group={identity.Group}");
        // mountpoint exits non-zero when the folder is not a mount point, which fails the start;
        // the restart cycle then retries until the mount is back.
        if (mountPoint is not null)
        {
            // Stop recording into the host disk if the storage array is gone.
            builder.AppendLine($"ExecStartPre=/bin/sh -c 'mountpoint -q \"{mountPoint}\"'");
        }
        builder.AppendLine($"ExecStart={binaryPath} {configPath}");
        builder.AppendLine("Restart=always");
        builder.AppendLine("RestartSec=10");
        builder.AppendLine("TimeoutStopSec=15");
        builder.AppendLine("Nice=10");
        builder.AppendLine("IOSchedulingClass=best-effort");
        builder.AppendLine("IOSchedulingPriority=7");
        builder.AppendLine("MemoryMax=300M");
        builder.AppendLine("NoNewPrivileges=yes");
        builder.AppendLine();
        builder.AppendLine("[Install]");
        builder.AppendLine("WantedBy=multi-user.target");
        return builder.ToString();
    }

    /// <summary>
    /// Wall-clock start of a segment, parsed from its file name and interpreted in
    /// the recorder's own time zone. Null for anything that does not match.
    /// </summary>
    internal static DateTimeOffset? SegmentStart(string? fileNameWithoutExtension, TimeZoneInfo timeZone)
    {
        // This format must stay in step with SegmentNamePattern: %f is matched by exactly six
        // fractional digits, so a name ending _08-15-30-123456 parses and anything else returns
        // null.
        if (fileNameWithoutExtension is null || !DateTime.TryParseExact(
                fileNameWithoutExtension,
                "yyyy-MM-dd_HH-mm-ss-ffffff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var localTime))
        {
            return null;
        }

        // The offset is the zone's offset at that local time, so segments on either side of a
        // daylight-saving change get different offsets.
        return new DateTimeOffset(localTime, timeZone.GetUtcOffset(localTime));
    }

    internal static string Quote(string value)
    {
        // YAML single-quoted style: an embedded quote is doubled, so it's becomes 'it''s', and no
        // other escaping applies.
        return "'" + value.Replace("'", "''") + "'";
    }

    internal static string Duration(TimeSpan value) =>
        string.Create(CultureInfo.InvariantCulture, $"{Math.Max(0, Math.Round(value.TotalSeconds, 3))}s");
}
