using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalteVex.Recordings.Services;

/// <summary>
/// Cuts the clips that have come due. A failed pass is only logged: the jobs stay queued and the
/// next pass tries them again.
/// </summary>
internal sealed class EventClipWorker : BackgroundService
{
    /// <summary>
    /// Short against a clip's settle delay, so a clip is cut soon after its footage is written.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IEventClipService _eventClipService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<EventClipWorker> _logger;

    public EventClipWorker(IEventClipService eventClipService, TimeProvider timeProvider, ILogger<EventClipWorker> logger)
    {
        _eventClipService = eventClipService;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _eventClipService.ProcessDueJobsAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(exception, "Processing clip jobs failed");
            }

            await Task.Delay(PollInterval, _timeProvider, stoppingToken);
        }
    }
}
