using System.Formats.Tar;
using System.IO.Compression;
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.Models;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.MediaMtx;

/// <summary>
/// Installs MediaMTX from the archive bundled with the program and runs it as a systemd service.
/// Nothing is downloaded at run time, so a device without internet access records all the same.
/// </summary>
internal sealed class MediaMtxHost : IMediaMtxHost
{
    /// <summary>
    /// <c>uname -m</c> names on the left, the architecture names of MediaMTX's archives on the
    /// right.
    /// </summary>
    private static readonly Dictionary<string, string> Architectures = new(StringComparer.Ordinal)
    {
        ["x86_64"] = "amd64",
        ["aarch64"] = "arm64",
        ["armv7l"] = "armv7",
        ["armv6l"] = "armv6",
    };

    private const UnixFileMode ExecutableMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    private readonly RecordingsOptions _options;
    private readonly ILinuxSystem _linuxSystem;

    public MediaMtxHost(IOptions<RecordingsOptions> options, ILinuxSystem linuxSystem)
    {
        _options = options.Value;
        _linuxSystem = linuxSystem;
    }

    public string BinaryPath => Path.Combine(_options.InstallDirectory, "mediamtx");

    public string ConfigPath => Path.Combine(_options.InstallDirectory, "mediamtx.yml");

    private string UnitPath => $"/etc/systemd/system/{_options.ServiceName}.service";

    /// <summary>
    /// Returns true when a different binary was put in place, which tells the caller that the
    /// running recorder is outdated and has to be restarted.
    /// </summary>
    public async Task<bool> EnsureBinaryAsync(CancellationToken cancellationToken)
    {
        var machine = await _linuxSystem.GetMachineAsync(cancellationToken);
        if (!Architectures.TryGetValue(machine, out var architecture))
        {
            throw new RecordingsException($"MediaMTX is not bundled for the machine type '{machine}'");
        }

        var archive = Path.Combine(AppContext.BaseDirectory, "mediamtx", $"mediamtx_linux_{architecture}.tar.gz");
        if (!File.Exists(archive))
        {
            throw new RecordingsException($"The bundled MediaMTX archive {archive} is missing");
        }

        var identity = await _linuxSystem.GetIdentityAsync(cancellationToken);
        await _linuxSystem.EnsureWritableDirectoryAsync(_options.InstallDirectory, identity, cancellationToken);

        var binary = await ReadBinaryAsync(archive, cancellationToken);
        if (File.Exists(BinaryPath) && (await File.ReadAllBytesAsync(BinaryPath, cancellationToken)).AsSpan().SequenceEqual(binary))
        {
            return false;
        }

        // Written beside the target and moved over it, so a recorder still running from the old
        // file is not disturbed.
        var temporary = BinaryPath + ".new";
        await File.WriteAllBytesAsync(temporary, binary, cancellationToken);
        File.SetUnixFileMode(temporary, ExecutableMode);
        File.Move(temporary, BinaryPath, overwrite: true);
        return true;
    }

    public Task<bool> WriteConfigAsync(string content, CancellationToken cancellationToken) =>
        WriteIfChangedAsync(ConfigPath, content, cancellationToken);

    /// <summary>
    /// /etc is root's, so the unit goes through a temporary file and <c>install</c>; systemd
    /// only sees it after a daemon-reload.
    /// </summary>
    public async Task<bool> EnsureUnitAsync(string content, CancellationToken cancellationToken)
    {
        if (await HoldsAsync(UnitPath, content, cancellationToken))
        {
            return false;
        }

        var temporary = Path.Combine(Path.GetTempPath(), $"{_options.ServiceName}-{Guid.NewGuid():N}.service");
        try
        {
            await File.WriteAllTextAsync(temporary, content, cancellationToken);
            await _linuxSystem.InstallRootFileAsync(temporary, UnitPath, "644", cancellationToken);
        }
        finally
        {
            File.Delete(temporary);
        }

        await _linuxSystem.SystemctlAsync(cancellationToken, "daemon-reload");
        await _linuxSystem.SystemctlAsync(cancellationToken, "enable", _options.ServiceName);
        return true;
    }

    public Task<bool> IsActiveAsync(CancellationToken cancellationToken) =>
        _linuxSystem.IsServiceActiveAsync(_options.ServiceName, cancellationToken);

    public Task RestartAsync(CancellationToken cancellationToken) =>
        _linuxSystem.SystemctlAsync(cancellationToken, "restart", _options.ServiceName);

    public Task StopAsync(CancellationToken cancellationToken) =>
        _linuxSystem.SystemctlAsync(cancellationToken, "stop", _options.ServiceName);

    /// <summary>
    /// Read with the framework's own tar reader, so the device needs no tar program.
    /// </summary>
    private static async Task<byte[]> ReadBinaryAsync(string archive, CancellationToken cancellationToken)
    {
        await using var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
        await using var reader = new TarReader(gzip);
        while (await reader.GetNextEntryAsync(cancellationToken: cancellationToken) is { } entry)
        {
            if (entry.DataStream is not null && Path.GetFileName(entry.Name) == "mediamtx")
            {
                using var buffer = new MemoryStream();
                await entry.DataStream.CopyToAsync(buffer, cancellationToken);
                return buffer.ToArray();
            }
        }

        throw new RecordingsException($"The archive {archive} holds no mediamtx binary");
    }

    private static async Task<bool> WriteIfChangedAsync(string path, string content, CancellationToken cancellationToken)
    {
        if (await HoldsAsync(path, content, cancellationToken))
        {
            return false;
        }

        await File.WriteAllTextAsync(path, content, cancellationToken);
        return true;
    }

    private static async Task<bool> HoldsAsync(string path, string content, CancellationToken cancellationToken) =>
        File.Exists(path) && await File.ReadAllTextAsync(path, cancellationToken) == content;
}
