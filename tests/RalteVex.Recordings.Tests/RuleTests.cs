using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.MediaMtx;
using RalteVex.Recordings.Models;
using RalteVex.Recordings.Onvif;
using RalteVex.Recordings.Services;
using RalteVex.Recordings.Storage;

namespace RalteVex.Recordings.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on, grouped by part.</summary>
public sealed class RuleTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Command_runner_reports_output_exit_codes_time_outs_and_programs_that_cannot_start()
    {
        var runner = new CommandRunner();
        var minute = TimeSpan.FromMinutes(1);

        var success = await runner.RunAsync("sh", ["-c", "echo out; echo err >&2"], minute, CancellationToken.None);
        var failure = await runner.RunAsync("sh", ["-c", "echo broken >&2; exit 3"], minute, CancellationToken.None);
        var slow = await runner.RunAsync("sleep", ["30"], TimeSpan.FromMilliseconds(200), CancellationToken.None);
        var missing = await runner.RunAsync("no-such-program-here", [], minute, CancellationToken.None);

        Assert.True(success.Succeeded);
        Assert.Equal("out\n", success.StandardOutput);
        Assert.Equal((false, "exit code 3: broken"), (failure.Succeeded, failure.Describe()));
        Assert.Equal((false, "timed out"), (slow.Succeeded, slow.Describe()));
        Assert.False(missing.Succeeded);
        Assert.Contains("no-such-program-here cannot be started", missing.Describe());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.RunAsync("sleep", ["30"], minute, new CancellationTokenSource(200).Token));
    }

    [Fact]
    public async Task Linux_layer_mounts_foreign_file_systems_with_the_owners_ids_and_names_a_failed_command()
    {
        var commands = new FakeCommands();
        var linux = new LinuxSystem(commands);
        var owner = new LinuxIdentity("recorder", "recorder", 1000, 1001);

        await linux.MountAsync("/dev/sdb1", "/mnt/x", "exfat", owner, CancellationToken.None);
        await linux.MountAsync("/dev/sdb2", "/mnt/y", "ext4", owner, CancellationToken.None);
        var failing = new LinuxSystem(new FailingCommands());
        var exception = await Assert.ThrowsAsync<RecordingsException>(() => failing.GetMachineAsync(CancellationToken.None));

        Assert.Contains("sudo -n mount -o uid=1000,gid=1001,umask=022,noatime /dev/sdb1 /mnt/x", commands.Calls);
        Assert.Contains("sudo -n mount -o noatime /dev/sdb2 /mnt/y", commands.Calls);
        Assert.Equal("'uname -m' failed (exit code 1: denied)", exception.Message);
        Assert.Equal("/media/my stick\\x", LinuxSystem.DecodeMountPath("/media/my\\040stick\\134x"));
    }

    [Fact]
    public async Task Recorder_install_refuses_an_unknown_machine_and_a_missing_archive_and_keeps_an_unchanged_binary()
    {
        using var rig = new Rig();
        var host = rig.Provider.GetRequiredService<IMediaMtxHost>();

        Assert.True(await host.EnsureBinaryAsync(CancellationToken.None));
        Assert.False(await host.EnsureBinaryAsync(CancellationToken.None));
        rig.Commands.Machine = "mips";
        var unknown = await Assert.ThrowsAsync<RecordingsException>(() => host.EnsureBinaryAsync(CancellationToken.None));
        rig.Commands.Machine = "aarch64";
        var missing = await Assert.ThrowsAsync<RecordingsException>(() => host.EnsureBinaryAsync(CancellationToken.None));

        Assert.Contains("'mips'", unknown.Message);
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "mediamtx", "mediamtx_linux_arm64.tar.gz"), missing.Message);
    }

    [Fact]
    public async Task Recording_shows_a_failed_install_on_every_camera_and_waits_before_trying_again()
    {
        using var rig = new Rig();
        rig.Commands.Machine = "mips";

        await rig.RoundAsync();
        rig.Commands.Machine = "x86_64";
        rig.Time.Advance(TimeSpan.FromMinutes(9));
        await rig.RoundAsync();

        var status = rig.Manager.GetStatus();
        Assert.StartsWith("Installing MediaMTX failed: ", status.Error);
        Assert.Equal(RecordingCameraState.Error, status.Cameras[0].State);
        rig.Time.Advance(TimeSpan.FromMinutes(1));
        await rig.RoundAsync();
        Assert.True(rig.Manager.GetStatus() is { Installed: true, Error: null });
    }

    [Fact]
    public void Recorder_configuration_and_unit_carry_the_retention_and_the_usb_mount_check()
    {
        var options = new RecordingsOptions { RecordingRetention = TimeSpan.FromDays(2) };
        var config = MediaMtxConfiguration.BuildConfig(options, "/data/", [new MediaMtxSource("b", "rtsp://it's"), new MediaMtxSource("a", "rtsp://x")]);
        var unit = MediaMtxConfiguration.BuildSystemdUnit(options, "/opt/r/mediamtx", "/opt/r/mediamtx.yml", new LinuxIdentity("u", "g", 1, 2), "/mnt/usb");

        Assert.Contains("recordDeleteAfter: 172800s", config);
        Assert.Contains("recordPath: '/data/recordings/%path/%Y-%m-%d_%H-%M-%S-%f'", config);
        Assert.Contains("  a:\n    source: 'rtsp://x'\n  b:\n    source: 'rtsp://it''s'\n", config.ReplaceLineEndings("\n"));
        Assert.Contains("ExecStartPre=/bin/sh -c 'mountpoint -q \"/mnt/usb\"'", unit);
        Assert.Contains("ExecStart=/opt/r/mediamtx /opt/r/mediamtx.yml", unit);
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 8, 15, 30, 123, 456, TimeSpan.Zero),
            MediaMtxConfiguration.SegmentStart("2026-03-01_08-15-30-123456", TimeZoneInfo.Utc));
        Assert.Null(MediaMtxConfiguration.SegmentStart("2026-03-01_08-15-30-123", TimeZoneInfo.Utc));
    }

    [Fact]
    public void Recorder_api_answers_are_read_under_either_field_name_and_open_spans_are_left_out()
    {
        var paths = MediaMtxClient.ParsePaths(JsonDocument.Parse("""
            {"items": [{"name": "door", "ready": true, "readyTime": "2026-03-01T09:00:00Z", "bytesReceived": 7},
                       {"confName": "yard", "name": "yard_x", "online": false}]}
            """).RootElement);
        var spans = MediaMtxClient.ParseSpans(JsonDocument.Parse("""
            [{"start": "2026-03-01T09:00:00Z", "duration": 60}, {"start": "2026-03-01T08:00:00Z"}]
            """).RootElement);

        Assert.Equal(new MediaMtxPathInfo("door", true, new DateTimeOffset(Now.AddHours(-1)), 7, 0), paths[0]);
        Assert.Equal(("yard", false), (paths[1].Name, paths[1].Online));
        Assert.Equal(new RecordedSpan(new DateTimeOffset(Now.AddHours(-1)), TimeSpan.FromMinutes(1)), Assert.Single(spans));
        Assert.Equal(new Uri("http://127.0.0.1:9996/"), MediaMtxClient.LocalBaseUri("0.0.0.0:9996"));
    }

    [Theory]
    [InlineData("intruder", 1280, "ONVIF GetCapabilities failed (HTTP 400, ter:NotAuthorized): Sender not authorized")]
    [InlineData("user", 1000, "Camera yard profile main cannot do 1000x1000 (can: 640x360, 320x180)")]
    public async Task Camera_failure_shows_as_its_error(string username, int size, string error)
    {
        using var rig = new Rig(options => options.Cameras =
        [
            new RecordingCameraDefinition
            {
                Id = "yard", Host = "camera.test", Username = username, Password = "p@ss",
                Quality = new RecordingQuality { Width = size, Height = size },
            },
        ]);

        await rig.RoundAsync();

        var camera = Assert.Single(rig.Manager.GetStatus().Cameras);
        Assert.Equal((RecordingCameraState.Error, error), (camera.State, camera.Error));
        Assert.DoesNotContain("source:", File.ReadAllText(Path.Combine(rig.Root, "install", "mediamtx.yml")));
    }

    [Fact]
    public async Task Camera_that_failed_is_asked_again_after_1_2_4_8_then_10_minutes()
    {
        using var rig = new Rig(options => options.Cameras =
            [new RecordingCameraDefinition { Id = "yard", Host = "camera.test", Username = "intruder" }]);
        await rig.RoundAsync();

        foreach (var minutes in new[] { 1, 2, 4, 8, 10, 10 })
        {
            var asked = rig.Camera.Operations.Count;
            rig.Time.Advance(TimeSpan.FromMinutes(minutes) - TimeSpan.FromSeconds(1));
            await rig.RoundAsync();
            Assert.Equal(asked, rig.Camera.Operations.Count);
            rig.Time.Advance(TimeSpan.FromSeconds(1));
            await rig.RoundAsync();
            Assert.True(rig.Camera.Operations.Count > asked, $"not asked again after {minutes} minutes");
        }
    }

    [Fact]
    public void Camera_profile_is_chosen_by_token_or_by_stream_and_never_without_video()
    {
        static OnvifProfile Profile(string token, int? width) =>
            new(token, token, width is null ? null! : new OnvifVideoEncoder("e" + token, "H264", width, width, 25, 1000, 50, new System.Xml.Linq.XElement("e")));
        var profiles = new[] { Profile("audio", null), Profile("low", 320), Profile("high", 1920), Profile("mid", 640) };

        Assert.Equal("mid", StreamSourceResolver.SelectProfile(profiles, new RecordingQuality { ProfileToken = "MID" })!.Token);
        Assert.Null(StreamSourceResolver.SelectProfile(profiles, new RecordingQuality { ProfileToken = "none" }));
        Assert.Equal("high", StreamSourceResolver.SelectProfile(profiles, new RecordingQuality())!.Token);
        Assert.Equal("mid", StreamSourceResolver.SelectProfile(profiles, new RecordingQuality { Stream = RecordingStream.Sub })!.Token);
        Assert.Equal("low", StreamSourceResolver.SelectProfile(profiles, new RecordingQuality { Stream = RecordingStream.Lowest })!.Token);
    }

    [Fact]
    public void Camera_credentials_are_escaped_into_a_url_without_any_and_taken_out_for_logs()
    {
        Assert.Equal("rtsp://a%3Ab:p%40ss@cam/live?x=@", RtspUrls.WithCredentials("rtsp://cam/live?x=@", "a:b", "p@ss"));
        Assert.Equal("rtsp://me@cam/live", RtspUrls.WithCredentials("rtsp://me@cam/live", "a", "b"));
        Assert.Equal("rtsp://cam/live", RtspUrls.Redact("rtsp://a:b@cam/live"));
        Assert.Equal("rtsp://cam/live@x", RtspUrls.Redact("rtsp://cam/live@x"));
    }

    [Theory]
    [InlineData(null, "http://cam/live", 640, 360, "has an invalid RtspUrl")]
    [InlineData(null, "rtsp://cam/live", 640, 360, "sets encoder values, which needs ONVIF")]
    [InlineData("cam", null, 640, null, "must set Width and Height together")]
    public void Camera_definition_without_a_usable_stream_is_refused(string? host, string? rtspUrl, int? width, int? height, string message)
    {
        var camera = new RecordingCameraDefinition { Id = "door", Host = host, RtspUrl = rtspUrl, Quality = new RecordingQuality { Width = width, Height = height } };

        Assert.Contains(message, Assert.Throws<ArgumentException>(camera.Validate).Message);
    }

    [Fact]
    public void Usb_partition_is_a_usb_one_by_label_never_a_system_mount_mounted_first_then_biggest()
    {
        var partitions = StorageLocator.ParseLsblk("""
            {"blockdevices": [
              {"name": "sda", "tran": "usb", "children": [{"name": "sda1", "fstype": "ext4", "mountpoint": "/", "size": 900}]},
              {"name": "sdb", "tran": "usb", "children": [{"name": "sdb1", "fstype": "vfat", "label": "A", "size": 100},
                                                          {"name": "sdb2", "fstype": "swap", "size": 999}]},
              {"name": "sdc", "tran": "usb", "fstype": "exfat", "label": "B", "size": 500},
              {"name": "nvme0n1", "tran": "nvme", "children": [{"name": "p1", "fstype": "ext4", "size": 5000}]}
            ]}
            """);

        Assert.Equal("/dev/sdc", StorageLocator.ChoosePartition(partitions, null)!.Device);
        Assert.Equal("/dev/sdb1", StorageLocator.ChoosePartition(partitions, "a")!.Device);
        Assert.Null(StorageLocator.ChoosePartition(partitions, "C"));
        var mounted = partitions.Select(x => x.Device == "/dev/sdb1" ? x with { MountPoint = "/media/a" } : x).ToList();
        Assert.Equal("/dev/sdb1", StorageLocator.ChoosePartition(mounted, null)!.Device);
    }

    [Fact]
    public async Task Usb_storage_that_cannot_be_mounted_falls_back_without_an_error_or_stops_the_recorder_with_its_reason()
    {
        using var rig = new Rig(options => options.UsbStorage = true);
        var mountPoint = Path.Combine(rig.Root, "usb");
        rig.Commands.Lsblk = """{"blockdevices": [{"name": "sdb", "tran": "usb", "children": [{"name": "sdb1", "fstype": "vfat", "size": 10}]}]}""";

        await rig.RoundAsync();
        Assert.Contains($"sudo -n mount -o uid=1000,gid=1000,umask=022,noatime /dev/sdb1 {mountPoint}", rig.Commands.Calls);
        var status = rig.Manager.GetStatus();
        Assert.Equal((rig.Storage, false, null), (status.StorageDirectory, status.UsbDiskInUse, status.Error));

        rig.Provider.GetRequiredService<IOptions<RecordingsOptions>>().Value.UsbFallbackToStorageDirectory = false;
        rig.Commands.Lsblk = """{"blockdevices": []}""";
        await rig.RoundAsync();
        status = rig.Manager.GetStatus();
        Assert.Equal((null, false, "No USB disk with a file system is plugged in"), (status.StorageDirectory, status.ServiceActive, status.Error));
        Assert.Equal(RecordingCameraState.NoStorage, status.Cameras[0].State);

        rig.Manager.SetUsbStorage(false);
        await rig.RoundAsync();
        Assert.True(rig.Manager.GetStatus() is { Error: null, ServiceActive: true });
    }

    [Fact]
    public async Task Storage_cap_deletes_only_what_it_is_over_and_expired_clips_go_under_any_limit()
    {
        using var rig = new Rig(options => (options.MaxStorageMegabytes, options.ClipRetention) = (1, TimeSpan.FromDays(1)));
        var door = Path.Combine(rig.Storage, "recordings", "door");
        for (var hour = 5; hour >= 1; hour--)
        {
            Rig.WriteFile(Path.Combine(door, $"{hour}.mp4"), 300_000, Now.AddHours(-hour));
        }

        var old = Rig.WriteFile(Path.Combine(rig.Storage, "clips", "p", "old.mp4"), 1, Now.AddDays(-2));
        Rig.WriteFile(Path.ChangeExtension(old, ".json"), 1, Now.AddDays(-2));
        var recent = Rig.WriteFile(Path.Combine(rig.Storage, "clips", "p", "recent.mp4"), 1, Now.AddMinutes(-30));

        await rig.RoundAsync();

        Assert.Equal(["1.mp4", "2.mp4", "3.mp4"], Directory.GetFiles(door).Select(Path.GetFileName).Order());
        Assert.Equal([recent], Directory.GetFiles(Path.Combine(rig.Storage, "clips", "p")));
    }

    [Fact]
    public void Storage_disk_limit_aims_one_percent_below_it()
    {
        using var rig = new Rig();
        var guard = (StorageGuard)rig.Provider.GetRequiredService<IStorageGuard>();
        const long gigabyte = 1_000_000_000;

        Assert.Equal(7 * gigabyte, guard.BytesOverDiskLimit(new DiskUsage(96 * gigabyte, 4 * gigabyte)));
        Assert.Equal(0, guard.BytesOverDiskLimit(new DiskUsage(90 * gigabyte, 10 * gigabyte)));
    }

    [Theory]
    [InlineData("yard", "e", 10, 10, "Camera 'yard' is not recorded")]
    [InlineData("door", " ", 10, 10, "needs an EventId")]
    [InlineData("door", "e", 1800, 1, "is not allowed")]
    [InlineData("door", "e", 0, 0, "is not allowed")]
    public void Event_clip_request_is_refused_for_an_unknown_camera_no_event_id_or_a_bad_window(string camera, string eventId, int before, int after, string message)
    {
        using var rig = new Rig();
        var request = new ClipRequest
        {
            CameraId = camera, EventId = eventId, EventTime = Now,
            Before = TimeSpan.FromSeconds(before), After = TimeSpan.FromSeconds(after),
        };

        Assert.Contains(message, Assert.Throws<ArgumentException>(() => rig.Clips.Enqueue(request)).Message);
        Assert.Empty(rig.Clips.PendingJobs);
    }

    [Fact]
    public async Task Event_clip_waits_while_the_camera_records_then_is_cut_as_partial_once_it_stopped()
    {
        using var rig = new Rig();
        rig.MediaMtx.Online["door"] = true;
        rig.MediaMtx.Spans["door"] = [new RecordedSpan(Now.AddMinutes(-1), TimeSpan.FromSeconds(80))];
        await rig.RoundAsync();
        var job = rig.Clips.Enqueue(new ClipRequest { CameraId = "door", EventId = "e", EventTime = Now });
        ClipResult? finished = null;
        rig.Clips.ClipFinished += (_, e) => finished = e.Result;

        rig.Time.Advance(job.DueAt - rig.Time.GetUtcNow());
        await rig.Clips.ProcessDueJobsAsync();
        var waiting = Assert.Single(rig.Clips.PendingJobs);
        Assert.Equal((1, "Recorded only until 10:00:20"), (waiting.Attempts, waiting.LastError));

        rig.Time.Advance(TimeSpan.FromSeconds(60));
        await rig.Clips.ProcessDueJobsAsync();
        Assert.Equal(2, Assert.Single(rig.Clips.PendingJobs).Attempts);

        rig.MediaMtx.Online["door"] = false;
        await rig.RoundAsync();
        await rig.Clips.ProcessDueJobsAsync();
        Assert.Equal(ClipOutcome.Partial, finished!.Outcome);
        Assert.Equal(TimeSpan.FromSeconds(65), finished.Recorded);
    }

    [Fact]
    public async Task Event_clip_with_nothing_recorded_gives_up_after_the_maximum_wait()
    {
        using var rig = new Rig(options => options.ClipMaxWait = TimeSpan.FromMinutes(5));
        await rig.RoundAsync();
        var job = rig.Clips.Enqueue(new ClipRequest { CameraId = "door", EventId = "e", EventTime = Now });
        ClipResult? finished = null;
        rig.Clips.ClipFinished += (_, e) => finished = e.Result;

        rig.Time.Advance(job.DueAt - rig.Time.GetUtcNow() + TimeSpan.FromMinutes(4));
        await rig.Clips.ProcessDueJobsAsync();
        Assert.Equal("Nothing recorded in the range yet", Assert.Single(rig.Clips.PendingJobs).LastError);

        rig.Time.Advance(TimeSpan.FromMinutes(1));
        await rig.Clips.ProcessDueJobsAsync();
        Assert.Equal(ClipOutcome.NoRecording, finished!.Outcome);
        Assert.Empty(rig.Clips.PendingJobs);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(rig.Storage, "clips")));
    }

    private sealed class FailingCommands : ICommandRunner
    {
        public Task<CommandResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(new CommandResult(1, string.Empty, "denied\n"));
    }
}
