using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.Storage;

/// <summary>
/// Keeps a recording location within its limits. Recording is continuous, so the oldest
/// material is always overwritten first.
///
/// <see cref="ILinuxSystem.GetDiskUsage"/> is asked about the file system that holds the
/// recordings. Otherwise the percentage would describe the device's root partition, and a
/// full USB disk would look empty. Deletion aims one percent below the limit. This leaves
/// headroom below the limit instead of bouncing off it.
/// </summary>
internal sealed class StorageGuard : IStorageGuard
{
    /// <summary>
    /// Sidecar next to each clip: <c>x.json</c> belongs to <c>x.mp4</c> and goes with it.
    /// </summary>
    public const string ClipMetadataExtension = ".json";

    /// <summary>
    /// Walking a large tree on a busy device is noticeable, so the directory size is summed at
    /// most this often. The disk percentage is checked on every pass.
    /// </summary>
    private static readonly TimeSpan SizeCheckInterval = TimeSpan.FromMinutes(5);

    private readonly RecordingsOptions _options;

    private readonly ILinuxSystem _linuxSystem;

    private readonly TimeProvider _timeProvider;

    private readonly ILogger<StorageGuard> _logger;

    private DateTimeOffset _nextSizeCheck;

    public StorageGuard(IOptions<RecordingsOptions> options, ILinuxSystem linuxSystem,
        TimeProvider timeProvider, ILogger<StorageGuard> logger)
    {
        _options = options.Value;
        _linuxSystem = linuxSystem;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Expired clips are removed first, before the limits are measured.
    /// </summary>
    public DiskUsage Enforce(StorageLocation location)
    {
        // Clips past their retention are removed whether or not the disk is over its limits, so
        // they never count towards the overflow below.
        DeleteExpiredClips(location.ClipsDirectory);

        // Measured on the recording root, so a USB location reports the stick's own file system.
        var disk = _linuxSystem.GetDiskUsage(location.Root);

        // The disk limit and the storage cap are independent, so the larger of the two demands
        // is deleted.
        var overflow = Math.Max(BytesOverDiskLimit(disk), BytesOverStorageCap(location));
        // Zero or negative means both checks are satisfied; nothing is deleted and the first
        // measurement is returned.
        if (overflow <= 0)
        {
            return disk;
        }

        var deleted = 0;
        var freed = 0L;

        // The newest segment of each camera is not among the candidates: it is still being written.
        foreach (var file in DeletionCandidates(location))
        {
            // Checked before each deletion, so deletion stops at the first file that brings the
            // freed total to the overflow; the last file may overshoot it.
            if (freed >= overflow)
            {
                break;
            }

            // A file that cannot be deleted adds zero but still counts as deleted, and the loop
            // moves on to the next-oldest file.
            freed += Delete(file);
            deleted++;
        }

        DeleteEmptyDirectories(location.ClipsDirectory);

        // Measured again so the caller and the log see the effect of the deletions rather than the
        // earlier reading.
        var after = _linuxSystem.GetDiskUsage(location.Root);
        _logger.LogInformation(
            "Storage {Root} at {Before:0.0}% (limit {Limit}%): overwrote {Count} oldest files ({Freed} MB), now {After:0.0}%",
            location.Root, disk.UsedPercent, _options.MaxDiskUsagePercent, deleted, freed / 1024 / 1024, after.UsedPercent);

        return after;
    }

    /// <summary>
    /// The target is one percent below the limit. The freed amount therefore brings the
    /// percentage under the limit with room to spare, and no second pass is needed.
    /// </summary>
    internal long BytesOverDiskLimit(DiskUsage usage)
    {
        var limit = _options.MaxDiskUsagePercent;
        // A limit outside 1 to 99 disables this check; 100 or more could never be exceeded, and 0
        // would target a negative size.
        if (limit <= 0 || limit >= 100 || usage.UsedPercent <= _options.MaxDiskUsagePercent)
        {
            return 0;
        }

        // Example: a 100 GB disk, 96 GB used, limit 90 gives a target of 89 GB and 7 GB to delete.
        var target = (long)((usage.UsedBytes + usage.AvailableBytes) * (_options.MaxDiskUsagePercent - 1) / 100.0);

        return Math.Max(0, usage.UsedBytes - target);
    }

    /// <returns>
    /// Bytes to delete to get back under <see cref="RecordingsOptions.MaxStorageMegabytes"/>,
    /// down to 98 % of it for the same reason the disk limit is undershot.
    /// </returns>
    private long BytesOverStorageCap(StorageLocation location)
    {
        var now = _timeProvider.GetUtcNow();
        // Between size checks this returns zero, so only the disk percentage can trigger deletion
        // then.
        if (_options.MaxStorageMegabytes <= 0 || now < _nextSizeCheck)
        {
            return 0;
        }

        _nextSizeCheck = now + SizeCheckInterval;

        // Megabytes are converted to bytes; the product stays in the type of the option, so a
        // large option value depends on that type for range.
        var limit = _options.MaxStorageMegabytes * 1024 * 1024;
        var used = Directory.Exists(location.Root)
            ? new DirectoryInfo(location.Root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(static f => f.Length)
            : 0L;

        if (used <= limit)
        {
            return 0;
        }

        // While the cap is exceeded the next pass measures again instead of waiting the full
        // interval, until the size is back under the cap.
        _nextSizeCheck = now;

        // Example: a 1000 MB cap with 1050 MB used asks for 70 MB, leaving 980 MB.
        return used - (long)(limit * 0.98);
    }

    /// <summary>
    /// Everything except the youngest segment of each camera, oldest first. Those segments are
    /// never deleted, so every stream stays usable to the last second.
    /// </summary>
    internal static IEnumerable<FileInfo> DeletionCandidates(StorageLocation location)
    {
        var candidates = new List<FileInfo>();

        if (Directory.Exists(location.RecordingsDirectory))
        {
            foreach (var cameraDirectory in new DirectoryInfo(location.RecordingsDirectory).EnumerateDirectories())
            {
                var files = cameraDirectory.EnumerateFiles("*.mp4").OrderBy(static f => f.LastWriteTimeUtc).ToList();

                // A camera with a single segment contributes nothing; with none, the count stays
                // at zero rather than going negative.
                candidates.AddRange(files.Take(Math.Max(0, files.Count - 1)));
            }
        }

        if (Directory.Exists(location.ClipsDirectory))
        {
            // Clips have no live segment to protect, so all of them are candidates alongside the
            // older camera segments.
            candidates.AddRange(new DirectoryInfo(location.ClipsDirectory).EnumerateFiles("*.mp4", SearchOption.AllDirectories));
        }

        return candidates.OrderBy(static f => f.LastWriteTimeUtc);
    }

    private void DeleteExpiredClips(string clipsDirectory)
    {
        if (_options.ClipRetention <= TimeSpan.Zero || !Directory.Exists(clipsDirectory))
        {
            return;
        }

        // Compared against the file's last write time, so a clip touched again counts as new from
        // that moment.
        var cutoff = _timeProvider.GetUtcNow().UtcDateTime - _options.ClipRetention;
        var expired = new DirectoryInfo(clipsDirectory)
            .EnumerateFiles("*.mp4", SearchOption.AllDirectories)
            .Where(x => x.LastWriteTimeUtc < cutoff)
            .ToList();

        foreach (var file in expired)
        {
            Delete(file);
        }

        if (expired.Count > 0)
        {
            DeleteEmptyDirectories(clipsDirectory);
            _logger.LogInformation("Deleted {Count} clips older than {Retention}", expired.Count, _options.ClipRetention);
        }
    }

    private long Delete(FileInfo file)
    {
        try
        {
            var freed = file.Length;

            file.Delete();

            // The sidecar is removed only after the clip itself was deleted; if the clip delete
            // throws, both stay.
            var metadata = Path.ChangeExtension(file.FullName, ClipMetadataExtension);
            if (File.Exists(metadata))
            {
                // Sidecar bytes are counted so the freed total matches what the disk actually
                // gains.
                freed += new FileInfo(metadata).Length;
                File.Delete(metadata);
            }

            return freed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Somebody - ffmpeg, a player - has it open right now; the next cycle gets it.
            _logger.LogWarning(ex, "Could not delete {File}", file.FullName);

            return 0;
        }
    }

    private static void DeleteEmptyDirectories(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        // Deepest first, so a directory emptied by the cleanup itself is removed too.
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(static x => x.Length))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (IOException)
            {
                // Not empty after all, or in use - left for the next cycle.
            }
        }
    }
}
