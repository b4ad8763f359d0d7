namespace RalteVex.Recordings.Infrastructure;

/// <summary>
/// The user the library runs as, by name for systemd and install, by number for mount options.
/// </summary>
internal sealed record LinuxIdentity(string User, string Group, int Uid, int Gid);
