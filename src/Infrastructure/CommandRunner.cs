using System.ComponentModel;
using System.Diagnostics;

namespace RalteVex.Recordings.Infrastructure;

/// <summary>
/// Runs programs directly with an argument list - no shell, so no argument is ever re-parsed or
/// expanded - and with no standard input, so a program that would ask something fails instead of
/// waiting.
/// </summary>
internal sealed class CommandRunner : ICommandRunner
{
    public async Task<CommandResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return new CommandResult(-1, string.Empty, $"{fileName} cannot be started: {exception.Message}");
        }

        process.StandardInput.Close();
        // Both pipes are drained while the program runs, so a full pipe cannot block it.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            cancellationToken.ThrowIfCancellationRequested();
            return new CommandResult(-1, await output, await error, TimedOut: true);
        }

        return new CommandResult(process.ExitCode, await output, await error);
    }
}
