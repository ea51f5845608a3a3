using GalveBex.Configuration;
using GalveBex.Hardware;
using GalveBex.Models;
using GalveBex.Services;

namespace GalveBex.Endpoints;

public static class ApiEndpoints
{
    private static readonly DateTime StartedUtc = DateTime.UtcNow;

    // Explicit, so that StartedUtc is taken when the endpoints are mapped, not at the first /status.
    static ApiEndpoints() { }

    public static void MapHardwareEndpoints(this WebApplication app)
    {
        app.MapGet("/status", (IConfigProvider config) =>
        {
            var version = typeof(ApiEndpoints).Assembly.GetName().Version;
            return Results.Json(new
            {
                ok = true,
                version = version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}",
                arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                uptimeSec = (int)(DateTime.UtcNow - StartedUtc).TotalSeconds,
                config = config.Current,
            });
        });

        app.MapGet("/printers", (PrinterCatalog catalog) => Results.Json(catalog.ListPrinters()));

        app.MapGet("/serial-ports", (PrinterCatalog catalog) => Results.Json(catalog.ListSerialPorts()));

        app.MapGet("/config", (ConfigStore store) => Results.Json(store.Current));

        app.MapPut("/config", async (HttpContext ctx, ConfigStore store, ILoggerFactory logs) =>
        {
            try
            {
                // The body is read raw rather than bound to ServiceConfig, so Merge can tell
                // absent fields from defaults. An empty or malformed body throws JsonException and
                // gets a 400.
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                return Results.Json(store.Merge(doc.RootElement));
            }
            catch (System.Text.Json.JsonException ex)
            {
                logs.CreateLogger("config").LogWarning(ex, "PUT /config rejected: invalid JSON");
                return Results.Json(ApiResult.Fail("Invalid JSON body."), statusCode: StatusCodes.Status400BadRequest);
            }
        });

        app.MapPost("/print", async (PrintRequest request, PrintService print, ILoggerFactory logs, CancellationToken ct) =>
        {
            try
            {
                await print.PrintAsync(request, ct);
                return Results.Json(ApiResult.Success);
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException maps to 400. Any other print failure is still answered
                // with status 200 and a failure result, so clients must check the body.
                return Results.Json(ApiResult.Fail(ex.Message), statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex)
            {
                logs.CreateLogger("print").LogError(ex, "POST /print failed (role={Role}, format={Format})", request.Role, request.Format);
                return Results.Json(ApiResult.Fail(ex.Message));
            }
        });

        app.MapPost("/drawer/open", async (PrintService print, ILoggerFactory logs, CancellationToken ct) =>
        {
            try
            {
                await print.OpenDrawerAsync(ct);
                return Results.Json(ApiResult.Success);
            }
            catch (Exception ex)
            {
                logs.CreateLogger("drawer").LogError(ex, "POST /drawer/open failed");
                return Results.Json(ApiResult.Fail(ex.Message));
            }
        });

        app.MapGet("/update/check", async (UpdateService updater, CancellationToken ct) =>
        {
            // No try/catch here, so a failing check propagates to the host's error handling.
            var status = await updater.CheckAsync(ct);
            return Results.Json(status);
        });

        app.MapPost("/update/apply", async (UpdateService updater, ILoggerFactory logs, CancellationToken ct) =>
        {
            try
            {
                var (scheduled, message) = await updater.ApplyAsync(ct);
                return Results.Json(new { scheduled, message });
            }
            catch (Exception ex)
            {
                logs.CreateLogger("update").LogError(ex, "POST /update/apply failed");
                return Results.Json(new { scheduled = false, message = ex.Message });
            }
        });

        app.MapGet("/scale/weight", (ScaleReader scale, ILoggerFactory logs) =>
        {
            try
            {
                // Scale failures are answered with status 200 and ok=false, carrying the message.
                return Results.Json(new ScaleResult(true, scale.ReadWeight(), null));
            }
            catch (Exception ex)
            {
                logs.CreateLogger("scale").LogWarning(ex, "GET /scale/weight failed");
                return Results.Json(new ScaleResult(false, null, ex.Message));
            }
        });
    }
}
