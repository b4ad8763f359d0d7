using RalteVex.Recordings.MediaMtx;

namespace RalteVex.Recordings.Storage;

/// <summary>
/// Where recordings are written: the USB stick when one is used, the device's own storage
/// directory otherwise.
/// </summary>
internal sealed record StorageLocation(string Root, string? MountPoint)
{
    /// <summary>
    /// Both directories hang off the root, so switching between USB and device storage moves
    /// recordings and clips together.
    /// </summary>
    public string RecordingsDirectory => Path.Combine(Root, MediaMtxConfiguration.RecordingsFolder);

    public string ClipsDirectory => Path.Combine(Root, MediaMtxConfiguration.ClipsFolder);
}
