using RalteVex.Recordings.Infrastructure;

namespace RalteVex.Recordings.Storage;

internal interface IStorageLocator
{
    /// <summary>
    /// Finds the recording storage partition, if any.
    /// </summary>
    Task<StorageLocation> LocateAsync(LinuxIdentity identity, CancellationToken cancellationToken);

    /// <summary>Why no storage could be found, or null.</summary>
    string? Problem { get; }
}
