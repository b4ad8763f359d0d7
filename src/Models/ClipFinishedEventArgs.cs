namespace RalteVex.Recordings.Models;

/// <summary>
/// Raised once per <see cref="ClipJob"/>, with its outcome.
/// </summary>
public sealed class ClipFinishedEventArgs : System.EventArgs
{
    public ClipFinishedEventArgs(ClipResult result)
    {
        Result = result;
    }

    /// <summary>
    /// Set only in the constructor, so a handler cannot swap the result.
    /// </summary>
    public ClipResult Result { get; }
}
