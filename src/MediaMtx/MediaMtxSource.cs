namespace RalteVex.Recordings.MediaMtx;

/// <summary>
/// One MediaMTX path and the camera URL it pulls and records.
/// </summary>
internal sealed record MediaMtxSource(string PathName, string SourceUrl);
