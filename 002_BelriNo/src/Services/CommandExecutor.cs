using System.Diagnostics;
using BelriNo.Models;

namespace BelriNo.Services;

/// <summary>
/// Runs an <see cref="AgentCommand"/> with the interpreter its Type names and reports stdout,
/// stderr, the exit code and a status: "completed", "failed" or "timed out".
/// </summary>
public sealed class CommandExecutor(IIdentityStore store, ILogger<CommandExecutor> log)
{
    public async Task<CommandResult> RunAsync(AgentCommand cmd, CancellationToken ct)
    {
        var deviceId = store.Load()?.DeviceId ?? "";
        using var proc = new Process { StartInfo = StartInfoFor(cmd) };
        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Command {CommandId} could not start {Interpreter}", cmd.CommandId, proc.StartInfo.FileName);
            return new CommandResult(cmd.CommandId, deviceId, -1, "", ex.Message, DateTimeOffset.UtcNow, "failed");
        }

        var stdout = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(cmd.TimeoutSec));
        try
        {
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            log.LogWarning("Command {CommandId} stopped after {Timeout}s", cmd.CommandId, cmd.TimeoutSec);
            return new CommandResult(cmd.CommandId, deviceId, -1, await stdout, await stderr, DateTimeOffset.UtcNow, "timed out");
        }

        return new CommandResult(cmd.CommandId, deviceId, proc.ExitCode, await stdout, await stderr,
            DateTimeOffset.UtcNow, proc.ExitCode == 0 ? "completed" : "failed");
    }

    private static ProcessStartInfo StartInfoFor(AgentCommand cmd)
    {
        var psi = new ProcessStartInfo
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!OperatingSystem.IsWindows())
        {
            psi.FileName = "/bin/sh";
            psi.ArgumentList.Add("-c");
        }
        else if (string.Equals(cmd.Type, "cmd", StringComparison.OrdinalIgnoreCase))
        {
            psi.FileName = "cmd.exe";
            psi.ArgumentList.Add("/d");
            psi.ArgumentList.Add("/c");
        }
        else
        {
            psi.FileName = "powershell.exe";
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-Command");
        }
        psi.ArgumentList.Add(cmd.Script);
        return psi;
    }
}
