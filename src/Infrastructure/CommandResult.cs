namespace RalteVex.Recordings.Infrastructure;

/// <summary>
/// What a program left behind. A program that could not be started or ran out of time is a
/// failed result too, so callers decide about every failure in one place.
/// </summary>
internal sealed record CommandResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut = false)
{
    public bool Succeeded => ExitCode == 0 && !TimedOut;

    /// <summary>
    /// Meant for exception messages: the exit code or the time-out, with what the program wrote
    /// to stderr, which is usually the only hint of why it failed.
    /// </summary>
    public string Describe()
    {
        var outcome = TimedOut ? "timed out" : $"exit code {ExitCode}";
        var error = StandardError.Trim();
        return error.Length == 0 ? outcome : $"{outcome}: {error}";
    }
}
