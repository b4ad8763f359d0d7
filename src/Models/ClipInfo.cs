namespace RalteVex.Recordings.Models;

/// <summary>
/// One stored clip as the recorder knows it: where it lives, how big it
/// is and what the event describes.
/// </summary>
public sealed record ClipInfo
{
    /// <summary>Path of the clip relative to the store root.</summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>The package (day folder) the clip belongs to.</summary>
    public string Package { get; init; } = string.Empty;

    /// <summary>Size of the clip in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>The metadata describing the clip's event.</summary>
    public ClipMetadata Metadata { get; init; } = new();
}
