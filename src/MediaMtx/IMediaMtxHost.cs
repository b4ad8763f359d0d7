/*
 * Declares management of a local media server: its binary and config paths, ensuring the binary is
 * present, writing the config and service unit, and checking, restarting or stopping the service.
 */
namespace RalteVex.Recordings.MediaMtx;

internal interface IMediaMtxHost
{
    string BinaryPath { get; }

    string ConfigPath { get; }

    Task<bool> EnsureBinaryAsync(CancellationToken cancellationToken);

    /// <summary>Returns whether the file changed.</summary>
    Task<bool> WriteConfigAsync(string content, CancellationToken cancellationToken);

    /// <summary>Returns whether the unit file changed.</summary>
    Task<bool> EnsureUnitAsync(string content, CancellationToken cancellationToken);

    Task<bool> IsActiveAsync(CancellationToken cancellationToken);

    Task RestartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
