/*
 * Resolves a recording camera definition into a ResolvedStream, asynchronously.
 */
using RalteVex.Recordings.Models;

namespace RalteVex.Recordings.Onvif;

internal interface IStreamSourceResolver
{
    Task<ResolvedStream> ResolveAsync(RecordingCameraDefinition camera, CancellationToken cancellationToken);
}
