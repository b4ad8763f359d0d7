/*
 * Holds one video encoder configuration with nullable numeric settings, keeping its source XML
 * element alongside.
 */
using System.Xml.Linq;

namespace RalteVex.Recordings.Onvif;

internal sealed record OnvifVideoEncoder(string Token, string Encoding, int? Width, int? Height, int? FrameRate, int? BitrateKbps, int? GovLength, XElement Element)
{
    /// <summary>
    /// Null values print as empty text, so an unknown frame rate leaves a gap before "fps".
    /// </summary>
    public override string ToString() => $"{Encoding} {Width}x{Height} {FrameRate} fps {BitrateKbps} kb/s GOP {GovLength}";
}
