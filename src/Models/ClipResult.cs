using System;

namespace RalteVex.Recordings.Models;

/// <summary>
/// The outcome of trying to collect a single <see cref="ClipJob"/>.
/// </summary>
public sealed record ClipResult
{
    /// <summary>The job this result belongs to.</summary>
    public ClipJob Job { get; init; } = new();

    /// <summary>Did the clip make it to disk?</summary>
    public ClipOutcome Outcome { get; init; }

    /// <summary>
    /// Path of the finished clip, relative to the output directory.
    /// Only meaningful when <see cref="Outcome"/> is
    /// <see cref="ClipOutcome.Completed"/>.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// Path of the metadata file next to the clip.
    /// Empty if nothing was collected.
    /// </summary>
    public string MetadataPath { get; init; } = string.Empty;

    /// <summary>
    /// How long it took to record the clip. Empty if nothing was collected.
    /// </summary>
    public TimeSpan Recorded { get; init; }

    /// <summary>Size of the finished clip in bytes. Zero unless it succeeded.</summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// The problem that kept the clip from being collected, if any. Empty
    /// on success.
    /// </summary>
    public string Error { get; init; } = string.Empty;
}
