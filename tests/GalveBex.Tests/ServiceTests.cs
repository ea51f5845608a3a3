/*
 * Provides the shared test base and the service-level tests for status, config merging, printer
 * listing, serial ports and CORS. Every test class gets an HTTP client to an in-process host from
 * a WebApplicationFactory fixture. Parallel runs are disabled for the whole assembly, because all
 * tests read and write the same stored configuration.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalveBex.Tests;

/// The tests share the service's one config.json: each sets what it relies on.
public abstract class ApiTest : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Folder where the printer, scale and update stubs read and write. It comes from STUBS_OUT, or
    /// a fixed /tmp path when that is unset.
    /// </summary>
    protected static readonly string StubsOut = Environment.GetEnvironmentVariable("STUBS_OUT") ?? "/tmp/galvebex-stubs";

    protected readonly HttpClient Client;

    /// <summary>
    /// IClassFixture makes xUnit share one factory across a test class, and each test instance
    /// creates its own client from it.
    /// </summary>
    protected ApiTest(WebApplicationFactory<Program> factory) => Client = factory.CreateClient();

    /// <summary>
    /// Returns the response without checking its status, so callers can assert a 400.
    /// </summary>
    protected async Task<HttpResponseMessage> PutConfig(string json) =>
        await Client.PutAsync("/config", new StringContent(json, Encoding.UTF8, "application/json"));

    /// <summary>
    /// Parses the whole body as JSON; a body that is not JSON throws here.
    /// </summary>
    protected async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
}

public sealed class ServiceTests(WebApplicationFactory<Program> factory) : ApiTest(factory)
{
    [Fact]
    public async Task Status_AnswersOkVersionAndSettings()
    {
        var status = await Json(await Client.GetAsync("/status"));

        Assert.True(status.GetProperty("ok").GetBoolean());
        Assert.Matches(@"^\d+\.\d+\.\d+$", status.GetProperty("version").GetString());
        // Expects the stored port to be 9110; none of the tests here change it.
        Assert.Equal(9110, status.GetProperty("config").GetProperty("port").GetInt32());
    }

    [Fact]
    public async Task PutConfig_MergesNestedPartialObject()
    {
        // The first PUT sets two printers, and the second sends only greeting. Terminal must
        // survive, and the thermal default of 80 mm must stay untouched.
        await PutConfig("""{ "printers": { "terminal": "Receipt80", "greeting": "Greeting" } }""");

        var put = await PutConfig("""{ "printers": { "greeting": "OfficeA4" } }""");
        var config = await Json(await Client.GetAsync("/config"));

        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal("Receipt80", config.GetProperty("printers").GetProperty("terminal").GetString());
        Assert.Equal("OfficeA4", config.GetProperty("printers").GetProperty("greeting").GetString());
        Assert.Equal(80, config.GetProperty("thermal").GetProperty("paperWidthMm").GetDouble());
    }

    [Fact]
    public async Task PutConfig_NotJson_Answers400()
    {
        // A form-style body that is not JSON, so it must be refused with ok false.
        var response = await PutConfig("printers=Receipt80");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.False((await Json(response)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Printers_ListsTheQueues_WithReceipt80TheDefault()
    {
        var printers = (await Json(await Client.GetAsync("/printers"))).EnumerateArray().ToList();

        // Exactly three queues are expected, compared by sorted name, and Receipt80 is the only
        // default.
        Assert.Equal(new[] { "Greeting", "OfficeA4", "Receipt80" },
            printers.Select(p => p.GetProperty("name").GetString()).Order());
        Assert.Equal(new[] { "Receipt80" },
            printers.Where(p => p.GetProperty("isDefault").GetBoolean()).Select(p => p.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task SerialPorts_AnswersTheMachinesPorts()
    {
        var ports = await Json(await Client.GetAsync("/serial-ports"));

        // Compared with the ports this machine reports, in any order.
        Assert.Equal(SerialPort.GetPortNames().Order(), ports.EnumerateArray().Select(p => p.GetProperty("path").GetString()).Order());
    }

    [Theory]
    [InlineData("https://shop.pos-vendor.example", true)]
    [InlineData("https://shop.example", false)]
    public async Task Cors_AllowsTheConfiguredOrigins(string origin, bool allowed)
    {
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/print");
        preflight.Headers.Add("Origin", origin);
        preflight.Headers.Add("Access-Control-Request-Method", "POST");

        var response = await Client.SendAsync(preflight);

        // An origin counts as allowed only when the header is present and echoes that exact
        // origin.
        Assert.Equal(allowed, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) && values.Single() == origin);
    }
}
