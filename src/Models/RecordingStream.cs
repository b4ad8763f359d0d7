namespace RalteVex.Recordings.Models;

/// <summary>
/// Which stream of a camera is recorded.
/// </summary>
public enum RecordingStream
{
    Main,
    Sub,
    /// <summary>
    /// The lowest resolution the camera offers.
    /// </summary>
    Lowest,
}
