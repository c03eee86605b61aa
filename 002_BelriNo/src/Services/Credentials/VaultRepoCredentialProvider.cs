using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BelriNo.Services.Credentials;

/// <summary>
/// Resolves a <c>vaultrepo://&lt;path&gt;[#&lt;json.path&gt;]</c> reference from a git-backed vault: keeps
/// a clone of RemoteUrl's Branch at RootPath (cloned when absent, pulled when the last pull is older
/// than PullIntervalSeconds), reads the file at the path, and with a fragment returns that dotted
/// property of the file's JSON. The git token, when one is given, is sent as GitUsername's password.
/// </summary>
public sealed class VaultRepoCredentialProvider : ICredentialProvider
{
    private static readonly TimeSpan GitTimeout = TimeSpan.FromMinutes(2);

    private readonly CredentialOptions.VaultRepoOptions _opts;
    private readonly Func<CancellationToken, Task<string?>> _gitToken;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private DateTimeOffset _lastPull = DateTimeOffset.MinValue;

    public CredentialScheme Scheme => CredentialScheme.VaultRepo;

    public VaultRepoCredentialProvider(CredentialOptions.VaultRepoOptions opts, Func<CancellationToken, Task<string?>> gitToken)
    {
        _opts = opts;
        _gitToken = gitToken;
    }

    public async Task<string> ResolveAsync(CredentialReference reference, CancellationToken ct)
    {
        if (reference.Scheme != CredentialScheme.VaultRepo)
        {
            throw new ArgumentException("not a vaultrepo reference", nameof(reference));
        }
        if (string.IsNullOrWhiteSpace(_opts.RootPath))
        {
            throw new CredentialResolutionException("Credentials:VaultRepo:RootPath not configured on this host");
        }

        await SyncAsync(ct);

        var file = Path.Combine(_opts.RootPath, reference.Primary);
        if (!File.Exists(file))
        {
            throw new CredentialResolutionException("vault repo has no file at the referenced path");
        }
        var text = await File.ReadAllTextAsync(file, ct);
        if (reference.Secondary is null)
        {
            return text.TrimEnd('\r', '\n');
        }

        using var doc = JsonDocument.Parse(text);
        var node = doc.RootElement;
        foreach (var name in reference.Secondary.Split('.'))
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(name, out node))
            {
                throw new CredentialResolutionException("vault repo file has no property at the referenced JSON path");
            }
        }
        return node.ValueKind == JsonValueKind.String ? node.GetString()! : node.GetRawText();
    }

    private async Task SyncAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_opts.RemoteUrl))
        {
            return;
        }

        await _syncLock.WaitAsync(ct);
        try
        {
            var cloned = Directory.Exists(Path.Combine(_opts.RootPath, ".git"));
            if (cloned && DateTimeOffset.UtcNow - _lastPull < TimeSpan.FromSeconds(_opts.PullIntervalSeconds))
            {
                return;
            }

            var token = await _gitToken(ct);
            if (cloned)
            {
                await RunGitAsync(token, ct, "-C", _opts.RootPath, "pull", "--quiet", "--ff-only", "origin", _opts.Branch);
            }
            else
            {
                await RunGitAsync(token, ct, "clone", "--quiet", "--single-branch", "--branch", _opts.Branch, _opts.RemoteUrl, _opts.RootPath);
            }
            _lastPull = DateTimeOffset.UtcNow;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task RunGitAsync(string? token, CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo("git")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (!string.IsNullOrEmpty(token))
        {
            // Sent as a header, configured through git's environment so the token never lands in the
            // clone's remote URL or config, nor in the command line other users can read.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_opts.GitUsername}:{token}"));
            psi.Environment["GIT_CONFIG_COUNT"] = "1";
            psi.Environment["GIT_CONFIG_KEY_0"] = "http.extraHeader";
            psi.Environment["GIT_CONFIG_VALUE_0"] = $"Authorization: Basic {basic}";
        }
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        var verb = args[0] == "-C" ? args[2] : args[0];
        using var proc = Process.Start(psi)
            ?? throw new CredentialResolutionException("could not start git for the vault repo");
        var stderr = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        _ = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(GitTimeout);
        try
        {
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw new CredentialResolutionException($"git {verb} of the vault repo timed out");
        }
        if (proc.ExitCode != 0)
        {
            throw new CredentialResolutionException(
                $"git {verb} of the vault repo failed ({proc.ExitCode}): {(await stderr).Trim()}");
        }
    }
}
