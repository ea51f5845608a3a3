/*
 * Tests /scale/weight against a serial stub whose reply is the line written to weight.txt under
 * STUBS_OUT.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GalveBex.Tests;

public sealed class ScaleTests(WebApplicationFactory<Program> factory) : ApiTest(factory)
{
    [Fact]
    public async Task ReadsTheWeightOffTheScaleLine()
    {
        await PutConfig($$"""{ "scale": { "comPort": "{{StubsOut}}/ttyScale", "baudRate": 9600 } }""");
        // The reading "+0002.500kg" is expected to come back as 2.5.
        File.WriteAllText(Path.Combine(StubsOut, "weight.txt"), "ST,GS,+0002.500kg");

        var result = await Json(await Client.GetAsync("/scale/weight"));

        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal(2.5, result.GetProperty("weight").GetDouble());
    }

    /// <summary>
    /// One case has a port configured but gets an unparseable reply; the other has no port at all.
    /// </summary>
    [Theory]
    [InlineData("/ttyScale", "Unexpected scale response: \"ST,GS,ERROR\".")]
    [InlineData(null, "No scale COM port is configured.")]
    public async Task AnswersTheFailureForTheCashier(string? port, string error)
    {
        // A null port becomes an empty comPort string, which the service reports as not
        // configured.
        await PutConfig($$"""{ "scale": { "comPort": "{{(port is null ? "" : StubsOut + port)}}" } }""");
        File.WriteAllText(Path.Combine(StubsOut, "weight.txt"), "ST,GS,ERROR");

        var result = await Json(await Client.GetAsync("/scale/weight"));

        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal(error, result.GetProperty("error").GetString());
    }
}
