using System;
using System.Collections.Generic;

namespace RalteVex.Recordings.Models
{
    /// <summary>
    /// State of one recorded camera.
    /// </summary>
    public sealed record RecordingCameraStatus
    {
        /// <summary>
        /// Identifier of the camera.
        /// </summary>
        public string CameraId { get; init; } = string.Empty;

        /// <summary>
        /// State of the camera.
        /// </summary>
        public RecordingCameraState State { get; init; }

        /// <summary>
        /// Why the camera failed, when it did.
        /// </summary>
        public string? Error { get; init; }

        /// <summary>
        /// When the incoming stream was first seen, null when it never was.
        /// </summary>
        public DateTimeOffset? OnlineSince { get; init; }

        /// <summary>
        /// Cumulative bytes read from the camera.
        /// </summary>
        public long InboundBytes { get; init; }

        /// <summary>
        /// Frames lost in error.
        /// </summary>
        public long FramesInError { get; init; }

        /// <summary>
        /// Start of the oldest recording still on the storage. Null while nothing has been
        /// written.
        /// </summary>
        public DateTimeOffset? RecordedSince { get; init; }

        /// <summary>
        /// Tracks and codecs the camera is delivering. Null while unknown.
        /// </summary>
        public string? StreamDescription { get; init; }
    }

    /// <summary>
    /// Snapshot of the whole recorder.
    /// </summary>
    public sealed record RecordingStatus
    {
        /// <summary>
        /// Enabled setting of the configuration.
        /// </summary>
        public bool Enabled { get; init; }

        /// <summary>
        /// True when recording is supported here.
        /// </summary>
        public bool Supported { get; init; }

        /// <summary>
        /// True when the recorder is installed.
        /// </summary>
        public bool Installed { get; init; }

        /// <summary>
        /// True when the recording service is running.
        /// </summary>
        public bool ServiceActive { get; init; }

        /// <summary>
        /// Where recordings are currently written to, when anywhere.
        /// </summary>
        public string? StorageDirectory { get; init; }

        /// <summary>
        /// True when recordings go to a removable USB stick.
        /// </summary>
        public bool UsbDiskInUse { get; init; }

        /// <summary>
        /// Free space of the storage, in bytes. Null when it cannot be read right now.
        /// </summary>
        public long? FreeSpaceBytes { get; init; }

        /// <summary>
        /// Disk use of the storage in percent. Null when it cannot be read right now.
        /// </summary>
        public double? DiskUsedPercent { get; init; }

        /// <summary>
        /// Why recording failed, when it did.
        /// </summary>
        public string? Error { get; init; }

        /// <summary>
        /// State of each camera.
        /// </summary>
        public IReadOnlyList<RecordingCameraStatus> Cameras { get; init; } = Array.Empty<RecordingCameraStatus>();
    }

    /// <summary>
    /// Raised when a camera changes state between snapshots.
    /// </summary>
    public sealed class RecordingCameraStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates an instance of the <see cref="RecordingCameraStatusChangedEventArgs"/> class.
        /// </summary>
        public RecordingCameraStatusChangedEventArgs(
            RecordingCameraState previousState,
            RecordingCameraStatus status)
        {
            // The previous state is passed in separately because the status record only holds the
            // current state.
            PreviousState = previousState;
            // The record is kept as given, so handlers see the same snapshot the recorder
            // produced.
            Status = status;
        }

        /// <summary>
        /// State the camera was in before this snapshot.
        /// </summary>
        public RecordingCameraState PreviousState { get; }

        /// <summary>
        /// The camera as of this snapshot.
        /// </summary>
        public RecordingCameraStatus Status { get; }
    }

    /// <summary>
    /// A stretch of footage the recorder still holds.
    /// </summary>
    public sealed record RecordedSpan(DateTimeOffset Start, TimeSpan Duration)
    {
        /// <summary>
        /// End of the span.
        /// </summary>
        public DateTimeOffset End => Start + Duration;
    }
}
