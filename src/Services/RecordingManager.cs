/*
 * Runs camera recording through a locally managed MediaMTX service, or only resolves camera
 * streams when MediaMTX is managed elsewhere. Configure and the setters change state and complete
 * the Changed task, so a waiting loop can start a maintenance round early. RunMaintenanceAsync
 * runs one round at a time. When recording is on, a round finds storage, installs the binary,
 * resolves streams, writes the config and systemd unit, restarts the service when needed, enforces
 * disk usage, then polls the MediaMTX API for each camera's state. Each per-camera state change is
 * logged and raised through StatusChanged.
 */
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.MediaMtx;
using RalteVex.Recordings.Models;
using RalteVex.Recordings.Onvif;
using RalteVex.Recordings.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.Services;

/// <inheritdoc cref="IRecordingManager"/>
internal sealed class RecordingManager : IRecordingManager
{
    public event EventHandler<RecordingCameraStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Builds a new list from the current slot snapshot on each read, so callers never see
    /// Configure swapping the dictionary.
    /// </summary>
    public IReadOnlyCollection<RecordingCameraDefinition> Cameras =>
        _slots.Values.Select(x => x.Definition).ToList();

    public string? ClipsDirectory => _storage?.ClipsDirectory;

    /// <summary>
    /// Each SignalChange completes the current task and installs a fresh one, so a waiter must read
    /// Changed again after every completion.
    /// </summary>
    internal Task Changed => _changed.Task;

    private readonly RecordingsOptions _options;
    private readonly ILinuxSystem _linuxSystem;
    private readonly IMediaMtxHost _mediaMtxHost;
    private readonly IMediaMtxClient _mediaMtxClient;
    private readonly IStreamSourceResolver _streamSourceResolver;
    private readonly IStorageLocator _storageLocator;
    private readonly IStorageGuard _storageGuard;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RecordingManager> _logger;

    /// <summary>
    /// Allows only one maintenance round at a time; every slot and status mutation below runs while
    /// this is held.
    /// </summary>
    private readonly SemaphoreSlim _maintenanceLock = new(1, 1);
    /// <summary>
    /// Serializes Configure calls so two of them cannot both build from the same old dictionary.
    /// </summary>
    private readonly object _configurationLock = new();
    /// <summary>
    /// Always replaced whole and never changed after it is published, so readers can enumerate it
    /// without a lock.
    /// </summary>
    private volatile Dictionary<string, CameraSlot> _slots = new(StringComparer.OrdinalIgnoreCase);
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private LinuxIdentity? _identity;
    /// <summary>
    /// Becomes true once EnsureBinaryAsync succeeds and stays true; _binaryChanged then holds a
    /// pending restart until the service is restarted.
    /// </summary>
    private bool _binaryReady;
    private bool _binaryChanged;
    /// <summary>
    /// Starts at the default value, so the first install attempt runs at once.
    /// </summary>
    private DateTimeOffset _installRetryAt;
    private volatile StorageLocation? _storage;
    /// <summary>
    /// Set when the config changed while the service kept running. RefreshStatusAsync uses it to
    /// restart MediaMTX if paths have not appeared after ConfigApplyTimeout.
    /// </summary>
    private DateTimeOffset? _configWrittenAt;
    private bool _serviceActive;
    private DiskUsage? _diskUsage;
    private string? _error;
    private volatile bool _enabled;
    private bool _disabledHandled;
    private DateTimeOffset _disabledSince;

    private static readonly TimeSpan InstallRetryInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MaxResolveBackoff = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ConfigApplyTimeout = TimeSpan.FromSeconds(60);

    public RecordingManager(
        IOptions<RecordingsOptions> options,
        ILinuxSystem linuxSystem,
        IMediaMtxHost mediaMtxHost,
        IMediaMtxClient mediaMtxClient,
        IStreamSourceResolver streamSourceResolver,
        IStorageLocator storageLocator,
        IStorageGuard storageGuard,
        TimeProvider timeProvider,
        ILogger<RecordingManager> logger)
    {
        _options = options.Value;
        _linuxSystem = linuxSystem;
        _mediaMtxHost = mediaMtxHost;
        _mediaMtxClient = mediaMtxClient;
        _streamSourceResolver = streamSourceResolver;
        _storageLocator = storageLocator;
        _storageGuard = storageGuard;
        _timeProvider = timeProvider;
        _logger = logger;
        _enabled = _options.Enabled;
        // Starting the clock at construction means a manager that starts disabled also waits
        // DisabledStopDelay before stopping the service.
        _disabledSince = timeProvider.GetUtcNow();
        // Invalid or duplicate cameras in the options make the constructor throw.
        Configure(_options.Cameras);
    }

    public void Configure(IEnumerable<RecordingCameraDefinition> cameras)
    {
        var definitions = cameras.ToList();
        foreach (var definition in definitions)
        {
            definition.Validate();
        }

        // Ids are compared case-insensitively, so "Cam1" and "cam1" together are rejected before
        // any state changes.
        var duplicate = definitions.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(x => x.Count() > 1);
        if (duplicate != null)
        {
            throw new ArgumentException($"Recording camera id '{duplicate.Key}' is used more than once");
        }

        lock (_configurationLock)
        {
            var slots = new Dictionary<string, CameraSlot>(StringComparer.OrdinalIgnoreCase);
            // A count difference catches removals, which the loop below cannot see. Example: going
            // from three cameras to two unchanged ones leaves the loop with nothing to flag.
            var changed = definitions.Count != _slots.Count;
            foreach (var definition in definitions)
            {
                // Uses the definition's equality, so an unchanged camera keeps its resolved
                // stream, backoff and status instead of being resolved again.
                if (_slots.TryGetValue(definition.Id, out var existing) &&
                    existing.Definition == definition)
                {
                    slots[definition.Id] = existing;
                }
                else
                {
                    // Stores a copy of the definition that also has its own copy of Quality, so
                    // the slot does not share that Quality instance with the caller.
                    slots[definition.Id] = new CameraSlot(definition with { Quality = definition.Quality with { } });
                    changed = true;
                    _logger.LogInformation("Recording camera {Camera} configured ({Quality})",
                        definition, definition.Quality);
                }
            }

            foreach (var removedId in _slots.Keys.Where(x => !slots.ContainsKey(x)))
            {
                _logger.LogInformation("Recording camera {CameraId} removed", removedId);
            }

            _slots = slots;
            if (changed)
            {
                // A no-op Configure with identical cameras does not wake the maintenance loop.
                SignalChange();
            }
        }
    }

    public bool Enabled => _enabled;

    public void SetEnabled(bool enabled)
    {
        if (_enabled == enabled)
        {
            return;
        }

        _enabled = enabled;
        if (!enabled)
        {
            // Reset on every disable, so the stop delay counts from the latest switch-off.
            _disabledSince = _timeProvider.GetUtcNow();
        }

        _logger.LogInformation("Recording {State}", enabled ? "enabled" : "disabled");
        SignalChange();
    }

    public int MaxDiskUsagePercent => _options.MaxDiskUsagePercent;

    public void SetMaxDiskUsagePercent(int percent)
    {
        if (percent is < 1 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(percent), percent, "Disk usage limit must be 1-99 %");
        }

        // The value is written into the shared options instance, and no change signal is raised.
        if (_options.MaxDiskUsagePercent != percent)
        {
            _logger.LogInformation("Disk usage limit {Old}% -> {New}%", _options.MaxDiskUsagePercent, percent);
            _options.MaxDiskUsagePercent = percent;
        }
    }

    public bool UsbStorage => _options.UsbStorage;

    public void SetUsbStorage(bool usbStorage)
    {
        if (_options.UsbStorage == usbStorage)
        {
            return;
        }

        _logger.LogInformation(
            "Recording storage -> {Storage}",
            usbStorage ? "USB disk when one is usable" : _options.StorageDirectory);
        _options.UsbStorage = usbStorage;
        SignalChange();
    }

    /// <summary>
    /// Swaps in the new source first, then completes the old one. A waiter woken by the old task
    /// therefore already sees the new one.
    /// </summary>
    private void SignalChange() =>
        Interlocked.Exchange(ref _changed, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();

    /// <summary>
    /// Reads fields without taking the maintenance lock, so the values can come from different
    /// points of a round in progress. Storage counts as a USB disk whenever it has a mount point.
    /// </summary>
    public RecordingStatus GetStatus() =>
        new()
        {
            Enabled = _enabled,
            Supported = !_options.ManageMediaMtx || _linuxSystem.IsLinux,
            Installed = _binaryReady,
            ServiceActive = _serviceActive,
            StorageDirectory = _storage?.Root,
            UsbDiskInUse = _storage?.MountPoint != null,
            FreeSpaceBytes = _diskUsage?.AvailableBytes,
            DiskUsedPercent = _diskUsage?.UsedPercent,
            Error = _error,
            Cameras = _slots.Values.Select(x => x.Status)
                .OrderBy(x => x.CameraId, StringComparer.OrdinalIgnoreCase).ToList()
        };

    public async Task RunMaintenanceAsync(CancellationToken cancellationToken)
    {
        await _maintenanceLock.WaitAsync(cancellationToken);
        try
        {
            // A disabled manager skips the status refresh, so camera states keep their last
            // values.
            if (!_enabled)
            {
                await HandleDisabledAsync(cancellationToken);
                return;
            }

            // Cleared so that the next disable stops the service again.
            _disabledHandled = false;
            if (_options.ManageMediaMtx)
            {
                // On failure, EnsureRecorderAsync has already set the camera states, so the API
                // poll is skipped.
                if (!await EnsureRecorderAsync(cancellationToken))
                {
                    return;
                }
            }
            else
            {
                // No local recorder: only resolve the camera addresses.
                _storage ??= UnmanagedStorage();
                await ResolveCamerasAsync(cancellationToken);
            }

            await RefreshStatusAsync(cancellationToken);
        }
        finally
        {
            _maintenanceLock.Release();
        }
    }

    private async Task<bool> EnsureRecorderAsync(CancellationToken cancellationToken)
    {
        if (!_linuxSystem.IsLinux)
        {
            _error = "Recording runs on Linux only";
            SetAll(RecordingCameraState.NotSupported, _error);
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        // The identity is looked up once and cached; an exception here is not caught and ends the
        // round.
        _identity ??= await _linuxSystem.GetIdentityAsync(cancellationToken);

        StorageLocation? storage;
        try
        {
            // Locator errors are logged and handled the same as having no storage, which stops the
            // service.
            storage = await _storageLocator.LocateAsync(_identity, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Preparing the recording storage failed");
            storage = null;
        }

        if (storage == null)
        {
            await HandleMissingStorageAsync(cancellationToken);
            return false;
        }

        try
        {
            if (!_binaryReady)
            {
                // Inside the retry window the round ends quietly, and the error from the failed
                // attempt stays in the status.
                if (now < _installRetryAt)
                {
                    return false;
                }

                // Its result marks a new binary, which forces a restart below even if the unit and
                // config did not change.
                _binaryChanged = await _mediaMtxHost.EnsureBinaryAsync(cancellationToken);
                _binaryReady = true;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Example: a failure at 12:00 blocks attempts until 12:10.
            _installRetryAt = now + InstallRetryInterval;
            _error = "Installing MediaMTX failed: " + exception.Message;
            _logger.LogError(exception, "Installing MediaMTX failed, next attempt at {RetryAt}", _installRetryAt);
            SetAll(RecordingCameraState.Error, _error);
            return false;
        }

        if (_storage?.Root != storage.Root)
        {
            _logger.LogInformation("Recording to {Root}", storage.Root);
        }

        _storage = storage;
        await ResolveCamerasAsync(cancellationToken);

        // Only resolved cameras go into the config. The config is rebuilt every round, so a camera
        // that resolves later joins on a later round.
        var sources = _slots.Values.Where(x => x.Stream != null)
            .Select(x => new MediaMtxSource(x.Definition.Id, x.Stream!.SourceUrl)).ToList();
        var configChanged = await _mediaMtxHost.WriteConfigAsync(
            MediaMtxConfiguration.BuildConfig(_options, storage.Root, sources), cancellationToken);
        var unit = MediaMtxConfiguration.BuildSystemdUnit(
            _options, _mediaMtxHost.BinaryPath, _mediaMtxHost.ConfigPath, _identity, storage.MountPoint);
        var unitChanged = await _mediaMtxHost.EnsureUnitAsync(unit, cancellationToken);
        _serviceActive = await _mediaMtxHost.IsActiveAsync(cancellationToken);

        // A restart loads the new config, so no apply-timeout tracking is needed and
        // _configWrittenAt is cleared.
        if (!_serviceActive || unitChanged || _binaryChanged)
        {
            _logger.LogInformation("Starting the recorder service {Service}", _options.ServiceName);
            await _mediaMtxHost.RestartAsync(cancellationToken);
            _binaryChanged = false;
            _configWrittenAt = null;
            _serviceActive = true;
        }
        else if (configChanged)
        {
            // The running service is left to pick up the config by itself; RefreshStatusAsync
            // restarts it if it does not.
            _configWrittenAt = now;
        }

        _diskUsage = _storageGuard.Enforce(storage);
        _error = null;
        return true;
    }

    private async Task HandleDisabledAsync(CancellationToken cancellationToken)
    {
        // Stopping is delayed and done once. Example: with a five-minute delay and a disable at
        // 10:00, rounds before 10:05 return here.
        if (_disabledHandled || (_timeProvider.GetUtcNow() - _disabledSince) < _options.DisabledStopDelay)
        {
            return;
        }

        _disabledHandled = true;
        _storage = null;
        _diskUsage = null;
        _error = null;
        _serviceActive = false;
        // Without a managed service on Linux there is nothing to stop; only the reported state is
        // cleared.
        if (!_options.ManageMediaMtx || !_linuxSystem.IsLinux)
        {
            return;
        }

        try
        {
            if (await _mediaMtxHost.IsActiveAsync(cancellationToken))
            {
                _logger.LogInformation("Recording disabled - stopping the recorder service {Service}",
                    _options.ServiceName);
                await _mediaMtxHost.StopAsync(cancellationToken);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Retry on the next maintenance round if systemd was not reachable.
            _disabledHandled = false;
            _logger.LogWarning("Stopping the recorder service failed: {Error}", exception.Message);
        }
    }

    private async Task HandleMissingStorageAsync(CancellationToken cancellationToken)
    {
        _storage = null;
        _diskUsage = null;
        // Uses the locator's own explanation when it gives one.
        _error = _storageLocator.Problem ?? "No storage for recordings";
        SetAll(RecordingCameraState.NoStorage, _error);
        _serviceActive = await _mediaMtxHost.IsActiveAsync(cancellationToken);
        if (_serviceActive)
        {
            // Do not let the recorder fill up the root file system if the USB
            // disk probably failed: stop it and wait for an operator action.
            _logger.LogWarning("Stopping the recorder: {Problem}", _error);
            await _mediaMtxHost.StopAsync(cancellationToken);
            _serviceActive = false;
        }
    }

    private StorageLocation? UnmanagedStorage()
    {
        // A location with no mount point, so the status never reports a USB disk. Returning null
        // leaves the caller's ??= to try again next round.
        var location = new StorageLocation(_options.StorageDirectory, null);
        try
        {
            Directory.CreateDirectory(location.ClipsDirectory);
            return location;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Clip directory {Directory} cannot be created",
                location.ClipsDirectory);
            return null;
        }
    }

    private async Task ResolveCamerasAsync(CancellationToken cancellationToken)
    {
        foreach (var slot in _slots.Values)
        {
            var now = _timeProvider.GetUtcNow();
            // A stream once resolved is kept until Configure replaces the slot. A failed camera
            // waits out its backoff.
            if (slot.Stream != null || now < slot.NextResolveAt)
            {
                continue;
            }

            try
            {
                // The filter on the catch below lets only cancellation of this round's own token
                // escape; any other OperationCanceledException counts as a failed attempt.
                slot.Stream = await _streamSourceResolver.ResolveAsync(slot.Definition, cancellationToken);
                slot.Error = null;
                slot.Failures = 0;
                _logger.LogInformation("Recording camera {Camera}: {Stream}",
                    slot.Definition, slot.Stream.Description ?? RtspUrls.Redact(slot.Stream.SourceUrl));
            }
            catch (Exception exception) when (exception is not OperationCanceledException ||
                                              !cancellationToken.IsCancellationRequested)
            {
                slot.Failures++;
                slot.Error = exception.Message;
                // The backoff starts at one minute and doubles per failure, capped at ten minutes:
                // failures 1..5 give 1, 2, 4, 8 and then 10 minutes, since 16 exceeds the cap.
                var backoff = TimeSpan.FromTicks(
                    Math.Min(MaxResolveBackoff.Ticks, TimeSpan.FromMinutes(1).Ticks << Math.Min(slot.Failures - 1, 4)));
                slot.NextResolveAt = now + backoff;
                _logger.LogWarning("Recording camera {Camera} not ready ({Error}), next attempt in {Backoff}",
                    slot.Definition, exception.Message, backoff);
            }
        }
    }

    private async Task RefreshStatusAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<MediaMtxPathInfo>? paths = null;
        string? apiError = null;
        try
        {
            // If the API fails, paths stays null and every resolved camera shows Connecting with
            // the API error.
            paths = await _mediaMtxClient.GetPathsAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException ||
                                          !cancellationToken.IsCancellationRequested)
        {
            apiError = "MediaMTX API not reachable: " + exception.Message;
        }

        var missing = false;
        foreach (var slot in _slots.Values)
        {
            var path = paths?.FirstOrDefault(x =>
                string.Equals(x.Name, slot.Definition.Id, StringComparison.OrdinalIgnoreCase));
            // A resolve error takes precedence over Pending, which takes precedence over the API
            // state.
            if (slot.Error != null)
            {
                Update(slot, RecordingCameraState.Error, slot.Error);
            }
            else if (slot.Stream == null)
            {
                Update(slot, RecordingCameraState.Pending, null);
            }
            else
            {
                // Only counts a path as missing when the API answered, so an unreachable API never
                // triggers the restart below.
                missing |= paths != null && path == null;
                Update(
                    slot,
                    path?.Online == true ? RecordingCameraState.Recording : RecordingCameraState.Connecting,
                    path == null ? apiError : null,
                    path);
            }
        }

        // Example: config written at 12:00:00 and still missing at 12:01:05 means a restart.
        // Clearing the timestamp allows at most one restart per write.
        if (missing && _options.ManageMediaMtx && _configWrittenAt.HasValue &&
            _timeProvider.GetUtcNow() - _configWrittenAt > ConfigApplyTimeout)
        {
            _logger.LogWarning(
                "MediaMTX did not pick up the new configuration, restarting {Service}", _options.ServiceName);
            _configWrittenAt = null;
            await _mediaMtxHost.RestartAsync(cancellationToken);
        }
    }

    private void SetAll(RecordingCameraState state, string? error)
    {
        foreach (var slot in _slots.Values)
        {
            Update(slot, state, error);
        }
    }

    private DateTimeOffset? OldestRecording(string cameraId)
    {
        // Segments are looked for in a per-camera folder under the recordings directory, named by
        // camera id.
        var directory = _storage == null ? null : Path.Combine(_storage.RecordingsDirectory, cameraId);
        if (directory == null || !Directory.Exists(directory))
        {
            return null;
        }

        try
        {
            // Takes the ordinally smallest file name as the oldest segment, then converts it to a
            // time with the local time zone.
            var minute = Directory.EnumerateFiles(directory, "*.mp4")
                .Select(Path.GetFileNameWithoutExtension)
                .Min(StringComparer.Ordinal);
            return MediaMtxConfiguration.SegmentStart(minute!, _timeProvider.LocalTimeZone);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rewrites the full status on every call, including counters and RecordedSince, which scans
    /// the disk. Logging and StatusChanged happen only when the state actually changes.
    /// </summary>
    private void Update(
        CameraSlot slot,
        RecordingCameraState state,
        string? error,
        MediaMtxPathInfo? path = null)
    {
        var previous = slot.Status;
        slot.Status = previous with
        {
            State = state,
            Error = error,
            OnlineSince = state == RecordingCameraState.Recording ? path?.OnlineTime : null,
            InboundBytes = path?.InboundBytes ?? 0,
            FramesInError = path?.FramesInError ?? 0,
            StreamDescription = slot.Stream?.Description,
            RecordedSince = OldestRecording(slot.Definition.Id)
        };

        if (previous.State == state)
        {
            return;
        }

        // Storage and error states are logged as warnings; every other transition is logged as
        // information.
        if (state is RecordingCameraState.NoStorage or RecordingCameraState.Error)
        {
            _logger.LogWarning("Recording camera {CameraId}: {Previous} -> {State} ({Error})",
                slot.Definition.Id, previous.State, state, error);
        }
        else
        {
            _logger.LogInformation("Recording camera {CameraId}: {Previous} -> {State}",
                slot.Definition.Id, previous.State, state);
        }

        // A failing subscriber is logged and cannot abort the maintenance round.
        try
        {
            StatusChanged?.Invoke(this, new RecordingCameraStatusChangedEventArgs(previous.State, slot.Status));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Recording status handler failed");
        }
    }

    /// <summary>
    /// Holds one camera's mutable state. It is created by Configure and mutated only during
    /// maintenance rounds.
    /// </summary>
    private sealed class CameraSlot
    {
        public CameraSlot(RecordingCameraDefinition definition)
        {
            Definition = definition;
            // The status starts with only the camera id, so the first Update always compares
            // against the default state.
            Status = new RecordingCameraStatus { CameraId = definition.Id };
        }

        public RecordingCameraDefinition Definition { get; }

        public ResolvedStream? Stream { get; set; }

        public string? Error { get; set; }

        public int Failures { get; set; }

        /// <summary>
        /// Defaults to the minimum time, so a new slot is resolved in the first round.
        /// </summary>
        public DateTimeOffset NextResolveAt { get; set; }

        public RecordingCameraStatus Status { get; set; }
    }
}
