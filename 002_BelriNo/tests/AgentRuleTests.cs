using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BelriNo.Models;
using BelriNo.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelriNo.Tests;

public class AgentRuleTests
{
    [Fact]
    public async Task PatchApplier_RefusesStaleBaseWrongOutputAndUnknownOpcode()
    {
        using var dir = new TempDir();
        var output = Path.Combine(dir.Path, "new.bin");

        var (installed, package) = Patches.Write(dir.Path, "hello world", Patches.Sha("other base"), Patches.Sha("hello"), Patches.Copy(0, 5));
        Assert.False(await PatchApplier.TryApplyAsync(installed, package, Patches.Sha("hello"), output));

        (installed, package) = Patches.Write(dir.Path, "hello world", Patches.Sha("hello world"), Patches.Sha("hello"), Patches.Copy(0, 6));
        Assert.False(await PatchApplier.TryApplyAsync(installed, package, Patches.Sha("hello"), output));

        (installed, package) = Patches.Write(dir.Path, "hello world", Patches.Sha("hello world"), Patches.Sha("hello"), [(byte)'X', 0]);
        Assert.False(await PatchApplier.TryApplyAsync(installed, package, Patches.Sha("hello"), output));

        Assert.False(File.Exists(output));
    }

    [Theory]
    [InlineData(null, "Disconnected", 99999.0, null)]
    [InlineData(599.0, "Disconnected", 899.0, null)]
    [InlineData(600.0, "Connected", 0.0, "health file stale for 10 min (agent loop wedged)")]
    [InlineData(60.0, "Reconnecting", 900.0, "hub Reconnecting for 15 min (agent alive but disconnected)")]
    [InlineData(60.0, "Connected", 99999.0, null)]
    [InlineData(60.0, null, 99999.0, null)]
    public void WatchdogDecision_RestartsOnlyAStaleOrLongDisconnectedAgent(
        double? fileAgeSeconds, string? hubState, double disconnectedFor, string? expected)
    {
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset? written = fileAgeSeconds is { } age ? now.AddSeconds(-age) : null;
        Assert.Equal(expected, WatchdogDecision.ShouldRestart(now, written, hubState, disconnectedFor));
    }

    [Fact]
    public void WatchdogScript_AppliesTheSameThresholds()
    {
        var script = WindowsWatchdog.Script;
        Assert.Contains("$ageMin -ge 10)", script);
        Assert.Contains("$downFor -ge 900)", script);
        Assert.Contains("-lt 30)", script);
        Assert.Contains("Join-Path $dir 'agent-health.json'", script);
    }

    [Theory]
    [InlineData("{\"healthy\": true, \"detail\": \"ok\", \"metrics\": {\"sessions\": 3, \"mode\": \"x\"}}", true, "ok", 2)]
    [InlineData("{\"healthy\": \"true\"}", true, null, -1)]
    [InlineData("{\"healthy\": \"yes\"}", false, null, -1)]
    [InlineData("{\"detail\": \"no flag\"}", false, "no flag", -1)]
    public void ParseFragment_ReadsTheHealthEnvelope(string stdout, bool healthy, string? detail, int metricCount)
    {
        var rh = HeartbeatCollector.ParseFragment("RDS", stdout)!;
        Assert.Equal(("RDS", healthy, detail), (rh.Role, rh.Healthy, rh.Detail));
        Assert.Equal(metricCount, rh.Metrics?.Count ?? -1);
    }

    [Theory]
    [InlineData("")]
    [InlineData("[1, 2]")]
    [InlineData("healthy")]
    public void ParseFragment_NullForAnythingButAJsonObject(string stdout) =>
        Assert.Null(HeartbeatCollector.ParseFragment("RDS", stdout));

    [Fact]
    public async Task CommandExecutor_ReportsAFailingExitCodeAndStopsAtTheTimeout()
    {
        using var dir = new TempDir();
        var executor = new CommandExecutor(new IdentityStore(dir.Path), NullLogger<CommandExecutor>.Instance);

        var failed = await executor.RunAsync(new AgentCommand("c-2", "shell", "read", "exit 3"), CancellationToken.None);
        Assert.Equal((3, "failed", ""), (failed.ExitCode, failed.Status, failed.DeviceId));

        var started = DateTime.UtcNow;
        var slow = await executor.RunAsync(new AgentCommand("c-3", "shell", "read", "echo started; sleep 30", TimeoutSec: 1), CancellationToken.None);
        Assert.Equal(("timed out", "started\n"), (slow.Status, slow.Stdout));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData("1.0.1", "1.0.0.0", true)]
    [InlineData("2.1.0-beta", "2.1.0.0", false)]
    [InlineData("latest", "1.0.0.0", false)]
    public void IsNewer_ComparesTheNumericVersion(string remote, string current, bool expected) =>
        Assert.Equal(expected, UpdaterService.IsNewer(remote, current));

    [Fact]
    public void ReconnectBackoff_GrowsWithEachAttemptUpToTheCap()
    {
        var first = ReconnectBackoff.NextDelay(1);
        Assert.InRange(first.TotalSeconds, 4, 6);
        Assert.InRange(ReconnectBackoff.NextDelay(3).TotalSeconds, 16, 24);
        for (var i = 0; i < 20; i++)
            Assert.InRange(ReconnectBackoff.NextDelay(50), ReconnectBackoff.MaxDelay * 0.8, ReconnectBackoff.MaxDelay);
    }
}

/// <summary>Writes an installed file and a copy/insert patch package (manifest.json + delta.bin).</summary>
internal static class Patches
{
    public static byte[] Copy(long offset, long length) => [(byte)'C', .. Int64(offset), .. Int64(length)];

    public static byte[] Insert(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return [(byte)'I', .. Int64(bytes.Length), .. bytes];
    }

    public static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public static (string Installed, string Package) Write(string dir, string installed, string target, params byte[][] ops) =>
        Write(dir, installed, Sha(installed), Sha(target), ops);

    public static (string Installed, string Package) Write(string dir, string installed, string fromSha, string toSha, params byte[][] ops)
    {
        var installedPath = Path.Combine(dir, "installed.bin");
        var packagePath = Path.Combine(dir, "patch.zip");
        File.WriteAllText(installedPath, installed);
        File.Delete(packagePath);
        using var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            w.Write($"{{\"fromSha256\":\"{fromSha}\",\"toSha256\":\"{toSha}\",\"algorithm\":\"copy-insert\"}}");
        using (var s = zip.CreateEntry("delta.bin").Open())
            s.Write(ops.SelectMany(o => o).ToArray());
        return (installedPath, packagePath);
    }

    private static byte[] Int64(long value)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(b, value);
        return b;
    }
}
