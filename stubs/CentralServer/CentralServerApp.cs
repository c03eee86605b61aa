// STAND-IN for the GALVITEC central server, which commands other machines and is not rebuilt here.
// It lets the BelriNo agent and the SolraTec monitor run their server jobs against this machine:
// enrollment, the /agent-hub SignalR hub, command and update pushes, hardware, network-change and
// sentinel uploads, update manifests and files, and the KV worker of the credentials. It keeps what
// it receives in memory and shows it at GET /api/devices/{id}.
//
// Settings (command line or environment): --urls, --Updates <folder of manifests and installers>,
// --SentinelToken, --KvBearer.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace CentralServer;

public static class CentralServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR(o => o.EnableDetailedErrors = true);
        builder.Services.AddSingleton<DeviceRegistry>();
        var app = builder.Build();
        var updates = app.Configuration["Updates"] ?? Path.Combine(AppContext.BaseDirectory, "updates");

        app.MapHub<AgentHub>("/agent-hub");
        // Like the real server, the hub answers a token it did not issue, or revoked, with HTTP 401.
        app.Use((http, next) => http.Request.Path.StartsWithSegments("/agent-hub")
            && http.RequestServices.GetRequiredService<DeviceRegistry>().ByToken(Bearer(http)) is null
                ? Results.Unauthorized().ExecuteAsync(http)
                : next(http));

        app.MapPost("/api/agent/enroll", (JsonElement request, DeviceRegistry devices) =>
        {
            var device = devices.Enroll(request);
            app.Logger.LogInformation("Enrolled {Hostname} as {DeviceId}", device.Hostname, device.DeviceId);
            return Results.Ok(new
            {
                deviceId = device.DeviceId,
                machineCertPem = "",
                caChainPem = "",
                agentBearerToken = device.Token,
                bearerExpires = DateTimeOffset.UtcNow.AddDays(30),
            });
        });

        app.MapGet("/api/devices/{id}", (string id, DeviceRegistry devices) =>
            devices.Find(id) is { } device ? Results.Ok(devices.Show(device)) : Results.NotFound());

        app.MapPost("/api/devices/{id}/commands", async (string id, JsonElement command, DeviceRegistry devices, IHubContext<AgentHub> hub) =>
            devices.Find(id)?.ConnectionId is { } conn
                ? await Send(hub, conn, "RunCommand", command)
                : Results.NotFound("device not connected"));

        app.MapPost("/api/devices/{id}/update", async (string id, DeviceRegistry devices, IHubContext<AgentHub> hub) =>
            devices.Find(id)?.ConnectionId is { } conn
                ? await Send(hub, conn, "Update", null)
                : Results.NotFound("device not connected"));

        app.MapPost("/api/devices/{id}/revoke", (string id, DeviceRegistry devices) =>
            devices.Revoke(id) ? Results.Ok("token revoked, connection dropped") : Results.NotFound());

        app.MapPost("/api/devices/{id}/hardware", (string id, JsonElement snapshot, HttpContext http, DeviceRegistry devices) =>
            devices.ByToken(Bearer(http)) is { } device && device.DeviceId == id
                ? Record(() => device.Hardware = snapshot)
                : Results.Unauthorized());

        app.MapPost("/api/agent/network-change", (JsonElement change, HttpContext http, DeviceRegistry devices) =>
            devices.ByToken(Bearer(http)) is { } device
                ? Record(() => device.Add(device.NetworkChanges, change))
                : Results.Unauthorized());

        app.MapPost("/api/v1/sentinel/heartbeat", (JsonElement heartbeat, HttpContext http, DeviceRegistry devices) =>
            Bearer(http) is { } token && (app.Configuration["SentinelToken"] is not { } expected || token == expected)
                ? Record(() => devices.AddSentinel(heartbeat))
                : Results.Unauthorized());

        app.MapGet("/api/agent-updates/manifest", (string? os) =>
            Manifest(updates, $"agent-updates-{os}.json") ?? Manifest(updates, "agent-updates.json") ?? Results.NotFound());
        app.MapGet("/api/monitor-updates/manifest", () => Manifest(updates, "monitor-updates.json") ?? Results.NotFound());
        app.MapGet("/api/majichat-updates/manifest", () => Manifest(updates, "majichat-updates.json") ?? Results.NotFound());
        app.MapGet("/updates/{file}", (string file) =>
        {
            var path = Path.Combine(updates, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        app.MapGet("/kv/{ns}/{key}", (string ns, string key, HttpContext http, DeviceRegistry devices) =>
            !KvAllowed(app, http) ? Results.Unauthorized()
            : devices.Kv.TryGetValue($"{ns}/{key}", out var value) ? Results.Text(value) : Results.NotFound());
        app.MapPut("/kv/{ns}/{key}", async (string ns, string key, HttpContext http, DeviceRegistry devices) =>
        {
            if (!KvAllowed(app, http)) return Results.Unauthorized();
            devices.Kv[$"{ns}/{key}"] = await new StreamReader(http.Request.Body).ReadToEndAsync();
            return Results.NoContent();
        });

        return app;
    }

    private static async Task<IResult> Send(IHubContext<AgentHub> hub, string connectionId, string method, object? payload)
    {
        await hub.Clients.Client(connectionId).SendAsync(method, payload);
        return Results.Accepted();
    }

    private static IResult Record(Action store)
    {
        store();
        return Results.Ok();
    }

    private static IResult? Manifest(string folder, string file)
    {
        var path = Path.Combine(folder, file);
        return File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/json") : null;
    }

    private static bool KvAllowed(WebApplication app, HttpContext http) =>
        app.Configuration["KvBearer"] is not { Length: > 0 } expected || Bearer(http) == expected;

    internal static string? Bearer(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header["Bearer ".Length..].Trim();
        return http.Request.Query["access_token"].FirstOrDefault();
    }
}
