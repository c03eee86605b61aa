/*
 * Builds a generic host that runs as the BelriNo Windows service, sends logs to the Windows Event
 * Log when on Windows, and registers the agent's services. Singletons are created once and shared
 * by every consumer, while hosted services are started by the host and stopped when it shuts down.
 */
using Microsoft.Extensions.Logging.EventLog;
using BelriNo.Services;
using BelriNo.Services.Credentials;

var builder = Host.CreateApplicationBuilder(args);

// Register as a Windows Service.
builder.Services.AddWindowsService(o => o.ServiceName = "BelriNo");

// Log to the Windows Event Log (Windows only: it throws on other platforms).
if (OperatingSystem.IsWindows())
{
    builder.Logging.AddEventLog(new EventLogSettings
    {
        SourceName = "BelriNo",
    });
}

builder.Services.AddCredentialResolver(builder.Configuration);

// Shared HTTP client factory.
builder.Services.AddHttpClient();

builder.Services.AddSingleton<IIdentityStore, IdentityStore>();
builder.Services.AddSingleton<ResilientDnsResolver>();
builder.Services.AddSingleton<EnrollmentClient>();
builder.Services.AddSingleton<HubManager>();
builder.Services.AddSingleton<CommandExecutor>();
builder.Services.AddSingleton<HeartbeatCollector>();
builder.Services.AddSingleton<HardwareCollector>();
builder.Services.AddHostedService<HardwareReporter>();
builder.Services.AddSingleton<LocalSnapshotCache>();
builder.Services.AddHostedService<AgentWorker>();
builder.Services.AddHostedService<NetworkChangeReactor>();
builder.Services.AddSingleton<PoolNodeApi>();
// Host it too — but the singleton instance stays injectable.
builder.Services.AddHostedService<PoolNodeApi>(sp => sp.GetRequiredService<PoolNodeApi>());
builder.Services.AddHostedService<MajiChatUpdater>();
builder.Services.AddSingleton<UpdaterService>();
// As with PoolNodeApi, the factory hands the host the same UpdaterService singleton, so injected
// callers and the running service share one instance and its state.
builder.Services.AddHostedService<UpdaterService>(sp => sp.GetRequiredService<UpdaterService>());
builder.Services.AddHostedService<LocalIpcServer>();

builder.Services.AddSingleton<GpuSentinelService>();
builder.Services.AddHostedService<GpuSentinelService>(sp => sp.GetRequiredService<GpuSentinelService>());

// Run blocks until the host shuts down, which stops every registered hosted service.
builder.Build().Run();
