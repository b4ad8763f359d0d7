namespace RalteVex.Recordings.Models;

/// <summary>
/// The record that goes with a <c>.mp4</c> as <c>.json</c>, so a clip found years later can
/// still be attributed — and is the service's whole memory of it, since the table of clips is
/// deliberately not a database.
/// </summary>
public sealed record ClipMetadata
{
    /// <summary>The camera's id as sent in <see cref="ClipRequest.CameraId"/>.</summary>
    public string CameraId { get; init; } = string.Empty;

    /// <summary>The caller's id as sent in <see cref="ClipRequest.EventId"/>.</summary>
    public string EventId { get; init; } = string.Empty;

    /// <summary>The label the events carried, as the first of them sent it.</summary>
    public string? Label { get; init; }

    /// <summary>The correlation key — <see cref="ClipRequest.GroupId"/> if given, otherwise the lowercased <see cref="Label"/>.</summary>
    public string GroupId { get; init; } = string.Empty;

    /// <summary>The caller's clock — NVR time for ONVIF <c>UtcTime</c>, HA event <c>time_fired</c>.</summary>
    public DateTimeOffset EventTime { get; init; }

    /// <summary>
    /// The same instant translated into the Raspberry's own zone. Kept explicit rather than
    /// left to <c>ToLocalTime()</c> so that the UTC-versus-NVR question is visible in one
    /// place, whichever the caller sent.
    /// </summary>
    public DateTimeOffset EventTimeLocal { get; init; }

    /// <summary><see cref="EventTime"/> minus the clip's <c>before_seconds</c> — the requested window.</summary>
    public DateTimeOffset ClipStart { get; init; }

    /// <summary><see cref="EventTime"/> plus the clip's <c>after_seconds</c> — the requested window.</summary>
    public DateTimeOffset ClipEnd { get; init; }

    /// <summary>First moment the archived material covers.</summary>
    public DateTimeOffset RecordedStart { get; init; }

    /// <summary>Last moment the archived material covers.</summary>
    public DateTimeOffset RecordedEnd { get; init; }

    /// <summary>Length of the written file: <see cref="RecordedEnd"/> minus <see cref="RecordedStart"/>.</summary>
    public double RecordedSeconds { get; init; }

    /// <summary>How the clip came out.</summary>
    public ClipOutcome Outcome { get; init; }

    /// <summary>Everything the caller sent that <see cref="ClipRequest"/> does not name.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}
