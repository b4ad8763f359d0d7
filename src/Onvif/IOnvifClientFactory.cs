/*
 * Creates an ONVIF client for one host and its credentials.
 */
namespace RalteVex.Recordings.Onvif;

internal interface IOnvifClientFactory
{
    IOnvifClient Create(string host, string username, string password);
}
