using System.Globalization;
using System.Linq;
using System.Text;
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.Infrastructure;

/// <summary>
/// <para>All Linux-host chores (lsblk, mkdir, mount, systemctl, ...), executed non-interactively with short timeouts and
/// translated into <see cref="RecordingsException"/> for real program errors. Nothing in Recordings ever waits for an
/// interactive password prompt: writes that need root go through <c>sudo -n</c>, which fails fast instead of hanging.</para>
/// <para>An FAT32/exFAT/NTFS filesystem has no Unix ownership, only the <c>uid</c>/<c>gid</c> the mount attributes
/// everything to, so such storage is mounted with the owner's ids and <c>umask=022</c> to make it writable.</para>
/// </summary>
internal sealed class LinuxSystem(ICommandRunner commandRunner) : ILinuxSystem
{
    /// <summary>
    /// Plain commands and sudo calls are capped at 15 seconds so a hung tool fails fast instead of
    /// stalling the caller.
    /// </summary>
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// systemctl gets a minute because starting or stopping a unit can legitimately take longer
    /// than a query.
    /// </summary>
    private static readonly TimeSpan SystemctlTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Filesystems without Unix ownership, matched case-insensitively against the type that lsblk
    /// reports.
    /// </summary>
    private static readonly HashSet<string> ForeignFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "vfat",
        "exfat",
        "ntfs",
        "ntfs3",
        "msdos",
    };

    public bool IsLinux => OperatingSystem.IsLinux();

    public async Task<string> GetMachineAsync(CancellationToken cancellationToken)
    {
        return (await RunCheckedAsync("uname", ["-m"], ShortTimeout, cancellationToken)).Trim();
    }

    public async Task<LinuxIdentity> GetIdentityAsync(CancellationToken cancellationToken)
    {
        var user = (await RunCheckedAsync("id", ["-un"], ShortTimeout, cancellationToken)).Trim();
        var group = (await RunCheckedAsync("id", ["-gn"], ShortTimeout, cancellationToken)).Trim();
        // The numeric ids are parsed with the invariant culture so that the host locale cannot
        // change how digits are read.
        var uid = int.Parse((await RunCheckedAsync("id", ["-u"], ShortTimeout, cancellationToken)).Trim(), CultureInfo.InvariantCulture);
        var gid = int.Parse((await RunCheckedAsync("id", ["-g"], ShortTimeout, cancellationToken)).Trim(), CultureInfo.InvariantCulture);
        return new LinuxIdentity(user, group, uid, gid);
    }

    /// <summary>
    /// Tries cheap checks first and escalates to sudo only when the current user cannot create or
    /// write the directory; it throws if the directory is still unwritable afterwards.
    /// </summary>
    public async Task EnsureWritableDirectoryAsync(string path, LinuxIdentity owner, CancellationToken cancellationToken)
    {
        // Writability is proven by writing a probe file, not by reading permission bits, which
        // also covers read-only mounts and ACLs.
        if (IsWritableDirectory(path)) return;

        try
        {
            Directory.CreateDirectory(path);
            if (IsWritableDirectory(path)) return;
        }
        catch (UnauthorizedAccessException)
        {
            // fall through to sudo
        }

        // install -d creates the directory with mode 755 owned by the owner, so later writes need
        // no sudo.
        await SudoAsync(cancellationToken, ShortTimeout, "install", "-d", "-m", "755", "-o", owner.User, "-g", owner.Group, path);
        if (!IsWritableDirectory(path))
        {
            throw new RecordingsException($"Directory {path} is still not writable for {owner.User}");
        }
    }

    public Task InstallRootFileAsync(string sourcePath, string targetPath, string mode, CancellationToken cancellationToken)
    {
        return SudoAsync(cancellationToken, ShortTimeout, "install", "-m", mode, "-o", "root", "-g", "root", sourcePath, targetPath);
    }

    public async Task<bool> IsServiceActiveAsync(string serviceName, CancellationToken cancellationToken)
    {
        // The output is not checked: a nonzero exit only means "not active", not an error.
        var result = await commandRunner.RunAsync("systemctl", ["is-active", "--quiet", serviceName], ShortTimeout, cancellationToken);
        return result.Succeeded;
    }

    public Task SystemctlAsync(CancellationToken cancellationToken, params string[] arguments)
    {
        return SudoAsync(cancellationToken, SystemctlTimeout, ["systemctl", .. arguments]);
    }

    public Task<string> ListBlockDevicesAsync(CancellationToken cancellationToken)
    {
        // The call asks for JSON output, with sizes in bytes rather than human-readable units like
        // "1.5G".
        return RunCheckedAsync("lsblk", ["-J", "-b", "-o", "NAME,PATH,TRAN,TYPE,FSTYPE,MOUNTPOINT,LABEL,UUID,SIZE"], ShortTimeout, cancellationToken);
    }

    public async Task MountAsync(string device, string mountPoint, string? fileSystemType, LinuxIdentity owner, CancellationToken cancellationToken)
    {
        await SudoAsync(cancellationToken, ShortTimeout, "mkdir", "-p", mountPoint);
        // FAT, exFAT and NTFS have no Unix ownership: the uid/gid options attribute every file to the owner and
        // umask=022 keeps the owner's write bit; other filesystems are mounted with noatime alone.
        if (fileSystemType is not null && ForeignFileSystems.Contains(fileSystemType))
        {
            var ownership = string.Create(CultureInfo.InvariantCulture, $"uid={owner.Uid},gid={owner.Gid},umask=022,noatime");
            // Mounting can take minutes while a large or dirty volume is checked, so it gets a
            // longer timeout.
            await SudoAsync(cancellationToken, TimeSpan.FromMinutes(2), "mount", "-o", ownership, device, mountPoint);
        }
        else
        {
            await SudoAsync(cancellationToken, TimeSpan.FromMinutes(2), "mount", "-o", "noatime", device, mountPoint);
        }
    }

    public bool IsMountPoint(string path)
    {
        // A trailing separator is dropped so that "/mnt/x/" matches "/mnt/x" as written in
        // /proc/mounts.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        foreach (var line in File.ReadLines("/proc/mounts"))
        {
            // Fields are space-separated; spaces inside paths are octal-escaped, so splitting on a
            // space is safe for the path field.
            var fields = line.Split(' ');
            if (fields.Length > 1 && DecodeMountPath(fields[1]) == normalized) return true;
        }

        return false;
    }

    public DiskUsage GetDiskUsage(string path)
    {
        var drive = new DriveInfo(path);
        // Used bytes are total minus all free space, while the second value counts only space
        // available to this user; reserved root blocks fall in neither.
        return new DiskUsage(drive.TotalSize - drive.TotalFreeSpace, drive.AvailableFreeSpace);
    }

    /// <summary>
    /// The kernel escapes spaces, tabs, newlines and backslashes as three-digit octal codes in <c>/proc/mounts</c>;
    /// anything else (malformed escape) is left alone.
    /// </summary>
    internal static string DecodeMountPath(string field)
    {
        // Fast path: most mount paths contain no escapes.
        if (!field.Contains('\\')) return field;

        var result = new StringBuilder(field.Length);
        for (var index = 0; index < field.Length; index++)
        {
            if (field[index] == '\\' && IsOctal(field, index + 1))
            {
                // For example, "\040" becomes a space (octal 40 = 32) and the three digits are
                // skipped.
                result.Append((char)Convert.ToInt32(field.Substring(index + 1, 3), 8));
                index += 3;
            }
            else
            {
                result.Append(field[index]);
            }
        }

        return result.ToString();
    }

    private static bool IsOctal(string text, int start)
    {
        // A backslash followed by fewer than three octal digits is kept literally.
        return start + 3 <= text.Length && text.Substring(start, 3).All(c => c is >= '0' and <= '7');
    }

    private static bool IsWritableDirectory(string path)
    {
        if (!Directory.Exists(path)) return false;

        // A unique name keeps concurrent probes from colliding with each other or with real files.
        var probe = Path.Combine(path, $".write-test-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private Task SudoAsync(CancellationToken cancellationToken, TimeSpan timeout, params string[] arguments)
    {
        // -n makes sudo fail immediately when a password would be needed, instead of waiting on a
        // prompt.
        return RunCheckedAsync("sudo", ["-n", .. arguments], timeout, cancellationToken);
    }

    private async Task<string> RunCheckedAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var result = await commandRunner.RunAsync(fileName, arguments, timeout, cancellationToken);
        if (!result.Succeeded)
        {
            // The exception carries the full command line plus the runner's description of the
            // failure.
            throw new RecordingsException($"'{fileName} {string.Join(' ', arguments)}' failed ({result.Describe()})");
        }

        return result.StandardOutput;
    }
}
