/*
 * Declares running an external program with arguments, timeout and cancellation.
 */
namespace RalteVex.Recordings.Infrastructure;

internal interface ICommandRunner
{
    Task<CommandResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken);
}
