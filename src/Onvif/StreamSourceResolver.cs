using Microsoft.Extensions.Logging;
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.Onvif;

/// <summary>Which stream a source yielded — handy for the log line, since "which one" is the
/// whole point of this class.</summary>
internal sealed record ResolvedStream(string SourceUrl, string? Description);

/// <summary>
/// Turns a <see cref="RecordingCameraDefinition"/> — ONVIF discovery data, or a hand-typed
/// rtsp:// URL — into the URL ffmpeg is about to record.
/// </summary>
internal sealed class StreamSourceResolver : IStreamSourceResolver
{
    private readonly IOnvifClientFactory _onvifClientFactory;
    private readonly ILogger<StreamSourceResolver> _logger;

    public StreamSourceResolver(IOnvifClientFactory onvifClientFactory, ILogger<StreamSourceResolver> logger)
    {
        _onvifClientFactory = onvifClientFactory;
        _logger = logger;
    }

    public async Task<ResolvedStream> ResolveAsync(RecordingCameraDefinition camera, CancellationToken cancellationToken)
    {
        // An RTSP URL is already a stream — unless a quality was set, which means the user
        // wants ONVIF to rewrite an encoder and so needs the profile that points at it.
        if (camera.RtspUrl is not null && !camera.Quality.HasEncoderSettings)
        {
            return new ResolvedStream(RtspUrls.WithCredentials(camera.RtspUrl, camera.Username, camera.Password), null);
        }

        // Reached only when there is no RTSP URL or encoder settings must be applied, both of
        // which need the ONVIF client.
        using var client = _onvifClientFactory.Create(camera.Host, camera.Username, camera.Password);

        var profiles = await client.GetProfilesAsync(cancellationToken);
        var profile = SelectProfile(profiles, camera.Quality)
            ?? throw new RecordingsException(
                $"Camera {camera.Id} has no ONVIF profile '{camera.Quality.ProfileToken}' (has: {string.Join(", ", profiles.Select(x => x.Token))})");

        // Encoder settings are camera-wide: changing the recording also changes the live view.
        // A second rate/size only comes from a second encoder, which cameras expose as a
        // separate profile.
        if (camera.Quality.HasEncoderSettings)
        {
            profile = await ApplyEncoderAsync(client, camera, profile, cancellationToken);
        }

        // An explicit RTSP URL still names the encoder — profile, resolution — so it can be
        // fixed up above, but it has no URI of its own to fetch.
        var sourceUrl = camera.RtspUrl ?? await client.GetStreamUriAsync(profile.Token, cancellationToken);
        // A profile without a video encoder is described by its token alone.
        var description = profile.VideoEncoder is null ? profile.Token : $"{profile.Token}: {profile.VideoEncoder}";
        return new ResolvedStream(RtspUrls.WithCredentials(sourceUrl, camera.Username, camera.Password), description);
    }

    /// <summary>
    /// The profile out of <paramref name="profiles"/> that a recording should come from.
    /// The profile list comes back in the camera's order and that is not a ranking — on a
    /// Videotec the first profile has no video encoder, so taking it by default records audio
    /// and a black picture.
    /// </summary>
    internal static OnvifProfile? SelectProfile(IReadOnlyList<OnvifProfile> profiles, RecordingQuality quality)
    {
        if (quality.ProfileToken is not null)
        {
            return profiles.FirstOrDefault(x => string.Equals(x.Token, quality.ProfileToken, StringComparison.OrdinalIgnoreCase));
        }

        // Video profiles only, largest picture first, so index 0 is the main stream and the last
        // is the smallest.
        var streams = profiles.Where(x => x.VideoEncoder is not null).OrderByDescending(x => x.Pixels).ToList();
        if (streams.Count == 0)
        {
            // With no video encoder anywhere, the first profile is the only thing left to return;
            // null only when the camera lists no profiles at all.
            return profiles.FirstOrDefault();
        }

        return quality.Stream switch
        {
            RecordingStream.Sub => streams.ElementAtOrDefault(1) ?? streams[0],
            RecordingStream.Lowest => streams[^1],
            _ => streams[0],
        };
    }

    /// <summary>
    /// Sets the profile's encoder to the requested quality, and fails if the requested
    /// resolution is not among those the camera offers.
    /// </summary>
    private async Task<OnvifProfile> ApplyEncoderAsync(IOnvifClient client, RecordingCameraDefinition camera, OnvifProfile profile, CancellationToken cancellationToken)
    {
        var encoder = profile.VideoEncoder
            ?? throw new RecordingsException($"Camera {camera.Id} profile {profile.Token} has no video encoder to configure");
        var quality = camera.Quality;

        // Cheaper to check against the camera's own list than to let it answer a fault —
        // and a Videotec would answer `wrong H.264 resolution` with nothing to go on.
        if (quality.Width is { } width && (width != encoder.Width || quality.Height != encoder.Height))
        {
            var resolutions = await client.GetResolutionsAsync(encoder.Token, profile.Token, cancellationToken);
            // An empty list means the camera gave no answer to check against, so the requested
            // size is sent anyway.
            if (resolutions.Count > 0 && !resolutions.Contains(new OnvifResolution(width, quality.Height.Value)))
            {
                throw new RecordingsException(
                    $"Camera {camera.Id} profile {profile.Token} cannot do {quality.Width}x{quality.Height} (can: {string.Join(", ", resolutions)})");
            }
        }

        var configuration = OnvifClient.WithEncoderValues(encoder, quality);
        // A null configuration leaves the encoder untouched, so nothing is sent or logged and the
        // profile is returned as read.
        if (configuration is null)
        {
            return profile;
        }

        await client.SetVideoEncoderAsync(configuration, cancellationToken);
        _logger.LogInformation(
            "Camera {CameraId}: encoder of {Profile} changed from {Before} to {Quality}", camera.Id, profile.Token, encoder, quality);

        // The same profile, re-read — the caller only needs its name and encoder.
        return (await client.GetProfilesAsync(cancellationToken)).FirstOrDefault(x => x.Token == profile.Token) ?? profile;
    }
}

/// <summary>
/// Sticks credentials into an RTSP URL's authority, for the ffmpeg arguments and nowhere else.
/// </summary>
internal static class RtspUrls
{
    /// <summary>
    /// <paramref name="url"/>, but with the camera's credentials in the authority, which is
    /// how ffmpeg gets to authenticate against the camera. A URL that already carries its own
    /// credentials is left alone.
    /// </summary>
    public static string WithCredentials(string url, string? username, string? password)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (username is null || scheme < 0)
        {
            return url;
        }

        var rest = url[(scheme + 3)..];
        // Only the authority is checked for '@', so an '@' later in a path or query does not count
        // as credentials; with no '/', '?' or '#' the whole rest is the authority.
        var separator = rest.IndexOfAny(['/', '?', '#']);
        var authority = separator < 0 ? rest : rest[..separator];
        if (authority.Contains('@'))
        {
            return url;
        }

        // Both parts are percent-escaped so a ':' or '@' inside a password cannot split the
        // authority; a null password gives "user@" with no colon.
        var value = Uri.EscapeDataString(username) + (password is null ? string.Empty : ":" + Uri.EscapeDataString(password));
        return url[..(scheme + 3)] + value + "@" + rest;
    }

    /// <summary>
    /// <paramref name="url"/> with any credentials taken out of it, for logging only — a
    /// log line built straight off the configured URL is how a password ends up somewhere
    /// searchable.
    /// </summary>
    public static string Redact(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        var at = url.IndexOf('@');
        var path = scheme < 0 ? -1 : url.IndexOf('/', scheme + 3);
        // An '@' before the scheme or after the first path slash is not userinfo, so the URL is
        // returned unchanged rather than cut at the wrong place.
        if (scheme < 0 || at <= scheme || (path >= 0 && at >= path))
        {
            return url;
        }

        return url[..(scheme + 3)] + url[(at + 1)..];
    }
}
