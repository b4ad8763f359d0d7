using System.Collections.Generic;

namespace RalteVex.Recordings.Models;

/// <summary>
/// What can be asked of an encoder when recording starts.
/// </summary>
/// <remarks>
/// Whatever is left empty keeps the configuration already in use,
/// so the defaults change nothing.
/// </remarks>
public sealed record RecordingQuality
{
    /// <summary>Which stream gets the settings.</summary>
    public RecordingStream Stream { get; set; } = RecordingStream.Main;

    /// <summary>The encoder configuration to select instead of the one in use.</summary>
    public string? ProfileToken { get; set; }

    /// <summary>
    /// ToString shows Width and Height only as a pair, but either one alone still makes
    /// HasEncoderSettings true.
    /// </summary>
    public int? Width { get; set; }
    public int? Height { get; set; }

    /// <summary>In frames per second.</summary>
    public int? FrameRate { get; set; }

    /// <summary>In kilobits per second.</summary>
    public int? BitrateKbps { get; set; }

    /// <summary>How many frames apart two independent frames are.</summary>
    public int? KeyframeInterval { get; set; }

    /// <summary>Is there anything here to set, or is this a noop?</summary>
    internal bool HasEncoderSettings =>
        Width is not null ||
        Height is not null ||
        FrameRate is not null ||
        BitrateKbps is not null ||
        KeyframeInterval is not null;

    public override string ToString()
    {
        // A profile token replaces the stream name as the label, so the stream does not appear
        // when a token is set.
        var parts = new List<string> { ProfileToken ?? Stream.ToString() };

        if (Width is not null && Height is not null)
        {
            parts.Add($"{Width}x{Height}");
        }

        if (FrameRate is not null)
        {
            parts.Add($"{FrameRate} fps");
        }

        if (BitrateKbps is not null)
        {
            parts.Add($"{BitrateKbps} kb/s");
        }

        if (KeyframeInterval is not null)
        {
            parts.Add($"GOP {KeyframeInterval}");
        }

        // For example, with no token, 1920x1080 and 25 fps, this gives "Main, 1920x1080, 25 fps".
        // With nothing set, it gives just "Main".
        return string.Join(", ", parts);
    }
}
