using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteVex.Recordings.Models;
using RalteVex.Recordings.MediaMtx;
using RalteVex.Recordings.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.Services;

internal sealed class EventClipService : IEventClipService
{
    /// <summary>
    /// A clip covers an event, not a session - a day of continuous recording is not a clip.
    /// </summary>
    private static readonly TimeSpan MaxClipLength = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How close to the end of the range the recording has to be to call the clip whole. Segment
    /// boundaries and the timestamps of the client differ by a fraction of a second.
    /// </summary>
    private static readonly TimeSpan CoverageTolerance = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How close to its due time a job has to be before a recording that merely <em>stopped</em> is
    /// considered to be the end and not a gap (<c>TailGrace</c>).
    /// <para>
    /// The cut is made at the instant the alarm is raised, but a spool is closed segment by segment -
    /// what already flushed out ends at <c>RecordPartDuration</c> after the recording started. If the
    /// coverage ends short of the range there, the clip is incomplete and the job waits until the
    /// missing content is on disk.
    /// </para>
    /// </summary>
    private static readonly TimeSpan TailGrace = TimeSpan.FromSeconds(30);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The metadata file is read and written by others than this service - indented, camel-cased and
    /// with the outcome as its name and not as a number.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string JobsFileName = "clip-jobs.json";

    private readonly RecordingsOptions _options;
    private readonly IRecordingManager _recordingManager;
    private readonly IMediaMtxClient _mediaMtxClient;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<EventClipService> _logger;
    private readonly object _jobsLock = new();

    private List<ClipJob> _jobs;
    private bool _persistWarningLogged;

    public EventClipService(IOptions<RecordingsOptions> options, IRecordingManager recordingManager,
        IMediaMtxClient mediaMtxClient, TimeProvider timeProvider, ILogger<EventClipService> logger)
    {
        _options = options.Value;
        _recordingManager = recordingManager;
        _mediaMtxClient = mediaMtxClient;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler<ClipFinishedEventArgs> ClipFinished;

    private string JobsPath => Path.Combine(_options.ResolvedStateDirectory, JobsFileName);

    /// <inheritdoc />
    public IReadOnlyList<ClipJob> PendingJobs
    {
        get
        {
            lock (_jobsLock)
            {
                // A copy is returned, so callers never enumerate the list while it is being
                // changed under the lock.
                return Jobs().ToList();
            }
        }
    }

    /// <inheritdoc />
    public ClipJob Enqueue(ClipRequest request)
    {
        // anything else is not recorded by this library - the clip can never be made and the import
        // notice never be answered, so the mistake is not allowed to turn into an eternal queue entry
        if (!_recordingManager.Cameras.Any(x => string.Equals(x.Id, request.CameraId,
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"Camera '{request.CameraId}' is not recorded");
        }

        if (string.IsNullOrWhiteSpace(request.EventId))
        {
            throw new ArgumentException("A clip request needs an EventId");
        }

        // mainly for import notices that arrive after the event - a problem found only when the
        // clip is being made would leave the notice insisting that it is processing
        var before = request.Before ?? _options.ClipBefore;
        var after = request.After ?? _options.ClipAfter;
        // For example, 25 minutes before plus 10 minutes after is 35 minutes and is refused. Zero
        // on both sides is refused as well, because the clip would be empty.
        if (before < TimeSpan.Zero || after < TimeSpan.Zero || before + after <= TimeSpan.Zero ||
            before + after > MaxClipLength)
        {
            throw new ArgumentException(
                $"Clip of {before} before and {after} after the event is not allowed (max {MaxClipLength} in total)");
        }

        lock (_jobsLock)
        {
            var jobs = Jobs();

            // most likely a clip already requested - the most likely double reporter is the import of a
            // boot, which reports every event the camera remembered for the same time again
            var duplicate = jobs.FirstOrDefault(x => string.Equals(x.Request.CameraId, request.CameraId,
                StringComparison.OrdinalIgnoreCase) && x.Request.EventId == request.EventId &&
                x.Request.EventTime == request.EventTime);
            // The earlier job is returned unchanged, even if this request asks for different
            // Before or After values.
            if (duplicate != null)
            {
                return duplicate;
            }

            var job = Plan(request, before, after, _options.ClipSettleDelay);
            jobs.Add(job);
            Persist(jobs);

            _logger.LogInformation(
                "Clip queued: camera {CameraId}, event {EventId} at {EventTime:O}, {Start:HH:mm:ss}-{End:HH:mm:ss} UTC, due {DueAt:HH:mm:ss}",
                request.CameraId, request.EventId, request.EventTime, job.Start.UtcDateTime,
                job.End.UtcDateTime, job.DueAt.UtcDateTime);
            return job;
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<RecordedSpan>> ListRecordedAsync(string cameraId, DateTimeOffset from,
        DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        return _mediaMtxClient.ListSpansAsync(cameraId, from, to, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ClipResult> ExportAsync(string cameraId, DateTimeOffset start, TimeSpan duration,
        string filePath, CancellationToken cancellationToken = default)
    {
        var job = new ClipJob
        {
            Id = Guid.NewGuid(),
            Request = new ClipRequest { CameraId = cameraId, EventId = "export", EventTime = start },
            Start = start,
            Duration = duration,
            DueAt = start + duration,
            FilePath = filePath
        };
        var spans = await _mediaMtxClient.ListSpansAsync(cameraId, job.Start, job.End, cancellationToken);
        // An export has no settle delay and no retry. Anything recorded in the range is cut at
        // once, and nothing recorded is an immediate NoRecording result.
        if (Coverage(spans, job.Start, job.End) <= TimeSpan.Zero)
        {
            return new ClipResult { Job = job, Outcome = ClipOutcome.NoRecording };
        }

        return await CutAsync(job, spans, filePath, cancellationToken);
    }

    /// <inheritdoc />
    public async Task ProcessDueJobsAsync(CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        List<ClipJob> due;
        lock (_jobsLock)
        {
            // This is a snapshot taken under the lock, ordered oldest due first. Jobs queued while
            // this pass runs wait for the next pass.
            due = Jobs().Where(x => x.DueAt <= now).OrderBy(x => x.DueAt).ToList();
        }

        foreach (var job in due)
        {
            // The cut runs outside the lock, so the queue can change meanwhile. The job is looked
            // up again by Id before its entry is updated or removed.
            var (result, error) = await TryCutAsync(job, now, cancellationToken);

            lock (_jobsLock)
            {
                var jobs = Jobs();
                var index = jobs.FindIndex(x => x.Id == job.Id);
                // The job is no longer in the queue, so nothing is persisted or reported for it.
                if (index < 0)
                {
                    continue;
                }

                if (result == null)
                {
                    // A job that is not finished stays queued with one more attempt and its last
                    // error. It is still due, so the next pass tries it again.
                    jobs[index] = job with { Attempts = job.Attempts + 1, LastError = error };
                }
                else
                {
                    // A result of any outcome, including Failed and NoRecording, ends the job. It
                    // is never retried after this.
                    jobs.RemoveAt(index);
                }

                Persist(jobs);
            }

            // The handlers run after the lock is released and after the job has left the persisted
            // queue.
            if (result != null)
            {
                Report(result);
            }
        }
    }

    private async Task<(ClipResult result, string error)> TryCutAsync(ClipJob job, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // For example, with a ClipMaxWait of 10 minutes, a job due at 10:00:40 stops waiting at
        // 10:10:40. From then on, every shortfall becomes a final result instead of a retry.
        var giveUp = now >= job.DueAt + _options.ClipMaxWait;
        var directory = _recordingManager.ClipsDirectory;
        if (directory == null)
        {
            return giveUp ? (Finished(job, ClipOutcome.Failed, "No storage for clips"), null) : (null, "No storage for clips");
        }

        try
        {
            var spans = await _mediaMtxClient.ListSpansAsync(job.Request.CameraId, job.Start, job.End,
                cancellationToken);
            if (Coverage(spans, job.Start, job.End) <= TimeSpan.Zero)
            {
                return giveUp ? (Finished(job, ClipOutcome.NoRecording, null), null) : (null, "Nothing recorded in the range yet");
            }

            // the cut is made at the alarm, but a spool is closed segment by segment: what already
            // flushed out still ends RecordPartDuration after the recording was started. Cutting there
            // would hand evidence that does not cover the range to the service that owns the storage -
            // a "Complete" clip would spend its one delivery while the rest of the range is minutes
            // away, and nothing would ever deliver again.
            var lastEnd = spans.Max(x => x.End);
            // The job waits only while all three hold: the recording ends more than a second short
            // of the range, the job has not reached its give-up time, and the camera is still
            // recording or less than TailGrace has passed since the due time. Once a stopped camera
            // is past TailGrace, the recording will not grow, so the clip is cut from what exists
            // and reported as Partial.
            if (lastEnd < job.End - CoverageTolerance && !giveUp &&
                (IsRecording(job.Request.CameraId) || now < job.DueAt + TailGrace))
            {
                return (null, $"Recorded only until {lastEnd:HH:mm:ss}");
            }

            var filePath = Path.Combine(directory, RelativePath(job));
            var result = await CutAsync(job, spans, filePath, cancellationToken, writeMetadata: true);
            return (result, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Clip {EventId} of camera {CameraId}: {Error}{Retry}", job.Request.EventId,
                job.Request.CameraId, e.Message, giveUp ? "" : " - will retry");
            return giveUp ? (Finished(job, ClipOutcome.Failed, e.Message), null) : (null, e.Message);
        }
    }

    private async Task<ClipResult> CutAsync(ClipJob job, IReadOnlyList<RecordedSpan> spans, string filePath,
        CancellationToken cancellationToken, bool writeMetadata = false)
    {
        // The cut is narrowed to where recording exists inside the range. Gaps between spans stay
        // inside the downloaded clip.
        var start = Max(job.Start, spans.Min(x => x.Start));
        var end = Min(job.End, spans.Max(x => x.End));
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        // written as .part and renamed once complete - the package is where other people read from
        var temporary = filePath + ".part";
        try
        {
            await using (var stream = File.Create(temporary))
            {
                await _mediaMtxClient.DownloadAsync(job.Request.CameraId, start, end - start, stream,
                    cancellationToken);
            }

            var size = new FileInfo(temporary).Length;
            if (size == 0)
            {
                throw new RecordingsException("MediaMTX returned an empty clip");
            }

            // Overwriting means the same event cut again replaces the earlier file instead of
            // failing.
            File.Move(temporary, filePath, overwrite: true);

            var recorded = Coverage(spans, job.Start, job.End);
            // For example, with a 40 s clip, 39.2 s recorded is Complete and 38.9 s is Partial.
            // The one-second tolerance absorbs segment boundary offsets.
            var outcome = recorded >= job.Duration - CoverageTolerance ? ClipOutcome.Completed : ClipOutcome.Partial;
            var metadata = writeMetadata
                ? WriteMetadata(job, filePath, start, end, recorded, outcome)
                : null;
            return new ClipResult
            {
                Job = job with { FilePath = filePath },
                Outcome = outcome,
                FilePath = filePath,
                MetadataPath = metadata,
                Recorded = recorded,
                SizeBytes = size
            };
        }
        finally
        {
            // This only finds a file when the download or the size check failed. After the move,
            // nothing is left under the temporary name.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ClipPackage> ListPackages(int skip = 0, int take = 50)
    {
        var directory = _recordingManager.ClipsDirectory;
        if (directory == null || !Directory.Exists(directory))
        {
            return Array.Empty<ClipPackage>();
        }

        // Paging is applied before folders without clips are dropped, so a page can hold fewer
        // than take entries. The page size is held between 1 and 500.
        return new DirectoryInfo(directory).EnumerateDirectories()
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 500))
            .Select(ToPackage)
            .Where(x => x.ClipCount > 0)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<ClipInfo> ListClips(string package)
    {
        var directory = _recordingManager.ClipsDirectory;
        if (directory == null || string.IsNullOrWhiteSpace(package) ||
            package != SafeName(package))
        {
            return Array.Empty<ClipInfo>();
        }

        var info = new DirectoryInfo(Path.Combine(directory, package));
        if (!info.Exists)
        {
            return Array.Empty<ClipInfo>();
        }

        return info.EnumerateFiles("*.mp4")
            .OrderBy(x => x.Name, StringComparer.Ordinal)
            .Select(x => new ClipInfo
            {
                RelativePath = package + "/" + x.Name,
                Package = package,
                SizeBytes = x.Length,
                Metadata = ReadMetadata(Path.ChangeExtension(x.FullName, StorageGuard.ClipMetadataExtension))
            })
            .ToList();
    }

    /// <inheritdoc />
    public string GetClipPath(string relativePath)
    {
        var directory = _recordingManager.ClipsDirectory;
        if (directory == null || string.IsNullOrWhiteSpace(relativePath) ||
            !relativePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // the relative path comes from the user - it may reach nothing outside the clips directory
        var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(directory, relativePath));
        return path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path) ? path : null;
    }

    private static ClipPackage ToPackage(DirectoryInfo directory)
    {
        var mp4 = directory.EnumerateFiles("*.mp4").ToList();
        var eventTimes = mp4.Select(x => EventTimeFromName(x.Name)).Where(x => x.HasValue).Select(x => x.Value)
            .ToList();
        return new ClipPackage
        {
            Name = directory.Name,
            ClipCount = mp4.Count,
            SizeBytes = mp4.Sum(x => x.Length),
            FirstEventTime = eventTimes.Count > 0 ? eventTimes.Min() : null,
            LastEventTime = eventTimes.Count > 0 ? eventTimes.Max() : null
        };
    }

    /// <summary>
    /// The time of the event, like it went into the file name in <c>RelativePath</c>.
    /// A clip named by someone else than this library is not promised any structure, so whatever
    /// does not parse simply has no time - the package is listed nevertheless.
    /// </summary>
    internal static DateTimeOffset? EventTimeFromName(string fileName)
    {
        // The first 16 characters are the timestamp written by RelativePath, for example
        // 20240101T093000Z.
        if (fileName.Length < 16 || !DateTimeOffset.TryParseExact(fileName[..16], "yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var time))
        {
            return null;
        }

        return time;
    }

    /// <summary>
    /// Anything that is not there or not readable is simply not there - a clip without its
    /// metadata is still listed, not refused.
    /// </summary>
    private static ClipMetadata ReadMetadata(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ClipMetadata>(File.ReadAllText(path), MetadataJsonOptions) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private bool IsRecording(string cameraId)
    {
        return _recordingManager.GetStatus().Cameras.Any(x =>
            string.Equals(x.CameraId, cameraId, StringComparison.OrdinalIgnoreCase) &&
            x.State == RecordingCameraState.Recording);
    }

    private void Report(ClipResult result)
    {
        var request = result.Job.Request;
        switch (result.Outcome)
        {
            case ClipOutcome.Completed or ClipOutcome.Partial:
                _logger.LogInformation(
                    "Clip {Outcome}: camera {CameraId}, event {EventId}, {Recorded:0} s recorded, {Size} kB -> {File}",
                    result.Outcome, request.CameraId, request.EventId, result.Recorded.TotalSeconds,
                    result.SizeBytes / 1024, result.FilePath);
                break;
            default:
                _logger.LogWarning("Clip {Outcome}: camera {CameraId}, event {EventId} at {EventTime:O} ({Error})",
                    result.Outcome, request.CameraId, request.EventId, request.EventTime, result.Error);
                break;
        }

        // A failing handler is only logged, so the remaining due jobs in this pass are still
        // processed.
        try
        {
            ClipFinished?.Invoke(this, new ClipFinishedEventArgs(result));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Clip handler failed");
        }
    }

    internal static ClipJob Plan(ClipRequest request, TimeSpan before, TimeSpan after, TimeSpan settleDelay)
    {
        var job = new ClipJob
        {
            Id = Guid.NewGuid(),
            Request = request,
            Start = request.EventTime - before,
            Duration = before + after,
            DueAt = request.EventTime + after + settleDelay
        };
        // The path stored here is relative to the clips directory. The absolute path is only set
        // on the result after the cut.
        return job with { FilePath = RelativePath(job) };
    }

    /// <summary>
    /// A package folder - the GroupId, or else the UTC date of the event - and a file name in the
    /// event-first order <c>YYYYMMDDTHHMMSSZ_camera[_label]_eventId.mp4</c>, every part sanitized down to
    /// <c>[a-zA-Z0-9_-]</c>.
    /// </summary>
    internal static string RelativePath(ClipJob job)
    {
        var request = job.Request;
        var time = request.EventTime.UtcDateTime;
        // The UTC event time leads the name, so the ordinal sort in ListClips lists clips in event
        // order.
        var fileName = new StringBuilder(time.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        fileName.Append('_').Append(SafeName(request.CameraId));
        if (!string.IsNullOrWhiteSpace(request.Label))
        {
            fileName.Append('_').Append(SafeName(request.Label));
        }

        fileName.Append('_').Append(SafeName(request.EventId));
        // Without a GroupId, clips fall into a folder for the UTC date of the event, for example
        // 2024-01-01.
        var package = string.IsNullOrWhiteSpace(request.GroupId)
            ? time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : SafeName(request.GroupId);
        return Path.Combine(package, fileName + ".mp4");
    }

    /// <summary>
    /// A machine reads this, not a person with a file manager - UTC, as the file name, and the same
    /// outcome as in the result. <c>Metadata</c> is always an object, so a reader does not have to
    /// tell an absent one from an empty one.
    /// </summary>
    private string WriteMetadata(ClipJob job, string filePath, DateTimeOffset recordedStart,
        DateTimeOffset recordedEnd, TimeSpan recorded, ClipOutcome outcome)
    {
        var request = job.Request;
        var metadata = new ClipMetadata
        {
            CameraId = request.CameraId,
            EventId = request.EventId,
            Label = request.Label,
            GroupId = request.GroupId,
            EventTime = request.EventTime.ToUniversalTime(),
            EventTimeLocal = TimeZoneInfo.ConvertTime(request.EventTime, _timeProvider.LocalTimeZone),
            ClipStart = job.Start.ToUniversalTime(),
            ClipEnd = job.End.ToUniversalTime(),
            RecordedStart = recordedStart.ToUniversalTime(),
            RecordedEnd = recordedEnd.ToUniversalTime(),
            RecordedSeconds = Math.Round(recorded.TotalSeconds, 1),
            Outcome = outcome,
            Metadata = request.Metadata ?? new Dictionary<string, string>()
        };
        var path = Path.ChangeExtension(filePath, StorageGuard.ClipMetadataExtension);
        File.WriteAllText(path, JsonSerializer.Serialize(metadata, MetadataJsonOptions));
        return path;
    }

    internal static TimeSpan Coverage(IEnumerable<RecordedSpan> spans, DateTimeOffset from,
        DateTimeOffset to)
    {
        var total = TimeSpan.Zero;
        foreach (var span in spans)
        {
            // For example, a span from 09:59:40 to 10:00:20 adds 30 s to a range from 09:59:50 to
            // 10:00:30. A span wholly outside the range adds nothing.
            var part = Min(span.End, to) - Max(span.Start, from);
            if (part > TimeSpan.Zero)
            {
                total += part;
            }
        }

        return total;
    }

    /// <summary>
    /// Anything but ASCII letters, digits, '-' and '_' becomes '-'; the result is cut to 64 characters.
    /// </summary>
    private static string SafeName(string text)
    {
        var safe = new string(text.Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-')
            .ToArray());
        // Names that agree in their first 64 safe characters end up with the same file or folder
        // name.
        return safe.Length > 64 ? safe[..64] : safe;
    }

    private static ClipResult Finished(ClipJob job, ClipOutcome outcome, string error)
    {
        return new ClipResult { Job = job, Outcome = outcome, Error = error };
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// This must be called under _jobsLock. The queue file is read once and the list is kept for
    /// the life of the service. An unreadable file starts an empty queue.
    /// </summary>
    private List<ClipJob> Jobs()
    {
        if (_jobs != null)
        {
            return _jobs;
        }

        _jobs = new List<ClipJob>();
        try
        {
            if (File.Exists(JobsPath))
            {
                _jobs = JsonSerializer.Deserialize<List<ClipJob>>(File.ReadAllText(JobsPath), JsonOptions) ??
                    new List<ClipJob>();
                if (_jobs.Count > 0)
                {
                    _logger.LogInformation("{Count} queued clips restored from {Path}", _jobs.Count, JobsPath);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(e, "Queued clips could not be read from {Path}", JobsPath);
        }

        return _jobs;
    }

    private void Persist(List<ClipJob> jobs)
    {
        try
        {
            Directory.CreateDirectory(_options.ResolvedStateDirectory);
            // The file is written under a temporary name and then moved, so a reader never sees a
            // half-written queue.
            var path = JobsPath + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(jobs, JsonOptions));
            File.Move(path, JobsPath, overwrite: true);
            // This resets the flag so that the next failure after a successful save is logged
            // again.
            _persistWarningLogged = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The warning is logged only once per run of failures. The queue stays correct in
            // memory either way.
            if (!_persistWarningLogged)
            {
                _logger.LogWarning(e, "Queued clips cannot be saved to {Path} - they are kept in memory only",
                    JobsPath);
                _persistWarningLogged = true;
            }
        }
    }
}
