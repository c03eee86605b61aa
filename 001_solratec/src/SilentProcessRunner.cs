using System.Diagnostics;
using System.IO;

namespace SolraTec;

/// <summary>Runs a console program with no window and no shell, capturing both output streams.</summary>
internal static class SilentProcessRunner
{
    public static async Task<(string stdout, string stderr, int exitCode)> RunWithStderrAsync(
        string fileName, string arguments, int timeoutMs, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        proc.Exited += (_, _) => exited.TrySetResult(true);
        proc.Start();
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();

        var finished = await Task.WhenAny(exited.Task, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
        if (finished != exited.Task)
        {
            try { proc.Kill(); } catch { /* already gone */ }
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{fileName} did not finish within {timeoutMs / 1000} s");
        }

        return (await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false), proc.ExitCode);
    }

    public static async Task<string> RunPowerShellFileAsync(string script, int timeoutMs, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"solratec-{Guid.NewGuid():N}.ps1");
        File.WriteAllText(path, script);
        try
        {
            var (stdout, _, _) = await RunWithStderrAsync(
                "powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{path}\"",
                timeoutMs,
                ct).ConfigureAwait(false);
            return stdout;
        }
        finally
        {
            try { File.Delete(path); } catch { /* best-effort */ }
        }
    }
}
