using System;

namespace RalteVex.Recordings.Models;

/// <summary>
/// A clip that has been registered with the recorder and is awaiting
/// (or has just finished) collection. The job carries everything the
/// service needs to cut the clip out of the footage that flows by.
/// </summary>
/// <remarks>
/// All time bookkeeping uses <see cref="DateTimeOffset"/>, so no point in
/// time depends on the local time zone of the machine handling the clip.
/// </remarks>
public sealed record ClipJob
{
    /// <summary>
    /// Left unset, this is Guid.Empty. Because record equality compares every property, two jobs
    /// with the same Id but different Attempts or LastError are not equal.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>The request that registered this clip.</summary>
    public ClipRequest Request { get; init; } = new() { CameraId = string.Empty, EventId = string.Empty, EventTime = default };

    /// <summary>When the clip starts.</summary>
    public DateTimeOffset Start { get; init; }

    /// <summary>Length of the clip to collect.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// The instant the service targets collecting the clip for.
    /// </summary>
    public DateTimeOffset DueAt { get; init; }

    /// <summary>
    /// Path of the finished clip, relative to the output directory.
    /// Empty until the job has been executed.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>How many times collecting this clip has been attempted.</summary>
    public int Attempts { get; init; }

    /// <summary>The last problem collecting this clip ran into, if any.</summary>
    public string LastError { get; init; } = string.Empty;

    /// <summary>The instant the clip is over.</summary>
    public DateTimeOffset End => Start + Duration;
}
