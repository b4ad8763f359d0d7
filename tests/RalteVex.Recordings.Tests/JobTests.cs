using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.Models;
using RalteVex.Recordings.Services;
using RalteVex.Recordings.Setup;

namespace RalteVex.Recordings.Tests;

/// <summary>One test a job of JOBS.md, through the services as AddRecordings joins them.</summary>
public sealed class JobTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    private static IHost BuildHost(string root, Dictionary<string, string?> settings, Action<RecordingsOptions>? configure = null)
    {
        settings["Recordings:StorageDirectory"] = Path.Combine(root, "storage");
        settings["Recordings:StateDirectory"] = Path.Combine(root, "state");
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddSingleton<TimeProvider>(new FakeTimeProvider(Now));
        builder.Services.AddSingleton<ICommandRunner>(new FakeCommands());
        builder.Services.AddSingleton(new RecordingsHttpClients(new FakeMediaMtx()));
        builder.Services.AddRecordings(builder.Configuration.GetSection(RecordingsOptions.SectionName), configure);
        return builder.Build();
    }

    [Fact]
    public async Task Setup_binds_the_section_then_the_delegate_and_starting_the_host_starts_the_workers()
    {
        var root = Directory.CreateTempSubdirectory("recordings-tests-").FullName;
        using var host = BuildHost(root, new()
        {
            ["Recordings:ManageMediaMtx"] = "false",
            ["Recordings:MaxDiskUsagePercent"] = "70",
            ["Recordings:ClipAfter"] = "00:00:20",
            ["Recordings:Cameras:0:Id"] = "door",
            ["Recordings:Cameras:0:RtspUrl"] = "rtsp://camera.test/live",
        }, options => options.MaxDiskUsagePercent = 60);
        var options = host.Services.GetRequiredService<IOptions<RecordingsOptions>>().Value;
        Assert.Equal(60, options.MaxDiskUsagePercent);
        Assert.Equal(TimeSpan.FromSeconds(20), options.ClipAfter);
        Assert.Equal(["RecordingMaintenanceService", "EventClipWorker"], host.Services.GetServices<IHostedService>().Select(x => x.GetType().Name));

        var manager = host.Services.GetRequiredService<IRecordingManager>();
        var changes = new Dictionary<string, TaskCompletionSource<RecordingCameraState>>
        {
            ["door"] = new(), ["yard"] = new(),
        };
        manager.StatusChanged += (_, e) => changes[e.Status.CameraId].TrySetResult(e.Status.State);
        await host.StartAsync();
        var door = await changes["door"].Task.WaitAsync(TimeSpan.FromSeconds(10));
        // A camera change starts the next round at once, long before the interval is over.
        manager.Configure([.. manager.Cameras, new RecordingCameraDefinition { Id = "yard", RtspUrl = "rtsp://camera.test/yard" }]);
        var yard = await changes["yard"].Task.WaitAsync(TimeSpan.FromSeconds(10));
        await host.StopAsync();

        Assert.Equal((RecordingCameraState.Connecting, RecordingCameraState.Connecting), (door, yard));
        Assert.Equal(Path.Combine(root, "storage", "clips"), manager.ClipsDirectory);
        Directory.Delete(root, recursive: true);
    }

    [Theory]
    [InlineData("bad id", "rtsp://camera.test/live", "yard", "must be 1-64 letters")]
    [InlineData("door", "", "yard", "needs a Host (ONVIF) or an RtspUrl")]
    [InlineData("door", "rtsp://camera.test/live", "DOOR", "is used more than once")]
    public async Task Setup_stops_start_up_at_an_invalid_camera(string id, string rtspUrl, string secondId, string message)
    {
        var root = Directory.CreateTempSubdirectory("recordings-tests-").FullName;
        using var host = BuildHost(root, new()
        {
            ["Recordings:Cameras:0:Id"] = id,
            ["Recordings:Cameras:0:RtspUrl"] = rtspUrl,
            ["Recordings:Cameras:1:Id"] = secondId,
            ["Recordings:Cameras:1:RtspUrl"] = "rtsp://camera.test/other",
        });

        var exception = await Assert.ThrowsAsync<ArgumentException>(() => host.StartAsync());
        Assert.Contains(message, exception.Message);
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task Recording_round_unpacks_configures_and_starts_the_recorder()
    {
        using var rig = new Rig();
        rig.MediaMtx.Online["door"] = true;

        await rig.RoundAsync();

        var install = Path.Combine(rig.Root, "install");
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(install, "mediamtx")));
        Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(Path.Combine(install, "mediamtx")));
        var config = File.ReadAllText(Path.Combine(install, "mediamtx.yml"));
        Assert.Contains("source: 'rtsp://user:p%40ss@camera.test/live'", config);
        Assert.Contains($"recordPath: '{rig.Storage}/recordings/%path/%Y-%m-%d_%H-%M-%S-%f'", config);
        var service = rig.Provider.GetRequiredService<IOptions<RecordingsOptions>>().Value.ServiceName;
        Assert.Contains(rig.Commands.Calls, x => x.StartsWith("sudo -n install -m 644 -o root -g root ") && x.EndsWith($" /etc/systemd/system/{service}.service"));
        Assert.Equal(["sudo -n systemctl daemon-reload", $"sudo -n systemctl enable {service}", $"sudo -n systemctl restart {service}"],
            rig.Commands.Calls.Where(x => x.StartsWith("sudo -n systemctl")));
        var status = rig.Manager.GetStatus();
        Assert.True(status is { Installed: true, ServiceActive: true, Error: null });
        Assert.Equal(RecordingCameraState.Recording, Assert.Single(status.Cameras).State);
    }

    [Fact]
    public async Task Recording_left_to_the_host_only_resolves_the_cameras()
    {
        using var rig = new Rig(options => options.ManageMediaMtx = false);

        await rig.RoundAsync();

        Assert.DoesNotContain(rig.Commands.Calls, x => x.StartsWith("sudo") || x.StartsWith("systemctl"));
        Assert.False(File.Exists(Path.Combine(rig.Root, "install", "mediamtx.yml")));
        Assert.Equal(RecordingCameraState.Connecting, Assert.Single(rig.Manager.GetStatus().Cameras).State);
    }

    [Fact]
    public async Task Camera_by_host_gets_its_stream_chosen_and_its_encoder_set_over_onvif()
    {
        using var rig = new Rig(options => options.Cameras =
        [
            new RecordingCameraDefinition
            {
                Id = "yard", Host = "camera.test:8080", Username = "user", Password = "p@ss",
                Quality = new RecordingQuality { Stream = RecordingStream.Sub, Width = 320, Height = 180 },
            },
        ]);

        await rig.RoundAsync();

        var set = rig.Camera.SetConfiguration!;
        Assert.Equal("encoder_sub", set.Attribute("token")!.Value);
        Assert.Equal(["320", "180"], set.Descendants().Where(x => x.Name.LocalName is "Width" or "Height").Select(x => x.Value));
        Assert.Contains("source: 'rtsp://user:p%40ss@camera.test:554/sub'", File.ReadAllText(Path.Combine(rig.Root, "install", "mediamtx.yml")));
        Assert.Equal("sub: H264 320x180 25 fps 4096 kb/s GOP 50", rig.Manager.GetStatus().Cameras[0].StreamDescription);
    }

    [Fact]
    public async Task Status_reports_the_storage_and_each_camera_and_raises_each_state_change()
    {
        using var rig = new Rig();
        Rig.WriteFile(Path.Combine(rig.Storage, "recordings", "door", "2026-03-01_08-00-00-000000.mp4"), 10, Now);
        var changes = new List<(RecordingCameraState, RecordingCameraState)>();
        rig.Manager.StatusChanged += (_, e) => changes.Add((e.PreviousState, e.Status.State));

        rig.MediaMtx.Online["door"] = false;
        await rig.RoundAsync();
        rig.MediaMtx.Online["door"] = true;
        await rig.RoundAsync();

        Assert.Equal([(RecordingCameraState.Pending, RecordingCameraState.Connecting), (RecordingCameraState.Connecting, RecordingCameraState.Recording)], changes);
        var status = rig.Manager.GetStatus();
        Assert.True(status is { Enabled: true, Supported: true, Installed: true, ServiceActive: true, UsbDiskInUse: false, Error: null });
        Assert.Equal(rig.Storage, status.StorageDirectory);
        Assert.True(status.FreeSpaceBytes > 0 && status.DiskUsedPercent is > 0 and < 100);
        var camera = Assert.Single(status.Cameras);
        Assert.Equal((5000, 2), (camera.InboundBytes, camera.FramesInError));
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero), camera.OnlineSince);
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero), camera.RecordedSince);
    }

    [Fact]
    public async Task Runtime_settings_change_cameras_limits_storage_and_stop_a_disabled_recorder_after_its_delay()
    {
        using var rig = new Rig(options => options.DisabledStopDelay = TimeSpan.FromMinutes(2));
        var manager = rig.Manager;
        await rig.RoundAsync();
        var service = rig.Provider.GetRequiredService<IOptions<RecordingsOptions>>().Value.ServiceName;

        manager.Configure([.. manager.Cameras, new RecordingCameraDefinition { Id = "yard", RtspUrl = "rtsp://camera.test/yard" }]);
        Assert.Equal(["door", "yard"], manager.Cameras.Select(x => x.Id));
        Assert.Throws<ArgumentOutOfRangeException>(() => manager.SetMaxDiskUsagePercent(100));
        manager.SetMaxDiskUsagePercent(50);
        manager.SetUsbStorage(true);
        Assert.True(manager is { MaxDiskUsagePercent: 50, UsbStorage: true });
        Assert.Equal(Path.Combine(rig.Storage, "clips"), manager.ClipsDirectory);

        manager.SetEnabled(false);
        rig.Time.Advance(TimeSpan.FromMinutes(1));
        await rig.RoundAsync();
        Assert.DoesNotContain($"sudo -n systemctl stop {service}", rig.Commands.Calls);
        rig.Time.Advance(TimeSpan.FromMinutes(1));
        await rig.RoundAsync();
        Assert.Contains($"sudo -n systemctl stop {service}", rig.Commands.Calls);
        Assert.False(manager.Enabled || manager.GetStatus().ServiceActive);
    }

    [Fact]
    public async Task Usb_storage_records_under_its_own_folder_on_a_mounted_usb_partition()
    {
        using var rig = new Rig(options => options.UsbStorage = true);
        var stick = Directory.CreateDirectory(Path.Combine(rig.Root, "stick")).FullName;
        rig.Commands.Lsblk = $$"""
            {"blockdevices": [
              {"name": "sda", "tran": "sata", "children": [{"name": "sda1", "path": "/dev/sda1", "fstype": "ext4", "mountpoint": "/", "size": 9000000000}]},
              {"name": "sdb", "tran": "usb", "children": [{"name": "sdb1", "path": "/dev/sdb1", "fstype": "vfat", "label": "REC", "mountpoint": "{{stick}}", "size": "1000"}]}
            ]}
            """;

        await rig.RoundAsync();

        var status = rig.Manager.GetStatus();
        Assert.True(status is { UsbDiskInUse: true, Error: null });
        Assert.Equal(Path.Combine(stick, "raltevex-recordings"), status.StorageDirectory);
        Assert.True(Directory.Exists(Path.Combine(stick, "raltevex-recordings", "recordings")));
    }

    [Fact]
    public async Task Storage_limits_delete_the_oldest_recordings_and_clips_but_each_cameras_newest_segment()
    {
        using var rig = new Rig();
        var door = Path.Combine(rig.Storage, "recordings", "door");
        var yard = Path.Combine(rig.Storage, "recordings", "yard");
        Rig.WriteFile(Path.Combine(door, "a.mp4"), 100, Now.AddHours(-3));
        Rig.WriteFile(Path.Combine(door, "b.mp4"), 100, Now.AddHours(-2));
        Rig.WriteFile(Path.Combine(door, "c.mp4"), 100, Now.AddHours(-1));
        Rig.WriteFile(Path.Combine(yard, "only.mp4"), 100, Now.AddHours(-4));
        var clip = Rig.WriteFile(Path.Combine(rig.Storage, "clips", "2026-03-01", "clip.mp4"), 100, Now.AddHours(-1));
        Rig.WriteFile(Path.ChangeExtension(clip, ".json"), 10, Now.AddHours(-1));
        rig.Manager.SetMaxDiskUsagePercent(1);

        await rig.RoundAsync();

        Assert.Equal(["c.mp4"], Directory.GetFiles(door).Select(Path.GetFileName));
        Assert.Equal(["only.mp4"], Directory.GetFiles(yard).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(rig.Storage, "clips")));
    }

    [Fact]
    public async Task Event_clip_is_queued_across_restarts_then_cut_with_its_metadata_when_due()
    {
        using var rig = new Rig();
        rig.MediaMtx.Online["door"] = true;
        rig.MediaMtx.Spans["door"] = [new RecordedSpan(Now.AddMinutes(-1), TimeSpan.FromMinutes(3))];
        await rig.RoundAsync();
        var request = new ClipRequest { CameraId = "door", EventId = "evt/1", Label = "Person Seen", EventTime = Now };
        var job = rig.Clips.Enqueue(request);
        Assert.Equal(job.Id, rig.Clips.Enqueue(request with { }).Id);
        using (var restarted = new Rig(root: rig.Root))
        {
            Assert.Equal(job.Id, Assert.Single(restarted.Clips.PendingJobs).Id);
        }

        ClipResult? finished = null;
        rig.Clips.ClipFinished += (_, e) => finished = e.Result;
        rig.Time.Advance(TimeSpan.FromSeconds(49));
        await rig.Clips.ProcessDueJobsAsync();
        Assert.Null(finished);
        rig.Time.Advance(TimeSpan.FromSeconds(1));
        await rig.Clips.ProcessDueJobsAsync();

        var file = Path.Combine(rig.Storage, "clips", "2026-03-01", "20260301T100000Z_door_Person-Seen_evt-1.mp4");
        Assert.Equal(ClipOutcome.Completed, finished!.Outcome);
        Assert.Equal(file, finished.FilePath);
        Assert.Equal("media of door from 09:59:15 for 90 s", File.ReadAllText(file));
        Assert.Contains("\"outcome\": \"Completed\"", File.ReadAllText(Path.ChangeExtension(file, ".json")));
        Assert.Empty(rig.Clips.PendingJobs);
    }

    [Fact]
    public async Task Timeline_lists_the_recorded_spans_and_export_writes_a_span_saying_how_complete_it_is()
    {
        using var rig = new Rig();
        var later = new RecordedSpan(Now.AddMinutes(-2), TimeSpan.FromMinutes(1));
        var earlier = new RecordedSpan(Now.AddMinutes(-10), TimeSpan.FromMinutes(1));
        rig.MediaMtx.Spans["door"] = [later, earlier];
        var target = Path.Combine(rig.Root, "export.mp4");

        var spans = await rig.Clips.ListRecordedAsync("door", Now.AddHours(-1), Now);
        var result = await rig.Clips.ExportAsync("door", Now.AddMinutes(-2.5), TimeSpan.FromMinutes(1), target);

        Assert.Equal([earlier, later], spans);
        Assert.Equal(ClipOutcome.Partial, result.Outcome);
        Assert.Equal(TimeSpan.FromSeconds(30), result.Recorded);
        Assert.Equal("media of door from 09:58:00 for 30 s", File.ReadAllText(target));
    }

    [Fact]
    public async Task Clip_browsing_lists_packages_newest_first_and_clips_with_metadata_inside_the_clips_directory_only()
    {
        using var rig = new Rig();
        await rig.RoundAsync();
        var clips = Path.Combine(rig.Storage, "clips");
        Rig.WriteFile(Path.Combine(clips, "2026-02-28", "20260228T080000Z_door_a.mp4"), 10, Now.AddDays(-1));
        var clip = Rig.WriteFile(Path.Combine(clips, "2026-03-01", "20260301T090000Z_door_b.mp4"), 20, Now);
        File.WriteAllText(Path.ChangeExtension(clip, ".json"), """{"cameraId": "door", "eventId": "b", "outcome": "Partial"}""");
        Directory.SetLastWriteTimeUtc(Path.Combine(clips, "2026-02-28"), Now.AddDays(-1));

        Assert.Equal(["2026-03-01", "2026-02-28"], rig.Clips.ListPackages().Select(x => x.Name));
        Assert.Equal("2026-02-28", Assert.Single(rig.Clips.ListPackages(skip: 1, take: 1)).Name);
        var info = Assert.Single(rig.Clips.ListClips("2026-03-01"));
        Assert.Equal(("2026-03-01/20260301T090000Z_door_b.mp4", "b", ClipOutcome.Partial), (info.RelativePath, info.Metadata.EventId, info.Metadata.Outcome));
        Assert.Equal(clip, rig.Clips.GetClipPath(info.RelativePath));
        Assert.Null(rig.Clips.GetClipPath("../recordings/door/x.mp4"));
        Assert.Empty(rig.Clips.ListClips(".."));
    }
}
