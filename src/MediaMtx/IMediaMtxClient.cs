/*
 * Declares media server calls: listing paths, listing one path's recorded spans between two times,
 * and copying a start-plus-duration stretch into a caller's stream.
 */
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.MediaMtx;

internal interface IMediaMtxClient
{
    Task<IReadOnlyList<MediaMtxPathInfo>> GetPathsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<RecordedSpan>> ListSpansAsync(string pathName, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);

    Task DownloadAsync(string pathName, DateTimeOffset start, TimeSpan duration, Stream destination, CancellationToken cancellationToken);
}
