using System.Net.Http;
using System.Text;

namespace SolraTec;

internal static class GpuProbeService
{
    private static readonly ProbeTarget[] Targets =
    [
        new("llm-server.example", "llm-server", "ssh"),
        new("gpu-host-1.example", "Local GTX 1060", "winrm"),
        new("laptop-01.example", "Field Laptop", "winrm")
    ];

    private sealed record ProbeTarget(string Host, string Label, string Transport);

    public static async Task<object> ProbeAllAsync(CancellationToken ct)
    {
        var llmGpus = new List<object>();
        var gpuHosts = new List<object>();

        foreach (var t in Targets)
        {
            var (ok, gpus, err) = await ProbeHostAsync(t, ct);
            if (t.Transport == "ssh")
            {
                if (gpus.Count > 0) llmGpus.AddRange(gpus);
                continue;
            }

            gpuHosts.Add(new
            {
                host = t.Host,
                label = t.Label,
                available = ok,
                gpus,
                error = err
            });
        }

        return new
        {
            llm = llmGpus,
            hosts = gpuHosts
        };
    }

    private static async Task<(bool ok, List<object> gpus, string? error)> ProbeHostAsync(
        ProbeTarget target,
        CancellationToken ct)
    {
        try
        {
            string stdout;
            if (target.Transport == "ssh")
            {
                stdout = await RunSshAsync(target.Host, ct);
            }
            else
            {
                stdout = await RunWinRmAsync(target.Host, ct);
            }

            var gpus = ParseGpuCsv(stdout);
            if (gpus.Count == 0)
            {
                var err = stdout.Trim();
                if (err.Length > 160) err = err[..160];
                return (false, gpus, string.IsNullOrWhiteSpace(err) ? "no nvidia-smi output" : err);
            }

            return (true, gpus, null);
        }
        catch (Exception ex)
        {
            return (false, new List<object>(), ex.Message);
        }
    }

    private static async Task<string> RunWinRmAsync(string host, CancellationToken ct)
    {
        var esc = host.Replace("'", "''");
        var script =
            "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
            $"Invoke-Command -ComputerName '{esc}' -ScriptBlock {{\r\n" +
            "  $fields = @(\r\n" +
            "    'index,name,utilization.gpu,memory.used,memory.total,temperature.gpu',\r\n" +
            "    'index,name,utilization.gpu,memory.used,memory.total'\r\n" +
            "  )\r\n" +
            "  foreach ($f in $fields) {\r\n" +
            "    $out = nvidia-smi --query-gpu=$f --format=csv,noheader,nounits 2>$null\r\n" +
            "    if ($LASTEXITCODE -eq 0 -and $out -match '\\d,\\s*[^,]+,\\s*\\d') { $out; break }\r\n" +
            "  }\r\n" +
            "}\r\n";
        return await SilentProcessRunner.RunPowerShellFileAsync(script, 12000, ct);
    }

    private static async Task<string> RunSshAsync(string host, CancellationToken ct)
    {
        var key = FindSshKey();
        var sb = new StringBuilder();
        sb.Append("-T -q -o BatchMode=yes -o ConnectTimeout=10 -o LogLevel=ERROR ");
        if (!string.IsNullOrEmpty(key))
        {
            sb.Append($"-i \"{key}\" ");
        }
        sb.Append($"admin@{host} ");
        sb.Append('"').Append(BuildSshSmiCommand()).Append('"');
        var (stdout, stderr, _) = await SilentProcessRunner.RunWithStderrAsync("ssh", sb.ToString(), 12000, ct);
        return string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;
    }

    private static readonly string[] SmiQueryFields =
    [
        "index,name,utilization.gpu,memory.used,memory.total,temperature.gpu",
        "index,name,utilization.gpu,memory.used,memory.total"
    ];

    private static string BuildSshSmiCommand()
    {
        var alternatives = SmiQueryFields
            .Select(f => "nvidia-smi --query-gpu=" + f + " --format=csv,noheader,nounits 2>/dev/null")
            .ToList();
        return string.Join(" || ", alternatives);
    }

    private static string? FindSshKey()
    {
        foreach (var candidate in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_ed25519"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_rsa"),
            @"C:\Windows\System32\config\systemprofile\.ssh\id_ed25519"
        })
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    private static List<object> ParseGpuCsv(string stdout)
    {
        var gpus = new List<object>();
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (line.Contains("nvidia-smi", StringComparison.OrdinalIgnoreCase)) continue;
            if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) continue;
            if (line.StartsWith("GPU ", StringComparison.OrdinalIgnoreCase)) continue;

            var parts = line.Split(',');
            if (parts.Length < 5) continue;
            var indexText = parts[0].Trim();
            if (indexText.Length == 0) continue;
            if (!indexText.Any(char.IsDigit)) continue;

            gpus.Add(new
            {
                index = parts[0].Trim(),
                name = parts[1].Trim(),
                utilization = parts[2].Trim(),
                memoryUsed = parts[3].Trim(),
                memoryTotal = parts[4].Trim(),
                temperature = parts.Length > 5 ? parts[5].Trim() : ""
            });
        }

        return gpus;
    }
}
