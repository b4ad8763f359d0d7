using System.Collections.Generic;
using System.Text.Json;
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.Storage;

/// <summary>
/// Decides where recordings live. A USB stick that is plugged in later is picked up without
/// restarting the service.
/// </summary>
internal sealed class StorageLocator : IStorageLocator
{
    /// <summary>
    /// Everything above the recordings lives in one folder of its own. A USB stick therefore
    /// never has to be dedicated to this device, and its contents are recognisable at a glance.
    /// </summary>
    private const string UsbRootFolder = "raltevex-recordings";

    /// <summary>
    /// Types that <c>mount</c> cannot use; taking them would either fail or destroy data.
    /// </summary>
    private static readonly HashSet<string> UnusableFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "swap",
        "linux_raid_member",
        "LVM2_member",
        "crypto_LUKS",
        "iso9660",
    };

    private readonly RecordingsOptions _options;

    private readonly ILinuxSystem _linuxSystem;

    private readonly ILogger<StorageLocator> _logger;

    /// <summary>
    /// Null until the first USB decision, so the fallback warning is logged on the first pass and
    /// on each switch from USB to device storage, not on every pass.
    /// </summary>
    private bool? _usbInUse;

    public StorageLocator(IOptions<RecordingsOptions> options, ILinuxSystem linuxSystem, ILogger<StorageLocator> logger)
    {
        _options = options.Value;
        _linuxSystem = linuxSystem;
        _logger = logger;
    }

    public string? Problem { get; private set; }

    /// <returns>
    /// The location to record to, or <c>null</c> when none can be set up right now and
    /// <see cref="RecordingsOptions.UsbFallbackToStorageDirectory"/> is not set.
    /// </returns>
    public async Task<StorageLocation?> LocateAsync(LinuxIdentity identity, CancellationToken cancellationToken)
    {
        var location = new StorageLocation(_options.StorageDirectory, null);

        if (_options.UsbStorage)
        {
            string? mountPoint;

            try
            {
                mountPoint = await FindUsbMountAsync(identity, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && _options.UsbFallbackToStorageDirectory)
            {
                // A USB disk the device cannot mount must not take recording down with it.
                Problem = "USB disk cannot be used: " + ex.Message;
                mountPoint = null;
            }

            if (mountPoint != null)
            {
                location = new StorageLocation(Path.Combine(mountPoint, UsbRootFolder), mountPoint);
            }
            else if (!_options.UsbFallbackToStorageDirectory)
            {
                // Without fallback no location is returned, and Problem keeps the reason set while
                // looking for the stick.
                return null;
            }
            else if (_usbInUse != false)
            {
                _logger.LogWarning("{Problem} - recording to {Directory} on the device until a USB disk is plugged in", Problem, _options.StorageDirectory);
            }

            _usbInUse = mountPoint != null;
        }

        // The directory may live on a separately mounted volume that needs access rights too.
        await _linuxSystem.EnsureWritableDirectoryAsync(location.Root, identity, cancellationToken);

        Directory.CreateDirectory(location.RecordingsDirectory);
        Directory.CreateDirectory(location.ClipsDirectory);

        // Cleared only once the directories exist, so a failure above leaves the previous reason
        // in place.
        Problem = null;

        return location;
    }

    private async Task<string?> FindUsbMountAsync(LinuxIdentity identity, CancellationToken cancellationToken)
    {
        var json = await _linuxSystem.ListBlockDevicesAsync(cancellationToken);
        var partition = ChoosePartition(ParseLsblk(json), _options.UsbLabel);

        if (partition == null)
        {
            Problem = _options.UsbLabel == null
                ? "No USB disk with a file system is plugged in"
                : $"No USB partition labelled '{_options.UsbLabel}'";

            return null;
        }

        // Already mounted: recording goes there as it is.
        if (partition.MountPoint != null)
        {
            // An existing mount point is used as it is, even if it differs from the configured USB
            // mount point.
            return partition.MountPoint;
        }

        _logger.LogInformation(
            "Mounting USB partition {Device} ({FileSystem}, {Label}) at {MountPoint}",
            partition.Device, partition.FileSystem, partition.Label, _options.UsbMountPoint);

        // The mount call's outcome is not taken on trust; the mount table check below decides.
        await _linuxSystem.MountAsync(partition.Device, _options.UsbMountPoint, partition.FileSystem, identity, cancellationToken);

        if (!_linuxSystem.IsMountPoint(_options.UsbMountPoint))
        {
            Problem = $"Mounting {partition.Device} at {_options.UsbMountPoint} did not succeed";

            return null;
        }

        return _options.UsbMountPoint;
    }

    /// <returns>
    /// The partition recording goes to, or <c>null</c>. Only USB disks qualify, and never a
    /// partition that is mounted as part of the system.
    /// </returns>
    internal static BlockPartition? ChoosePartition(IReadOnlyList<BlockPartition> partitions, string? label)
    {
        IEnumerable<BlockPartition> candidates = partitions
            .Where(x => x.IsUsb && x.FileSystem != null && !UnusableFileSystems.Contains(x.FileSystem))
            .Where(x => label == null || string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase))
            .Where(x => x.MountPoint == null || !IsSystemMount(x.MountPoint));

        // Among several sticks, an already mounted one comes first, then the biggest one:
        // recording needs the most space.
        return candidates.OrderByDescending(static x => x.MountPoint != null).ThenByDescending(static x => x.Size).FirstOrDefault();
    }

    /// <returns>
    /// True for mounts that are the device itself or part of its booting - never a USB disk,
    /// however USB it reports being.
    /// </returns>
    private static bool IsSystemMount(string mountPoint)
    {
        // The swap prefix covers the mount point lsblk reports for swap areas.
        return mountPoint is "/" or "/boot" or "/boot/firmware" || mountPoint.StartsWith("[SWAP]", StringComparison.Ordinal);
    }

    /// <summary>
    /// <c>lsblk</c> JSON: every device that carries a file system, with its label, mount point
    /// and size. A device counts as USB when it or its parent disk has the USB transport.
    /// </summary>
    internal static IReadOnlyList<BlockPartition> ParseLsblk(string json)
    {
        var result = new List<BlockPartition>();

        void Walk(JsonElement device, bool parentUsb)
        {
            // USB transport is inherited, because partitions under a USB disk do not report a
            // transport of their own.
            var usb = parentUsb || string.Equals(GetString(device, "tran"), "usb", StringComparison.OrdinalIgnoreCase);

            // Even a whole disk may carry a file system of its own.
            if (GetString(device, "fstype") is { } fstype)
            {
                // An empty name gives a path of just the device directory when lsblk reports no
                // path.
                var name = GetString(device, "name") ?? string.Empty;

                result.Add(new BlockPartition(
                    GetString(device, "path") ?? ("/dev/" + name),
                    fstype,
                    GetString(device, "label"),
                    GetString(device, "mountpoint"),
                    GetSize(device),
                    usb));
            }

            if (device.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in children.EnumerateArray())
                {
                    Walk(child, usb);
                }
            }
        }

        using var document = JsonDocument.Parse(json);
        // Output without a device list yields no partitions, which reads as no USB disk plugged
        // in.
        if (!document.RootElement.TryGetProperty("blockdevices", out var devices))
        {
            return result;
        }

        foreach (var device in devices.EnumerateArray())
        {
            Walk(device, false);
        }

        return result;
    }

    private static string? GetString(JsonElement element, string name)
    {
        // Empty strings are treated like missing values, so an empty label or mount point behaves
        // as unset.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } text ? text : null
            : null;
    }

    private static long GetSize(JsonElement element)
    {
        if (!element.TryGetProperty("size", out var value))
        {
            return 0;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
        {
            return number;
        }

        // Some lsblk versions report sizes as strings.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var text) ? text : 0;
    }
}
