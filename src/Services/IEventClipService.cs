/*
 * Declares clip handling: queueing clip requests as jobs, processing due jobs, raising
 * ClipFinished, listing or exporting recorded spans per camera, and browsing saved clip packages
 * and their clips.
 */
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.Services;

public interface IEventClipService
{
    event EventHandler<ClipFinishedEventArgs> ClipFinished;

    ClipJob Enqueue(ClipRequest request);

    IReadOnlyList<ClipJob> PendingJobs { get; }

    Task<IReadOnlyList<RecordedSpan>> ListRecordedAsync(string cameraId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default);

    Task<ClipResult> ExportAsync(string cameraId, DateTimeOffset start, TimeSpan duration, string filePath, CancellationToken cancellationToken = default);

    Task ProcessDueJobsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Packages are paged with skip, then take, which defaults to fifty.
    /// </summary>
    IReadOnlyList<ClipPackage> ListPackages(int skip = 0, int take = 50);

    IReadOnlyList<ClipInfo> ListClips(string package);

    string GetClipPath(string relativePath);
}
