/*
 * Lists the recording conditions a camera can be reported in.
 */
namespace RalteVex.Recordings.Models;

public enum RecordingCameraState
{
    Pending,
    Connecting,
    Recording,
    Error,
    NoStorage,
    NotSupported,
}
