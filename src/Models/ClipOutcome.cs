namespace RalteVex.Recordings.Models;

/// <summary>
/// How complete the material behind a saved clip is.
/// </summary>
public enum ClipOutcome
{
    /// <summary>
    /// All of the requested time span was recorded.
    /// </summary>
    Completed,
    Partial,
    /// <summary>
    /// No recorded material covered the requested span.
    /// </summary>
    NoRecording,
    Failed,
}
