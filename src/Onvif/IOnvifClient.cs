/*
 * Declares ONVIF camera calls: device information, media profiles, a profile's stream URI,
 * supported resolutions, and pushing a changed video encoder configuration. Each client is
 * disposable and must be disposed after use.
 */
using System.Xml.Linq;

namespace RalteVex.Recordings.Onvif;

internal interface IOnvifClient : IDisposable
{
    Task<OnvifDeviceInformation> GetDeviceInformationAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OnvifProfile>> GetProfilesAsync(CancellationToken cancellationToken);

    Task<string> GetStreamUriAsync(string profileToken, CancellationToken cancellationToken);

    /// <summary>
    /// The encoder token comes before the profile token, so callers must not swap them.
    /// </summary>
    Task<IReadOnlyList<OnvifResolution>> GetResolutionsAsync(string encoderToken, string profileToken, CancellationToken cancellationToken);

    /// <param name="configuration">A <c>VideoEncoderConfiguration</c> carrying the changed <c>Resolution</c>.</param>
    Task SetVideoEncoderAsync(XElement configuration, CancellationToken cancellationToken);
}
