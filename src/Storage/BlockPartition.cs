namespace RalteVex.Recordings.Storage;

/// <summary>
/// A block device that carries a file system, as reported by <c>lsblk</c>.
/// </summary>
internal sealed record BlockPartition(string Device, string? FileSystem, string? Label, string? MountPoint, long Size, bool IsUsb);
