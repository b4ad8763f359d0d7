namespace RalteVex.Recordings.MediaMtx;

/// <summary>A MediaMTX path as reported by its local control API.</summary>
internal sealed record MediaMtxPathInfo(
    string Name,
    bool Online,
    DateTimeOffset? OnlineTime,
    long InboundBytes,
    long FramesInError);
