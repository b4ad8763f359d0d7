/*
 * Declares control of camera recording: the camera set, an enable switch, a disk usage cap in
 * percent, the USB storage choice, status snapshots and change events, the clips directory and
 * maintenance runs.
 */
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.Services;

public interface IRecordingManager
{
    event EventHandler<RecordingCameraStatusChangedEventArgs> StatusChanged;

    IReadOnlyCollection<RecordingCameraDefinition> Cameras { get; }

    void Configure(IEnumerable<RecordingCameraDefinition> cameras);

    bool Enabled { get; }

    void SetEnabled(bool enabled);

    void SetMaxDiskUsagePercent(int percent);

    int MaxDiskUsagePercent { get; }

    void SetUsbStorage(bool usbStorage);

    bool UsbStorage { get; }

    RecordingStatus GetStatus();

    string ClipsDirectory { get; }

    Task RunMaintenanceAsync(CancellationToken cancellationToken);
}
