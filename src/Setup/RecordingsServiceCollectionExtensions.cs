/*
 * Registers the recordings feature in a dependency injection container. Options come from an
 * optional configuration section and are then adjusted by an optional delegate. Infrastructure and
 * service singletons are registered next, followed by two hosted workers. Singletons use TryAdd,
 * so an implementation the caller registered earlier is kept.
 */
using RalteVex.Recordings.Infrastructure;
using RalteVex.Recordings.MediaMtx;
using RalteVex.Recordings.Models;
using RalteVex.Recordings.Onvif;
using RalteVex.Recordings.Services;
using RalteVex.Recordings.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace RalteVex.Recordings.Setup;

public static class RecordingsServiceCollectionExtensions
{
    /// <summary>
    /// Registers recording, storage and event clip services together with their hosted workers.
    /// </summary>
    public static IServiceCollection AddRecordings(this IServiceCollection services, IConfiguration? configurationSection = null, Action<RecordingsOptions>? configure = null)
    {
        var builder = services.AddOptions<RecordingsOptions>();

        if (configurationSection != null)
        {
            builder.Bind(configurationSection);
        }

        if (configure != null)
        {
            // Configure runs after Bind in the options pipeline, so values set by the delegate
            // override the configuration section.
            builder.Configure(configure);
        }

        // A caller that registers its own TimeProvider first replaces the clock for every service
        // that takes one.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<ICommandRunner, CommandRunner>();
        services.TryAddSingleton<ILinuxSystem, LinuxSystem>();
        services.TryAddSingleton<RecordingsHttpClients>();
        services.TryAddSingleton<IMediaMtxHost, MediaMtxHost>();
        services.TryAddSingleton<IMediaMtxClient, MediaMtxClient>();
        services.TryAddSingleton<IOnvifClientFactory, OnvifClientFactory>();
        services.TryAddSingleton<IStreamSourceResolver, StreamSourceResolver>();
        services.TryAddSingleton<IStorageLocator, StorageLocator>();
        services.TryAddSingleton<IStorageGuard, StorageGuard>();
        services.TryAddSingleton<IRecordingManager, RecordingManager>();
        services.TryAddSingleton<IEventClipService, EventClipService>();

        // Hosted services start in registration order, so maintenance starts before the clip
        // worker.
        services.AddHostedService<RecordingMaintenanceService>();
        services.AddHostedService<EventClipWorker>();

        return services;
    }
}
