/*
 * Enforces limits on a storage location and returns its disk usage.
 */
using RalteVex.Recordings.Infrastructure;

namespace RalteVex.Recordings.Storage;

internal interface IStorageGuard
{
    DiskUsage Enforce(StorageLocation location);
}
