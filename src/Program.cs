/*
 * Loads the stored configuration before the host is built, because the listening port and the CORS
 * origins are taken from it once, at startup. The host runs as a Windows service and logs to a
 * dated file in the store's log directory. Every service is a singleton, so all requests share one
 * catalog, scale reader, print service and update service.
 */
using GalveBex.Configuration;
using GalveBex.Endpoints;
using GalveBex.Hardware;
using GalveBex.Services;

var store = new ConfigStore();
var config = store.Load();

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService();
builder.Logging.AddFile(Path.Combine(ConfigStore.LogDirectory, "hardware-service-{Date}.log"));
builder.WebHost.UseUrls($"http://localhost:{config.Port}");

// The same store instance is registered both as itself and as IConfigProvider, so config writes
// and config reads go through one object.
builder.Services.AddSingleton(store);
builder.Services.AddSingleton<IConfigProvider>(store);
builder.Services.AddSingleton<PrinterCatalog>();
builder.Services.AddSingleton<ScaleReader>();
builder.Services.AddSingleton<PrintService>();
builder.Services.AddSingleton<UpdateService>();
// The origin list is copied here, so origins changed in the config later do not affect this policy
// until the host restarts.
builder.Services.AddCors(cors => cors.AddDefaultPolicy(policy => policy
    .WithOrigins(config.CorsOrigins.ToArray())
    .SetIsOriginAllowedToAllowWildcardSubdomains()
    .AllowAnyHeader()
    .AllowAnyMethod()));

var app = builder.Build();
app.UseCors();
app.MapHardwareEndpoints();
app.Run();
