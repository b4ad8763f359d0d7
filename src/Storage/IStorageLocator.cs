using RalteVex.Recordings.Infrastructure;

namespace RalteVex.Recordings.Storage;

internal interface IStorageLocator
{
    /// <summary>
    /// Finds the recording storage partition, if any.
    /// </summary>
    Task<StorageLocation> LocateAsync(LinuxIdentity identity, CancellationToken cancellationToken);

    /// <summary>Why no storage could be found, or why recording fell back from USB storage, or null.</summary>
    string? Problem { get; }
}
