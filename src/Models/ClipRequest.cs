namespace RalteVex.Recordings.Models;

/// <summary>What to cut: the camera, the clip name, and when.</summary>
public sealed record ClipRequest
{
    /// <summary>Which camera's recordings to cut from.</summary>
    public required string CameraId { get; init; }

    /// <summary>
    /// Yours — unique per camera. The API uses this as the file name, so two calls with the same
    /// id overwrite each other; an ONVIF event's <c>CorrelationID</c>, a Home Assistant
    /// <c>context.id</c> or a download token is a good choice.
    /// </summary>
    public required string EventId { get; init; }

    /// <summary>When the event that triggered this happened, by the caller's clock.</summary>
    public required DateTimeOffset EventTime { get; init; }

    /// <summary>Human-readable detector name, e.g. "Object in Field" — joins lowercased into the file name.</summary>
    public string? Label { get; init; }

    /// <summary>Recording before <see cref="EventTime"/>; the service config's default when omitted.</summary>
    public TimeSpan? Before { get; init; }

    /// <summary>Recording after <see cref="EventTime"/>; the service config's default when omitted.</summary>
    public TimeSpan? After { get; init; }

    /// <summary>Overrides how consecutive events merge into one clip — see <see cref="ClipMetadata.GroupId"/>.</summary>
    public string? GroupId { get; init; }

    /// <summary>Passed through to <c>clip.json</c> untouched — the service never looks at it.</summary>
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}
