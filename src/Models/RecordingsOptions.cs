using System;
using System.Collections.Generic;
using System.IO;

namespace RalteVex.Recordings.Models
{
    /// <summary>
    /// Configuration of the recording service.
    /// </summary>
    public class RecordingsOptions
    {
        /// <summary>
        /// Name of the section in the configuration file.
        /// </summary>
        public const string SectionName = "Recordings";

        /// <summary>
        /// When false nothing is recorded; a running recorder is stopped once
        /// <see cref="DisabledStopDelay"/> has passed.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Grace period before switching the recorder off.
        /// </summary>
        public TimeSpan DisabledStopDelay { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// When true the MediaMTX process is managed together with the recorder.
        /// </summary>
        public bool ManageMediaMtx { get; set; } = true;

        /// <summary>
        /// Directory where the recorder binaries are unpacked.
        /// </summary>
        public string InstallDirectory { get; set; } = "/opt/raltevex-recordings";

        /// <summary>
        /// Name of the recording service.
        /// </summary>
        public string ServiceName { get; set; } = "raltevex-recordings";

        /// <summary>
        /// Directory that is recorded into.
        /// </summary>
        public string StorageDirectory { get; set; } = "/var/lib/raltevex-recordings";

        /// <summary>
        /// Directory for state files. When not set, <c>state/</c> under
        /// <see cref="InstallDirectory"/> is used.
        /// </summary>
        public string? StateDirectory { get; set; }

        /// <summary>
        /// Directory MediaMTX archives into. Empty for the default.
        /// </summary>
        public string? MediaMtxArchivePath { get; set; }

        /// <summary>
        /// When true recordings go to a removable USB stick labelled
        /// <see cref="UsbLabel"/>.
        /// </summary>
        public bool UsbStorage { get; set; } = false;

        /// <summary>
        /// Filesystem label of the USB stick.
        /// </summary>
        public string? UsbLabel { get; set; }

        /// <summary>
        /// Record into <see cref="StorageDirectory"/> when no USB stick is attached.
        /// </summary>
        public bool UsbFallbackToStorageDirectory { get; set; } = true;

        /// <summary>
        /// Directory the USB stick is mounted on.
        /// </summary>
        public string UsbMountPoint { get; set; } = "/mnt/raltevex-recordings";

        /// <summary>
        /// Length of one recorded file.
        /// </summary>
        public TimeSpan SegmentDuration { get; set; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Length of one part inside a recorded file.
        /// </summary>
        public TimeSpan PartDuration { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Disk use above which old footage is removed.
        /// </summary>
        public int MaxDiskUsagePercent { get; set; } = 90;

        /// <summary>
        /// Largest amount of storage the recordings may use, in megabytes.
        /// </summary>
        public long MaxStorageMegabytes { get; set; }

        /// <summary>
        /// How long recorded footage is kept.
        /// </summary>
        public TimeSpan RecordingRetention { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// How long saved clips are kept.
        /// </summary>
        public TimeSpan ClipRetention { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// How much footage before the event a clip keeps.
        /// </summary>
        public TimeSpan ClipBefore { get; set; } = TimeSpan.FromSeconds(45);

        /// <summary>
        /// How much footage after the event a clip keeps.
        /// </summary>
        public TimeSpan ClipAfter { get; set; } = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Longest time a clip waits for its event.
        /// </summary>
        public TimeSpan ClipMaxWait { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How long a clip waits for its footage to have been written.
        /// </summary>
        public TimeSpan ClipSettleDelay { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Camera streams recorded continuously.
        /// </summary>
        public List<RecordingCameraDefinition> Cameras { get; set; } = new();

        /// <summary>
        /// RTSP server address handed to the MediaMTX process.
        /// </summary>
        public string RtspAddress { get; set; } = "127.0.0.1:8554";

        /// <summary>
        /// Playback HTTP server address handed to the MediaMTX process.
        /// </summary>
        public string PlaybackAddress { get; set; } = "127.0.0.1:9996";

        /// <summary>
        /// Control API address handed to the MediaMTX process.
        /// </summary>
        public string ApiAddress { get; set; } = "127.0.0.1:9997";

        /// <summary>
        /// How often the storage and the recorder are checked.
        /// </summary>
        public TimeSpan MaintenanceInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// <see cref="StateDirectory"/> when set, otherwise <c>state/</c> under
        /// <see cref="InstallDirectory"/>.
        /// </summary>
        internal string ResolvedStateDirectory => StateDirectory ?? Path.Combine(InstallDirectory, "state");
    }
}
