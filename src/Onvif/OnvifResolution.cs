/*
 * Width and height record whose text form joins them with an x, such as 1280x720.
 */
namespace RalteVex.Recordings.Onvif;

internal sealed record OnvifResolution(int Width, int Height)
{
    public override string ToString() => $"{Width}x{Height}";
}
