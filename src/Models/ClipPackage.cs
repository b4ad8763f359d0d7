using System;

namespace RalteVex.Recordings.Models;

/// <summary>
/// What the recorder knows about a day's worth of stored clips, without
/// opening any of them: how many there are, how much space they take and
/// the time span they cover.
/// </summary>
public sealed record ClipPackage
{
    /// <summary>The day the clips were recorded, as a store folder name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>How many clips the day holds.</summary>
    public int ClipCount { get; init; }

    /// <summary>Total size of the clips, in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>When the first event of the day was recorded.</summary>
    public DateTimeOffset? FirstEventTime { get; init; }

    /// <summary>When the last event of the day was recorded.</summary>
    public DateTimeOffset? LastEventTime { get; init; }
}
