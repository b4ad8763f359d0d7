/*
 * Pairs a profile's token and name with its video encoder and derives a pixel count from it.
 */
namespace RalteVex.Recordings.Onvif;

internal sealed record OnvifProfile(string Token, string Name, OnvifVideoEncoder VideoEncoder)
{
    /// <summary>
    /// A null encoder or missing dimension counts as zero, so the result is 0; 1920 by 1080 gives
    /// 2073600.
    /// </summary>
    public int Pixels => (VideoEncoder?.Width ?? 0) * (VideoEncoder?.Height ?? 0);
}
