// Stands in for the fleet agent's loopback API (/local/v1) that an allocated match server calls:
// every request names its allocation and process token (X-GQ-Allocation, X-GQ-Process-Token).
using QuasaVik.Backend.Online;
using QuasaVik.Contracts.Fleet;
using static QuasaVik.Backend.Online.OnlineApi;

namespace QuasaVik.Backend.Fleet;

public static class LocalApi
{
    public static void Map(WebApplication app)
    {
        var agent = app.Services.GetRequiredService<FleetAgent>();
        var store = app.Services.GetRequiredService<OnlineStore>();
        var local = app.MapGroup("/local/v1");

        // The manifest is written before the server starts, so the long poll answers at once.
        local.MapGet("/manifest", (HttpContext http) => Locked(http, allocation => Ok(allocation.Manifest)));

        local.MapPost("/ready", async (HttpContext http) => await ReadAsync<LocalReadyRequest>(http) is { Port: > 0 and <= 65535 } ready
            ? Locked(http, allocation =>
            {
                agent.Ready(allocation, ready.Port);
                return Results.NoContent();
            })
            : Malformed());

        local.MapPost("/heartbeat", async (HttpContext http) => await ReadAsync<LocalHeartbeat>(http) is { } heartbeat
            ? Locked(http, allocation =>
            {
                allocation.Heartbeat = heartbeat;
                return Results.NoContent();
            })
            : Malformed());

        local.MapPost("/events", async (HttpContext http) => await ReadAsync<LocalEventBatch>(http) is { Events: { } events }
            ? Locked(http, allocation =>
            {
                agent.Take(allocation, events);
                return Results.NoContent();
            })
            : Malformed());

        local.MapPost("/reports", async (HttpContext http) => await ReadAsync<SignedReport>(http) is { } report
            ? Locked(http, allocation => agent.Take(allocation, report) is { } rejected
                ? Error(400, rejected, "The report is refused.")
                : Ok(new LocalReportAck { ReportId = report.ReportId }))
            : Malformed());

        // Commands are handed once: a delivered command is never sent again.
        local.MapGet("/commands", async (HttpContext http, int? wait) =>
        {
            Allocation? allocation;
            int refusal;
            lock (store.Gate)
            {
                allocation = agent.Authenticate(http, out refusal);
            }
            if (allocation is null)
            {
                return Results.StatusCode(refusal);
            }
            await allocation.CommandSignal.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(wait ?? 0, 0, 30)), http.RequestAborted);
            lock (store.Gate)
            {
                if (allocation.Commands.Count == 0)
                {
                    return Results.NoContent();
                }
                var list = new LocalCommandList { Commands = [.. allocation.Commands] };
                allocation.Commands.Clear();
                return Ok(list);
            }
        });

        IResult Locked(HttpContext http, Func<Allocation, IResult> handle)
        {
            lock (store.Gate)
            {
                return agent.Authenticate(http, out var refusal) is { } allocation ? handle(allocation) : Results.StatusCode(refusal);
            }
        }
    }
}
