namespace RalteVex.Recordings.Infrastructure;

internal interface ILinuxSystem
{
    bool IsLinux { get; }

    Task<string> GetMachineAsync(CancellationToken cancellationToken);

    Task<LinuxIdentity> GetIdentityAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Throws RecordingsException if the directory still cannot be written, even after sudo.
    /// </summary>
    Task EnsureWritableDirectoryAsync(string path, LinuxIdentity owner, CancellationToken cancellationToken);

    /// <summary>
    /// The file is copied as root:root with the given octal mode, for example "644".
    /// </summary>
    Task InstallRootFileAsync(string sourcePath, string targetPath, string mode, CancellationToken cancellationToken);

    Task<bool> IsServiceActiveAsync(string serviceName, CancellationToken cancellationToken);

    /// <summary>
    /// Runs through sudo -n with a one-minute timeout; a failure throws.
    /// </summary>
    Task SystemctlAsync(CancellationToken cancellationToken, params string[] arguments);

    /// <summary>
    /// Returns lsblk's raw JSON text.
    /// </summary>
    Task<string> ListBlockDevicesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Mounts <paramref name="device"/> at <paramref name="mountPoint"/>, creating the mount point when it does not exist.
    /// A missing or unknown <paramref name="fileSystemType"/> leaves the mount to the kernel's auto-detection.
    /// </summary>
    Task MountAsync(string device, string mountPoint, string? fileSystemType, LinuxIdentity owner, CancellationToken cancellationToken);

    /// <summary>
    /// Compares against /proc/mounts after normalising the path, so a path below a mount point does
    /// not count.
    /// </summary>
    bool IsMountPoint(string path);

    /// <summary>
    /// Bytes used and bytes that unprivileged writers may still consume, of the filesystem holding <paramref name="path"/>.
    /// </summary>
    DiskUsage GetDiskUsage(string path);
}
