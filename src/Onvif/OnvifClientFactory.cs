/*
 * Creates one new client per call from a host and credentials, sharing the factory's single
 * TimeProvider with every client.
 */
namespace RalteVex.Recordings.Onvif;

internal sealed class OnvifClientFactory : IOnvifClientFactory
{
    private readonly TimeProvider _timeProvider;

    public OnvifClientFactory(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public IOnvifClient Create(string host, string username, string password)
    {
        // Each call returns a separate client, so repeated calls for one host do not share a
        // client.
        return new OnvifClient(host, username, password, _timeProvider);
    }
}
