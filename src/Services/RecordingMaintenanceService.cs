using RalteVex.Recordings.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RalteVex.Recordings.Services;

/// <summary>
/// Runs the recorder's maintenance every <see cref="RecordingsOptions.MaintenanceInterval"/>, and
/// at once after a change of cameras, enabled state or storage, so such a change does not wait
/// for the next interval.
/// </summary>
internal sealed class RecordingMaintenanceService : BackgroundService
{
    private readonly IRecordingManager _recordingManager;
    private readonly RecordingsOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RecordingMaintenanceService> _logger;

    public RecordingMaintenanceService(IRecordingManager recordingManager, IOptions<RecordingsOptions> options,
        TimeProvider timeProvider, ILogger<RecordingMaintenanceService> logger)
    {
        _recordingManager = recordingManager;
        _options = options.Value;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Taken before the round, so a change made while the round runs starts the next one at
            // once.
            var changed = (_recordingManager as RecordingManager)?.Changed ?? Task.Delay(Timeout.Infinite, stoppingToken);
            try
            {
                await _recordingManager.RunMaintenanceAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(exception, "Recording maintenance failed");
            }

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            await Task.WhenAny(changed, Task.Delay(_options.MaintenanceInterval, _timeProvider, wait.Token));
            wait.Cancel();
        }
    }
}
