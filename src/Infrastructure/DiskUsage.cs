namespace RalteVex.Recordings.Infrastructure;

/// <summary>
/// Space of one file system as an unprivileged writer sees it; blocks reserved for root count in
/// neither value.
/// </summary>
internal sealed record DiskUsage(long UsedBytes, long AvailableBytes)
{
    /// <summary>
    /// Of used plus available, the same whole that <c>StorageGuard</c> aims its deletions at.
    /// </summary>
    public double UsedPercent => UsedBytes + AvailableBytes <= 0 ? 0 : UsedBytes * 100.0 / (UsedBytes + AvailableBytes);
}
